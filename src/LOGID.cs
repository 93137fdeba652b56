/*
 * Identifiers for the service's log events: start, band-info get and set with success or failure,
 * and stop.
 */
using System.Runtime.InteropServices;   //GCHandle
using Microsoft.Win32;  // Registry
using System.ServiceProcess;    // MY Service
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;

using Wireless_Settings.WSET_Info;


namespace Wireless_Settings.WSET_Info {
    public enum LOGID {
        /// <summary>
        /// Later members follow as 1 to 6 in order.
        /// </summary>
        SERVICE_START_SUCCESS = 0,
        SERVICE_START_FAILURE,
        WSET_GET_INFO_SUCCESS,
        WSET_GET_INFO_FAILURE,
        WSET_SET_INFO_SUCCESS,
        WSET_SET_INFO_FAILURE,
        SERVICE_STOP,
    }
}
