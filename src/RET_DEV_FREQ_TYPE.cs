namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Frequency band, numbered like WLAN_REG_DEV_INFO.FreqBandType, so that "bandinfo" holds one
    /// number for a band whatever the vendor.
    /// </summary>
    public enum RET_DEV_FREQ_TYPE
    {
        // None
        RET_DEV_FREQ_UNKNOWN = 0,
        // 2.4GHz (b/g/n)
        RET_DEV_FREQ_BGN = 1,
        // 5.0GHz (a)
        RET_DEV_FREQ_A = 2,
        // 2.4GHz/5.0GHz (a/b/g/n)
        RET_DEV_FREQ_ABGN = 3,
    }
}
