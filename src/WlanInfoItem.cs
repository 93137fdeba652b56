using System;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Wireless LAN information exchanged with the settings client. It crosses IPC by value and
    /// comes back to the client through ref.
    /// </summary>
    [Serializable]
    public class WlanInfoItem
    {
        public RET_DEV_FREQ_TYPE Band;              // Frequency band
        public bool IconView;                       // Task tray icon display
    }
}
