/*
 * Writes timestamped, level-tagged lines to System.Diagnostics.Trace. Enter and Leave take the
 * caller's member name through CallerMemberName and bracket each traced method. Info, Warning and
 * Error differ only in the level word, and all of them funnel into Write.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Trace output of the service. Every method swallows its own errors, because a logger that
    /// throws would turn a logged failure into a failed request or a failed start.
    /// </summary>
    public static class LogOut
    {
        #region public static void Enter()
        /*!
        @brief  Trace the entry of the calling method
        @param  [in]	method	Calling method (filled by the compiler)
        @retval	なし
        */
        public static void Enter([CallerMemberName] string method = "")
        {
            // The member name goes in as an argument to a fixed format, so the traced line is just
            // that name.
            Write("Enter", "{0}", method);
        }
        #endregion

        #region public static void Leave()
        /*!
        @brief  Trace the exit of the calling method
        @param  [in]	method	Calling method (filled by the compiler)
        @retval	なし
        */
        public static void Leave([CallerMemberName] string method = "")
        {
            Write("Leave", "{0}", method);
        }
        #endregion

        #region public static void Info/Warning/Error(string format, params object[] args)
        /*!
        @brief  Trace one message of the given level
        @param  [in]	format	Composite format string
        @param  [in]	args	Format arguments
        @retval	なし
        */
        public static void Info(string format, params object[] args)
        {
            Write("Info", format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }
        #endregion

        #region private static void Write(string level, string format, params object[] args)
        /*!
        @brief  Format and trace one line
        @note   A format that names more arguments than it is given is traced as it stands,
                followed by its arguments.
        @param  [in]	level	Level name
        @param  [in]	format	Composite format string
        @param  [in]	args	Format arguments
        @retval	なし
        */
        private static void Write(string level, string format, params object[] args)
        {
            // The outer try also covers the fallback text and the trace listeners, so no exception
            // from here reaches the caller.
            try
            {
                string text;
                try
                {
                    // For example, the format ServiceCheck [{0}] : {1} with the arguments X and 2
                    // gives ServiceCheck [X] : 2.
                    text = string.Format(format, args);
                }
                catch (FormatException)
                {
                    // With the format {0} {1} and the single argument a, string.Format throws, and
                    // the line becomes {0} {1} a.
                    text = format + " " + string.Join(" ", args);
                }
                // Each line holds the local time to the millisecond, then the level in square
                // brackets, then the text.
                Trace.WriteLine(string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text));
            }
            catch
            {
            }
        }
        #endregion
    }
}
