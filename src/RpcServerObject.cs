/*
 * Remoted object that clients reach through a proxy. Each public method forwards the call to its
 * one matching event and returns that handler's result, or a fixed fallback when nothing is
 * subscribed. The work happens only in the subscribed handlers; the object keeps no other state,
 * and every call is traced on entry and exit.
 */
using System;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Remoted object that the settings client calls. Each method raises its event, and the
    /// service's handler does the work.
    /// </summary>
    public class RpcServerObject : MarshalByRefObject
    {
        #region delegate / event
        public delegate bool WlanSetInfoHandler(WlanInfoItem info);
        /// <summary>
        /// The ref parameter lets the handler fill the caller's item; through the remoting proxy
        /// the changed item travels back to the client, which WlanClient's get command prints.
        /// </summary>
        public delegate bool WlanGetInfoHandler(ref WlanInfoItem info);
        public delegate int WlanGetDeviceStateHandler();
        public delegate bool WlanUpdateFreqinfoHandler();
        public delegate bool WlanSetTaskTrayIconHandler(bool show);
        public delegate void DebugRunHandler();

        public event WlanSetInfoHandler WlanSetInfoEvent;
        public event WlanGetInfoHandler WlanGetInfoEvent;
        public event WlanGetDeviceStateHandler WlanGetDeviceStateEvent;
        public event WlanUpdateFreqinfoHandler WlanUpdateFreqinfoEvent;
        public event WlanSetTaskTrayIconHandler WlanSetTaskTrayIconEvent;
        public event DebugRunHandler DebugRunEvent;
        #endregion

        #region public override object InitializeLifetimeService()
        /*!
        @brief  Lease of the remoted object
        @retval	null: the lease never expires, so the service keeps answering while idle
        */
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion

        #region Client methods
        /*!
        @brief  Set Wireless LAN Information
        @param  info	Wireless LAN Infomation
        @retval	handler's result, false when none is subscribed
        */
        public bool WlanSetInfo(WlanInfoItem info)
        {
            LogOut.Enter();
            // The && skips the call when no handler is attached; with several handlers attached,
            // the delegate returns only the last one's result.
            bool ret = (null != WlanSetInfoEvent) && WlanSetInfoEvent(info);
            LogOut.Leave();
            return ret;
        }

        /*!
        @brief  Get Wireless LAN Information
        @param  info	Wireless LAN Infomation
        @retval	handler's result, false when none is subscribed
        */
        public bool WlanGetInfo(ref WlanInfoItem info)
        {
            LogOut.Enter();
            // With no handler, info comes back unchanged and the result is false.
            bool ret = (null != WlanGetInfoEvent) && WlanGetInfoEvent(ref info);
            LogOut.Leave();
            return ret;
        }

        /*!
        @brief  Get Device State
        @retval	handler's result, -1 when none is subscribed
        */
        public int WlanGetDeviceState()
        {
            LogOut.Enter();
            // -1 is the same value DevAccessUtil.DeviceGetStatus uses for an unknown state.
            int ret = (null != WlanGetDeviceStateEvent) ? WlanGetDeviceStateEvent() : -1;
            LogOut.Leave();
            return ret;
        }

        /*!
        @brief  Update frequency information
        @retval	handler's result, false when none is subscribed
        */
        public bool WlanUpdateFreqinfo()
        {
            LogOut.Enter();
            bool ret = (null != WlanUpdateFreqinfoEvent) && WlanUpdateFreqinfoEvent();
            LogOut.Leave();
            return ret;
        }

        /*!
        @brief  Set task tray icon display
        @param  show	Display flag
        @retval	handler's result, false when none is subscribed
        */
        public bool WlanSetTaskTrayIcon(bool show)
        {
            LogOut.Enter();
            bool ret = (null != WlanSetTaskTrayIconEvent) && WlanSetTaskTrayIconEvent(show);
            LogOut.Leave();
            return ret;
        }

        /*!
        @brief  Debug run
        */
        public void DebugRun()
        {
            LogOut.Enter();
            // A void call has no fallback result: with no handler, it only traces.
            if (null != DebugRunEvent)
            {
                DebugRunEvent();
            }
            LogOut.Leave();
        }
        #endregion
    }
}
