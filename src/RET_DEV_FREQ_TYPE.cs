namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Frequency band. Each vendor class names the bands in its own way, and the names of one
    /// band share one value, numbered like WLAN_REG_DEV_INFO.FreqBandType, so that "bandinfo"
    /// holds one number for a band whatever the vendor.
    /// </summary>
    public enum RET_DEV_FREQ_TYPE
    {
        // None
        RET_DEV_FREQ_UNKNOWN = 0,
        FREQ_NONE = 0,
        WLANBAND_7MI_NON = 0,
        // 2.4GHz (b/g/n)
        RET_DEV_FREQ_BGN = 1,
        FREQ_24G = 1,
        WLANBAND_7MI_80211BGN = 1,
        // 5.0GHz (a)
        WLANBAND_7MI_80211A = 2,
        // 2.4GHz/5.0GHz (a/b/g/n)
        RET_DEV_FREQ_ABGN = 3,
        FREQ_ALL = 3,
    }
}
