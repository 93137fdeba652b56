using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Windows service that hosts the IPC endpoint for the settings tool and passes each request on
    /// to Config and DevAccessUtil. Start and stop are serialized on this instance.
    /// </summary>
    public class WirelessInfoService : ServiceBase, IDisposable
    {
        #region (private)変数定義
        private IpcServer ipcServer = null;
        #endregion

        #region (public)変数定義
        /// <summary>
        /// Vender_Atheros compares each adapter's ComponentId against this value as a
        /// case-insensitive prefix, so it must hold the target ID before any get or set request
        /// arrives.
        /// </summary>
        public static string WirelessDevID = "";              // Wi-Fi Device ID
        /// <summary>
        /// The vendor classes use this to choose between the XP and non-XP register value tables.
        /// Any value other than XP, including UNKNOWN, takes the non-XP table.
        /// </summary>
        public static WirelessServiceUtil.OS_VERSION Info_OS_Version = WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_UNKNOWN;     // OS version
        public static IWlanConfig IWlan = null;               //
        #endregion

        #region	(構造体)Wi-Fi情報　登録用
        /// <summary>
        /// One candidate adapter entry. Config.WlanGetDevID fills these and
        /// DevAccessUtil.DeviceExistence checks them during start-up.
        /// </summary>
        public class WLAN_REG_DEV_INFO
        {
            public string devid;                        // Device ID
            public string vendername;                   // Vendor Name
            public int FreqBandType;				    // 周波数   1 : 2.4GHz  2 : 5.0GHz 3 : 2.4GHz/5.0GHz
        }
        #endregion

        #region WirelessInfoService()
        /*!
        @brief  WirelessInfoServiceクラス コンストラクタ
        @note   なし
        @param  なし
        @retval	なし
        */
        public WirelessInfoService()
        {
            LogOut.Enter();

            InitializeComponent();

            LogOut.Leave();
        }
        #endregion

        #region void IDisposable.Dispose()
        /*!
        @brief  WirelessInfoService Dispose
        @note   IDisposableインターフェイス　デストラクタ
        @param	なし
        @retval なし
        */
        void IDisposable.Dispose()
        {
            // The class re-declares IDisposable, so a call through the interface lands here and
            // releases only the IPC server. The designer Dispose(bool) below is reached through
            // Component.Dispose instead.
            LogOut.Enter();

            try
            {
                if (null != ipcServer)
                {
                    ipcServer.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogOut.Warning("Exception : {0}", ex);
            }

            LogOut.Leave();
        }
        #endregion

        #region virtual void OnStart(string[] args)
        /*!
        @brief  WirelessInfoService OnStart
        @note   サービスプロセス　OnStart
        @param  [in]	args	起動パラメータ
        @retval	なし
        */
        protected override void OnStart(string[] args)
        {
            LogOut.Enter();

            // Starts as success and becomes failure when any step of the start throws.
            // The finally block writes one event log entry for every start attempt, even when the
            // exception escapes and ServiceBase aborts the start.
            LOGID logId = LOGID.SERVICE_START_SUCCESS;
            try
            {
                this.InitializeService(ref logId);
            }
            finally
            {
                WirelessServiceUtil.EventLog(logId);
            }

            LogOut.Leave();
        }
        #endregion

        #region virtual void OnStop()
        /*!
        @brief  WirelessInfoService OnStop
        @note   サービスプロセス　OnStop
        @param	なし
        @retval	なし
        */
        protected override void OnStop()
        {
            LogOut.Enter();

            this.FinalizeService();

            WirelessServiceUtil.EventLog(LOGID.SERVICE_STOP);
            
            LogOut.Leave();
        }
        #endregion

        #region protected void InitializeService()
        /*!
        @brief  Initialize Process

        @param None

        @retval None

        @note   None
        */
        protected void InitializeService(ref LOGID logId)
        {
            logId = LOGID.SERVICE_START_SUCCESS;
            // Shares the lock with FinalizeService, so a stop cannot tear down the IPC server
            // while start-up is still building it.
            lock (this)
            {
                try
                {
                    LogOut.Enter();

                    // Get OS version
                    Info_OS_Version = WirelessServiceUtil.GetOSVersion();

                    // Config gets the same OS version, so its band handling makes the same XP or
                    // non-XP choice as the vendor classes.
                    Config.WlanSetOsVersion((int)Info_OS_Version);

                    // Specify deviceid registry without distinguishing between power on and off
                    List<WLAN_REG_DEV_INFO> aregDevList = new List<WLAN_REG_DEV_INFO>();
                    if (Config.WlanGetDevID(aregDevList) == false)
                    {
                        // A missing or unmatched adapter does not fail the start. The device type
                        // is set to -1 and the service keeps answering IPC calls.
                        Config.WlanRegSetDevType(-1);
                        LogOut.Error("DevAccessUtil.DeviceExistence failure...");
                    }
                    else if (DevAccessUtil.DeviceExistence(aregDevList) == false)
                    {
                        Config.WlanRegSetDevType(-1);
                        LogOut.Error("DevAccessUtil.DeviceExistence failure...");
                    }

                    // The endpoint opens last, so no request is served before the OS version and
                    // the device are known.
                    LogOut.Info("Start Remoting");
                    try
                    {
                        // Create ipcServer object
                        ipcServer = new IpcServer(RegistHandler);
                    }
                    catch (Exception ex)
                    {
                        LogOut.Error("Start Remoting failure... : {0}", ex);
                        logId = LOGID.SERVICE_START_FAILURE;
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    LogOut.Error("Exception : {0}", ex);
                    logId = LOGID.SERVICE_START_FAILURE;
                    // Any failure tears down what the start built before rethrowing, so a failed
                    // start leaves no listening endpoint and no device list.
                    this.FinalizeService();
                    throw ex;
                }
                finally
                {
                    LogOut.Leave();
                }
            }

            return;
        }
        #endregion

        #region protected void FinalizeService()
        /*!
        @brief  Finalize Process

        @param None

        @retval None

        @note   None
        */
        protected void FinalizeService()
        {
            lock (this)
            {
                try
                {
                    LogOut.Enter();

                    LogOut.Info("Stop Remoting");
                    // Each release step has its own try block, so a failure while disposing the
                    // IPC server still lets the device information be released.
                    try
                    {
                        // If the ipcServer object is instantiated
                        if (null != ipcServer)
                        {
                            ipcServer.Dispose();
                            // Cleared so a later stop, for example OnStop after a failed start,
                            // does not dispose the server twice.
                            ipcServer = null;
                        }

                    }
                    catch (Exception ex)
                    {
                        LogOut.Error("Stop Remoting failure... : {0}", ex);
                    }
                    // Release the device of the instance
                    try
                    {
                        // IntPtr.Zero means DevAccessUtil holds no device list, so there is
                        // nothing to release.
                        if (DevAccessUtil.devs != IntPtr.Zero)
                        {
                            DevAccessUtil.DeviceInfoDelete();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogOut.Error("Delete DevInfo failure... : {0}", ex);
                    }
                }
                finally
                {
                    LogOut.Leave();
                }
            }

            return;
        }
        #endregion

        #region public bool RegistHandler(RpcServerObject obj)
        /*!
        @brief  Register the remoting event handlers

        @param  obj	Remoting server object

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        public bool RegistHandler(RpcServerObject obj)
        {
            // IpcServer calls this with its server object, and it wires every remote request to a
            // handler in this class. A null object leaves all requests unhandled and returns
            // false.
            LogOut.Enter();

            if (null == obj)
            {
                return false;
            }

            obj.WlanSetInfoEvent += new RpcServerObject.WlanSetInfoHandler(OnWlanSetInfoEvent);
            obj.WlanGetInfoEvent += new RpcServerObject.WlanGetInfoHandler(OnWlanGetInfoEvent);
            obj.WlanGetDeviceStateEvent += new RpcServerObject.WlanGetDeviceStateHandler(OnWlanGetDeviceStateEvent);
            obj.WlanUpdateFreqinfoEvent += new RpcServerObject.WlanUpdateFreqinfoHandler(OnWlanUpdateFreqinfo);
            obj.WlanSetTaskTrayIconEvent += new RpcServerObject.WlanSetTaskTrayIconHandler(OnWlanSetTaskTrayIcon);
            obj.DebugRunEvent += new RpcServerObject.DebugRunHandler(OnDebugRun);

            LogOut.Leave();
            return true;
        }
        #endregion

        #region private bool OnWlanSetInfoEvent(WlanInfoItem info)
        /*!
        @brief  Set Wireless LAN Information

        @param  info	Wireless LAN Infomation

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        private bool OnWlanSetInfoEvent(WlanInfoItem info)
        {
            LogOut.Enter();

            bool ret = true;
            int devState = 0;

            // The registry value is written first. Restarting the adapter afterwards makes the
            // driver start again with the new band setting.
            if (Config.WlanSetBand(info))
            {
                WirelessServiceUtil.EventLog(LOGID.WSET_SET_INFO_SUCCESS);

                // Restart the device when it is enabled
                devState = DevAccessUtil.DeviceGetStatus();
                // Only an enabled adapter (status 1) is cycled. A disabled adapter is left off and
                // the result stays true.
                if (devState == 1)
                {
                    // The adapter is turned back on only if turning it off succeeded. Either
                    // failure returns false, although the registry value has already changed and
                    // the success event is already logged.
                    if (DevAccessUtil.DeviceSetOnOff(0))
                    {
                        if (!DevAccessUtil.DeviceSetOnOff(1))
                        {
                            LogOut.Warning("DeviceSetOnOff enable failure...");
                            ret = false;
                        }
                    }
                    else
                    {
                        LogOut.Warning("DeviceSetOnOff disable failure...");
                        ret = false;
                    }
                }
                else
                {
                    LogOut.Info("GetDeviceStatus Ret disable");
                }
            }
            else
            {
                LogOut.Warning("Config.WlanSetBand failure...");
                WirelessServiceUtil.EventLog(LOGID.WSET_SET_INFO_FAILURE);
                ret = false;
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region private bool OnWlanGetInfoEvent(ref WlanInfoItem info)
        /*!
        @brief  Get Wireless LAN Information

        @param  info	Wireless LAN Infomation

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        private bool OnWlanGetInfoEvent(ref WlanInfoItem info)
        {
            LogOut.Enter();

            bool ret = false;
            if (!Config.WlanGetInfo(ref info))
            {
                LogOut.Warning("WlanGetInfo failure...");
                WirelessServiceUtil.EventLog(LOGID.WSET_GET_INFO_FAILURE);
                ret = false;
            }
            else
            {
                WirelessServiceUtil.EventLog(LOGID.WSET_GET_INFO_SUCCESS);
                ret = true;
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region private int OnWlanGetDeviceStateEvent()
        /*!
        @brief  Get Device State

        @param  None

        @retval	Device state

        @note   None
        */
        private int OnWlanGetDeviceStateEvent()
        {
            LogOut.Enter();

            // Raw status from DevAccessUtil. OnWlanSetInfoEvent treats 1 as enabled.
            int state = DevAccessUtil.DeviceGetStatus();

            LogOut.Leave();
            return state;
        }
        #endregion

        #region private bool OnWlanUpdateFreqinfo()
        /*!
        @brief  Update frequency information

        @param  None

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        private bool OnWlanUpdateFreqinfo()
        {
            LogOut.Enter();

            bool ret = false;
            try
            {
                // A fresh item is read back from the registry, so the band passed on is the one
                // currently stored, not one from the caller.
                WlanInfoItem info = new WlanInfoItem();
                if (!Config.WlanGetInfo(ref info))
                {
                    LogOut.Warning("WlanGetInfo failure...");
                    ret = false;
                }
                else if (!Config.WlanUpdateFreqinfo(info.Band))
                {
                    LogOut.Warning("WlanUpdateFreqinfo failure...");
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }
            catch
            {
                // Any exception, including one from the Config calls, reaches the IPC caller as
                // false and is not propagated.
                LogOut.Error("Create WlanInfoItem failure...");
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region private bool OnWlanSetTaskTrayIcon(bool show)
        /*!
        @brief  Set task tray icon display

        @param  show	Display flag

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        private bool OnWlanSetTaskTrayIcon(bool show)
        {
            LogOut.Enter();

            bool ret = false;
            if (!Config.WlanSetTaskTrayIcon(show))
            {
                LogOut.Warning("WlanUpdateFreqinfo failure...");
                ret = false;
            }
            else
            {
                ret = true;
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region private void OnDebugRun()
        /*!
        @brief  Debug run

        @param  None

        @retval None

        @note   None
        */
        private void OnDebugRun()
        {
            LogOut.Enter();

            try
            {
            }
            finally
            {
                LogOut.Leave();
            }
        }
        #endregion

        #region コンポーネント デザイナで生成されたコード
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service writes its own start and stop entries through WirelessServiceUtil.EventLog,
        /// so the automatic ServiceBase entries are turned off.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.CanHandlePowerEvent = true;
            this.ServiceName = "WSET Info Service";
        }
        #endregion

    }	// WirelessInfoService
}	// Wireless_Settings.WSET_Info
