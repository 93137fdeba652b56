namespace Wireless_Settings.WSET_Info {
    /// <summary>
    /// Wlan機能情報操作用IF
    /// </summary>
    public interface IWlanConfig {
        /// <summary>
        /// Wlanの機能情報の取得
        /// </summary>
        /// <param name="info">Wlan現在値および、機能情報格納バッファへのポインタ</param>
        /// <returns>true:成功 false:失敗</returns>
        bool WlanGetInfo(ref WlanInfoItem info);

        /// <summary>
        /// Wlanの機能情報の設定
        /// </summary>
        /// <param name="info">機能情報</param>
        /// <returns>true:成功 false:失敗</returns>
        bool WlanSetInfo(ref WlanInfoItem info);
    }
}
