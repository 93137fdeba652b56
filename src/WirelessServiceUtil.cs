/*
 * Helpers for the service process: they classify the Windows version, write Application event log
 * entries under one source, and query, register or remove a service through the Service Control
 * Manager via advapi32. Each SCM method opens the manager, then the service, and closes the
 * handles in reverse order on every path it takes. Errors are traced with the Win32 error code
 * read right after the failing call. ServiceCheck folds every failure into one enum value, while
 * ServiceInstall and ServiceUninstall report a bool.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Service helpers: the OS version, the event log and the registration with the Service
    /// Control Manager, which is reached through advapi32 because ServiceController is not
    /// implemented on every runtime.
    /// </summary>
    public static class WirelessServiceUtil
    {
        #region 定数定義
        /// <summary>
        /// Event source of the service, in the Application log.
        /// </summary>
        public const string SOURCE_NAME = "WSET_Info_Service";

        /// <summary>
        /// These full-access masks make OpenSCManager and OpenService fail when the process lacks
        /// those rights, which ServiceCheck then reports as RET_SERVICE_ERROR.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_AUTO_START = 0x00000002;
        private const uint SERVICE_DEMAND_START = 0x00000003;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;
        private const uint SERVICE_CONFIG_DESCRIPTION = 1;
        private const uint SERVICE_STOPPED = 0x00000001;
        private const uint SERVICE_RUNNING = 0x00000004;
        /// <summary>
        /// OpenService sets this Win32 error when no service has the given name; ServiceCheck uses
        /// it to tell a service that is not registered from other failures.
        /// </summary>
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        #endregion

        #region (enum)OS version
        public enum OS_VERSION
        {
            SERVICE_OS_VERSION_UNKNOWN = 0,
            SERVICE_OS_VERSION_XP = 1,
            SERVICE_OS_VERSION_VISTA = 2,
        }
        #endregion

        #region (enum)Service state
        public enum ServiceState
        {
            RET_SERVICE_NOTING = 0,             // Not registered
            RET_SERVICE_STOPPED,
            RET_SERVICE_RUNNING,
            RET_SERVICE_ERROR,                  // Registered, state not known
        }
        #endregion

        #region advapi32
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// CharSet.Auto marshals the string in the same width as the Auto-bound
        /// ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
                                                   uint dwDesiredAccess, uint dwServiceType, uint dwStartType,
                                                   uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup,
                                                   IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
                                                   string lpPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr hService, uint dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);
        #endregion

        #region public static OS_VERSION GetOSVersion()
        /*!
        @brief  Get OS version
        @note   Windows NT 5.1 and 5.2 are XP, NT 6.0 and later are Vista (the vendor classes treat
                Vista and 7 alike), anything else is unknown.
        @param  なし
        @retval	OS version
        */
        public static OS_VERSION GetOSVersion()
        {
            LogOut.Enter();

            OS_VERSION ret = OS_VERSION.SERVICE_OS_VERSION_UNKNOWN;
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                // For example, 5.1 and 5.2 give XP and 5.0 gives unknown, while 6.1 and 10.0 both
                // give Vista because any major version of 6 or more counts.
                if (os.Version.Major == 5 && (os.Version.Minor == 1 || os.Version.Minor == 2))
                {
                    ret = OS_VERSION.SERVICE_OS_VERSION_XP;
                }
                else if (os.Version.Major >= 6)
                {
                    ret = OS_VERSION.SERVICE_OS_VERSION_VISTA;
                }
            }
            LogOut.Info("OS Version : {0} -> {1}", os, ret);

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region public static void EventLog(LOGID id)
        /*!
        @brief  Write one event log entry
        @note   The failure ids are written as errors, the rest as information. A failure to write
                is traced only, so it never reaches the handler that called it.
        @param  [in]	id	Event id
        @retval	なし
        */
        public static void EventLog(LOGID id)
        {
            LogOut.Enter();

            try
            {
                EventLogEntryType type = EventLogEntryType.Information;
                // Only these three ids are written as errors; every other id is written as
                // information.
                if (id == LOGID.SERVICE_START_FAILURE || id == LOGID.WSET_GET_INFO_FAILURE || id == LOGID.WSET_SET_INFO_FAILURE)
                {
                    type = EventLogEntryType.Error;
                }
                // The message is the id's name and the event id is its numeric value. WriteEntry
                // can throw, for instance when the source does not exist and cannot be created,
                // and the catch below absorbs that.
                System.Diagnostics.EventLog.WriteEntry(SOURCE_NAME, id.ToString(), type, (int)id);
            }
            catch (Exception ex)
            {
                LogOut.Warning("EventLog [{1}] failure... : {0}", ex, id);
            }

            LogOut.Leave();
        }
        #endregion

        #region public static ServiceState ServiceCheck(string name)
        /*!
        @brief  Get the state of a registered service
        @param  [in]	name	Service name
        @retval	RET_SERVICE_NOTING when the service is not registered, else its state
        */
        public static ServiceState ServiceCheck(string name)
        {
            LogOut.Enter();

            // ret starts as RET_SERVICE_ERROR, so that value comes back for a failed
            // OpenSCManager, an OpenService failure other than not-existing, a failed query, or a
            // state such as start pending.
            ServiceState ret = ServiceState.RET_SERVICE_ERROR;
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm != IntPtr.Zero)
            {
                IntPtr svc = OpenService(scm, name, SERVICE_ALL_ACCESS);
                if (svc == IntPtr.Zero)
                {
                    // The last error is read at once, before CloseServiceHandle or any other call
                    // can overwrite it.
                    if (Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST)
                    {
                        ret = ServiceState.RET_SERVICE_NOTING;
                    }
                }
                else
                {
                    SERVICE_STATUS status = new SERVICE_STATUS();
                    if (QueryServiceStatus(svc, ref status))
                    {
                        if (status.dwCurrentState == SERVICE_STOPPED)
                        {
                            ret = ServiceState.RET_SERVICE_STOPPED;
                        }
                        else if (status.dwCurrentState == SERVICE_RUNNING)
                        {
                            ret = ServiceState.RET_SERVICE_RUNNING;
                        }
                    }
                    // The service handle is closed before the manager handle, and only on the
                    // branch where it was opened.
                    CloseServiceHandle(svc);
                }
                CloseServiceHandle(scm);
            }
            LogOut.Info("ServiceCheck [{0}] : {1}", name, ret);

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region public static bool ServiceInstall(...)
        /*!
        @brief  Register a service
        @param  [in]	path	        Executable path
        @param  [in]	name	        Service name
        @param  [in]	displayName	    Display name
        @param  [in]	description	    Description
        @param  [in]	autoStart	    true: automatic start  false: on demand
        @param  [in]	startNow	    true: start once registered
        @retval	true   success
        @retval	false  failure
        */
        public static bool ServiceInstall(string path, string name, string displayName, string description, bool autoStart, bool startNow)
        {
            LogOut.Enter();

            bool ret = false;
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm == IntPtr.Zero)
            {
                LogOut.Error("OpenSCManager failure... : {0}", Marshal.GetLastWin32Error());
                LogOut.Leave();
                return false;
            }

            // The path is quoted so the SCM does not split a path containing spaces into program
            // and arguments; the null account makes the service run as LocalSystem.
            IntPtr svc = CreateService(scm, name, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS,
                                       autoStart ? SERVICE_AUTO_START : SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                                       "\"" + path + "\"", null, IntPtr.Zero, null, null, null);
            if (svc == IntPtr.Zero)
            {
                LogOut.Error("CreateService failure... : {0}", Marshal.GetLastWin32Error());
            }
            else
            {
                SERVICE_DESCRIPTION desc = new SERVICE_DESCRIPTION();
                desc.lpDescription = description;
                // A failure to set the description is only traced as a warning; the registration
                // still counts as a success.
                if (!ChangeServiceConfig2(svc, SERVICE_CONFIG_DESCRIPTION, ref desc))
                {
                    LogOut.Warning("ChangeServiceConfig2 failure... : {0}", Marshal.GetLastWin32Error());
                }

                // ret becomes true once CreateService has succeeded. Only a failed StartService
                // while startNow is set turns it back to false, and in that case the service stays
                // registered.
                ret = true;
                if (startNow && !StartService(svc, 0, null))
                {
                    LogOut.Error("StartService failure... : {0}", Marshal.GetLastWin32Error());
                    ret = false;
                }
                CloseServiceHandle(svc);
            }
            CloseServiceHandle(scm);

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region public static bool ServiceUninstall(string name)
        /*!
        @brief  Remove the registration of a service
        @param  [in]	name	Service name
        @retval	true   success
        @retval	false  failure
        */
        public static bool ServiceUninstall(string name)
        {
            LogOut.Enter();

            bool ret = false;
            // If the manager cannot be opened, the method returns false without writing a trace
            // line.
            IntPtr scm = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scm != IntPtr.Zero)
            {
                IntPtr svc = OpenService(scm, name, SERVICE_ALL_ACCESS);
                if (svc != IntPtr.Zero)
                {
                    // DeleteService marks the service for removal, and its result becomes the
                    // method's result.
                    ret = DeleteService(svc);
                    CloseServiceHandle(svc);
                }
                else
                {
                    LogOut.Error("OpenService [{0}] failure... : {1}", name, Marshal.GetLastWin32Error());
                }
                CloseServiceHandle(scm);
            }

            LogOut.Leave();
            return ret;
        }
        #endregion
    }
}
