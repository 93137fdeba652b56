/*
 * Base of the IPC server. The constructor records the remoted type, the port name and the mutex
 * name, then calls the derived Start; Dispose calls the derived Stop. The mutex helpers wrap one
 * named Mutex that all processes using the same name share. The order of calls is CreateIpcMutex,
 * then GetIpcMutex and ReleaseIpcMutex around the guarded work, then CloseIpcMutex.
 */
using System;
using System.Threading;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Base of the IPC server. The constructor sets the names of the endpoint and starts it, and
    /// Dispose stops it. A named mutex keeps two servers from building their channels at once.
    /// </summary>
    public abstract class IpcBase : IDisposable
    {
        #region 定数定義
        /// <summary>
        /// Port name of the endpoint: a client calls ipc://WSET_Info/RpcServerObject.
        /// </summary>
        public const string IPC_PORT_NAME = "WSET_Info";
        private const string IPC_GROUP_NAME = "WSET_Info_IpcGroup";
        #endregion

        #region (protected)変数定義
        protected Type ipcReferenceType;            // Remoted type
        protected string ipcPortName;               // Port name
        protected string ipcGroupName;              // Name of the mutex
        #endregion

        #region (private)変数定義
        private Mutex ipcMutex = null;
        #endregion

        #region IpcBase(Type referenceType)
        /*!
        @brief  IpcBaseクラス コンストラクタ
        @note   Start runs here, so the endpoint is up before the derived constructor's body.
        @param  [in]	referenceType	Remoted type
        @retval	なし
        */
        protected IpcBase(Type referenceType)
        {
            LogOut.Enter();

            ipcReferenceType = referenceType;
            ipcPortName = IPC_PORT_NAME;
            ipcGroupName = IPC_GROUP_NAME;
            // Start dispatches to the derived override from the base constructor, so it runs with
            // only the derived field initializers applied; values the derived constructor body
            // assigns are not set yet.
            Start();

            LogOut.Leave();
        }
        #endregion

        protected abstract void Start();

        protected abstract void Stop();

        #region public void Dispose()
        /*!
        @brief  IpcBase Dispose
        @note   IDisposableインターフェイス　Stop the endpoint
        @param	なし
        @retval なし
        */
        public void Dispose()
        {
            // Dispose only calls Stop; it does not close the mutex itself.
            Stop();
        }
        #endregion

        #region IPC mutex
        /*!
        @brief  Create or open the named mutex
        @retval	true   success
        @retval	false  failure
        */
        protected bool CreateIpcMutex()
        {
            try
            {
                // initiallyOwned is false, so creating or opening the mutex never takes it;
                // another process using the same name gets the same mutex.
                ipcMutex = new Mutex(false, ipcGroupName);
                return true;
            }
            catch (Exception ex)
            {
                LogOut.Warning("CreateIpcMutex failure... : {0}", ex);
                return false;
            }
        }

        /*!
        @brief  Wait for the named mutex
        @param  [in]	milliseconds	Time to wait
        @retval	true   owned
        @retval	false  not owned
        */
        protected bool GetIpcMutex(int milliseconds)
        {
            // Throws NullReferenceException unless CreateIpcMutex has succeeded; returns false
            // when the wait times out.
            return ipcMutex.WaitOne(milliseconds);
        }

        /*!
        @brief  Release the owned mutex
        */
        protected void ReleaseIpcMutex()
        {
            // Must run on the thread whose GetIpcMutex returned true, otherwise Mutex throws
            // ApplicationException.
            ipcMutex.ReleaseMutex();
        }

        /*!
        @brief  Close the mutex
        */
        protected void CloseIpcMutex()
        {
            if (ipcMutex != null)
            {
                ipcMutex.Close();
                // The field is cleared so a second call does nothing, and later Get or Release
                // calls throw instead of using a closed handle.
                ipcMutex = null;
            }
        }
        #endregion
    }
}
