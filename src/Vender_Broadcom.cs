/*
 * Reads and writes the band setting of a Broadcom wireless adapter directly in its driver registry
 * key. Both WlanGetInfo and WlanSetInfo first let WlanParamSet fill a Config.WlanRegItem with the
 * value name and, for a set, the numeric code. They then scan the subkeys under
 * Config.WLANCLS_REG_PATH for the first whose component ID matches
 * WirelessInfoService.WirelessDevID by prefix. On a hit, the get path parses the stored string and
 * WlanBandInfoChange turns it into a RET_DEV_FREQ_TYPE, while the set path overwrites the existing
 * string with the new code. Every failure is reported as false rather than thrown.
 */
using System;
using Microsoft.Win32;  // Registry
using System.ServiceProcess;    // MY Service
using System.Runtime.Remoting;
using Wireless_Settings.WSET_Info;


namespace Wireless_Settings.WSET_Info {
    /// <summary>
    /// Broadcom Wlan Interface
    /// </summary>
    public class Vender_Broadcom : IWlanConfig {

        /// <summary>
        /// Registry value name holding the band as a decimal string in the adapter's key.
        /// </summary>
        private const string WLANMODE_BROADCOM_NAME ="band";

        /// <summary>
        /// Codes the driver stores in that value; 0 and 1 both read back as BGN, and setting BGN
        /// writes 0.
        /// </summary>
        public enum Freq {
            WLANMODE_BROADCOM_AUTO    = 0,
            WLANMODE_BROADCOM_80211BG = 1,
            WLANMODE_BROADCOM_80211A  = 2,
        }

        /// <summary>
        /// Wlanの機能情報の取得
        /// </summary>
        /// <param name="info">Wlan現在値および、機能情報格納バッファへのポインタ</param>
        /// <returns>true:成功 false:失敗</returns>
        public bool WlanGetInfo(ref WlanInfoItem info) {
            LogOut.Enter();
            try {
                // Becomes true only when a subkey's component ID matches, and is also the final
                // result.
                bool ret = false;
                Config.WlanRegItem wlanParam = new Config.WlanRegItem();

                // With bset false this only fills entry_sz, so it always succeeds and info.Band is
                // not checked.
                if (WlanParamSet(info.Band, ref wlanParam,false) != true) {
                    LogOut.Warning("Vender Set Param failure...");
                    LogOut.Leave();
                    return false;
                }

                //===========================================================
                // Info値の取得および格納先のポインタ
                //===========================================================
                RegistryKey clsid_reg = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, false);
                // A missing class key leaves clsid_reg null, so SubKeyCount throws and the outer
                // catch returns false; otherwise the finally disposes the key on every exit,
                // including the early returns.
                try {
                    if (clsid_reg.SubKeyCount <= 0) {
                        clsid_reg.Close();
                        LogOut.Warning("SubKey Non...");
                        LogOut.Leave();
                        return false;
                    }
                    //=======================================================
                    // レジストのサブキーリスト取得
                    //=======================================================
                    string[] acc_reg_sub_strs = clsid_reg.GetSubKeyNames();

                    RegistryKey devid_reg = null;
                    // First match wins: the loop breaks with devid_reg still open, while each
                    // non-matching key is closed and devid_reg reset to null before the next one.
                    foreach (string acc_reg_str in acc_reg_sub_strs) {
                        try {
                            devid_reg = clsid_reg.OpenSubKey(acc_reg_str);
                            try {
                                // A non-string value makes the cast throw; the catch closes that
                                // key and moves on to the next subkey.
                                string value = (string)devid_reg.GetValue(Config.WLANCLS_COMPONENT_ID);
                                if (!string.IsNullOrEmpty(value)) {
                                    // Compares only as many characters as the shorter string,
                                    // ignoring case: a value of length 12 against a device ID of
                                    // length 8 checks the first 8. So any value starting with the
                                    // ID matches, and so does a shorter value that is a prefix of
                                    // it.
                                    int cutnum = 0;
                                    int tlen_cut = value.Length;
                                    int tlen_dev = WirelessInfoService.WirelessDevID.Length;
                                    if (tlen_cut > tlen_dev) {
                                        cutnum = tlen_dev;
                                    } else {
                                        cutnum = tlen_cut;
                                    }

                                    if ( string.Compare(value,0,
                                                        WirelessInfoService.WirelessDevID,0,
                                                        cutnum,true ) == 0 ) {

                                        ret = true;
                                        break;
                                    }
                                }
                            } catch (System.Exception e) {
                                devid_reg.Close();
                                LogOut.Warning("Get Subkey [{1}] failure... : {0}", e, acc_reg_str);
                                continue;
                            }
                            devid_reg.Close();
                            devid_reg = null;
                        } catch (System.Exception e) {
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", e, acc_reg_str);
                        }
                    }
                    //-------------------------------------------------------
                    // 有線無線のチェック
                    //-------------------------------------------------------
                    if ( ret != true) {
                        // No subkey matched, so there is no adapter key to read.
                        clsid_reg.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    //=======================================================
                    // レジストからの値の取得
                    //=======================================================
                    if (devid_reg != null) {
                        string tmp_val = "";
                        int dword_value = 0;

                        // Value names are collected first so Config.RegEntryCheck can decide
                        // whether the band entry exists before it is read.
                        string[] names = devid_reg.GetValueNames();
                        try {
                            LogOut.Info("GetInfo Entry sz : {0}", wlanParam.entry_sz);
                            if (Config.RegEntryCheck(names,wlanParam.entry_sz) == true) {
                                tmp_val = (string)devid_reg.GetValue(wlanParam.entry_sz);
                            } else {
                                LogOut.Warning("Noting Entry : {0}", wlanParam.entry_sz);
                                devid_reg.Close();
                                clsid_reg.Close();
                                return false;
                            }
                        } catch (System.Exception e) {
                            LogOut.Warning("Get Subkey failure... : {0}", e);
                            devid_reg.Close();
                            clsid_reg.Close();
                            return false;
                        }
                        // An empty string counts as 0, which maps to BGN; a non-numeric string
                        // makes int.Parse throw and the outer catch returns false. Example: stored
                        // "2" gives 2, then RET_DEV_FREQ_A.
                        int sz_value=0;
                        if (tmp_val!="") {
                            sz_value = int.Parse(tmp_val);
                        }

                        info.Band = WlanBandInfoChange(sz_value,dword_value);
                        devid_reg.Close();
                    }
                    clsid_reg.Close();
                } finally {
                    if (clsid_reg != null) {
                        clsid_reg.Dispose();
                    }
                }
                LogOut.Leave();
                // Only reached after a match, so ret is true here.
                return ret;
            } catch (System.Exception e) {
                // Any exception, including a failed parse or registry access, is logged and turned
                // into false.
                LogOut.Warning("Exception : {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Wlanの機能情報の設定
        /// </summary>
        /// <param name="info">機能情報</param>
        /// <returns>true:成功 false:失敗</returns>
        public bool WlanSetInfo(ref WlanInfoItem info) {
            LogOut.Enter();
            try {

                bool ret = false;
                Config.WlanRegItem wlanParam = new Config.WlanRegItem();


                // Maps info.Band to the driver code before any registry access, so an unsupported
                // band returns false without opening a key.
                if (WlanParamSet(info.Band, ref wlanParam,true) != true) {
                    LogOut.Warning("Vender Set Param failure...");
                    LogOut.Leave();
                    return false;
                }

                // Opened writable because the matching adapter subkey is opened writable through
                // it.
                RegistryKey clsid_reg = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, true);
                try {
                    if (clsid_reg.SubKeyCount <= 0) {
                        clsid_reg.Close();
                        LogOut.Warning("Reg List Non...");
                        LogOut.Leave();
                        return false;
                    }
                    //=======================================================
                    // レジストのサブキーリスト取得
                    //=======================================================
                    string[] acc_reg_sub_strs = clsid_reg.GetSubKeyNames();

                    RegistryKey devid_reg = null;
                    foreach (string acc_reg_str in acc_reg_sub_strs) {
                        try {
                            // Each candidate is opened writable so the matching one can be updated
                            // without reopening it.
                            devid_reg = clsid_reg.OpenSubKey(acc_reg_str,true);
                            try {
                                string value = (string)devid_reg.GetValue(Config.WLANCLS_COMPONENT_ID);
                                if (!string.IsNullOrEmpty(value)) {
                                    int cutnum = 0;
                                    int tlen_cut = value.Length;
                                    int tlen_dev = WirelessInfoService.WirelessDevID.Length;
                                    if (tlen_cut > tlen_dev) {
                                        cutnum = tlen_dev;
                                    } else {
                                        cutnum = tlen_cut;
                                    }

                                    if ( string.Compare(value,0,
                                        WirelessInfoService.WirelessDevID,0,
                                        cutnum,true ) == 0 ) {

                                        ret = true;
                                        break;
                                    }
                                }
                            } catch (System.Exception e) {
                                devid_reg.Close();
                                LogOut.Warning("Set Subkey [{1}] failure... : {0}", e, acc_reg_str);
                                continue;
                            }
                            devid_reg.Close();
                            devid_reg = null;
                        } catch (System.Exception e) {
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", e, acc_reg_str);
                        }
                    }
                    //-------------------------------------------------------
                    // 有線無線のチェック
                    //-------------------------------------------------------
                    if ( ret != true) {
                        clsid_reg.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    //=======================================================
                    // レジストの更新
                    //=======================================================
                    if (devid_reg != null) {
                        LogOut.Info("Set Entry sz : {0}", wlanParam.entry_sz);
                        // The value is overwritten only if it already exists: a missing band entry
                        // leaves the registry untouched and the call returns false. A non-string
                        // value makes this cast throw, which the outer catch turns into false.
                        string tmp_val = (string)devid_reg.GetValue(wlanParam.entry_sz);
                        if (tmp_val != null) {
                            try {
                                // Stored as a string, e.g. RET_DEV_FREQ_A gives set_sz 2 and
                                // writes "2"; Flush asks the registry to commit the change to disk
                                // now.
                                devid_reg.SetValue(wlanParam.entry_sz, wlanParam.set_sz.ToString());
                                devid_reg.Flush();

                            } catch (System.Exception e) {
                                devid_reg.Close();
                                clsid_reg.Close();
                                LogOut.Warning("Set Subkey failure... : {0}", e);
                                LogOut.Leave();
                                return false;
                            }
                        } else {
                            ret = false;
                        }
                        devid_reg.Close();
                    }
                    clsid_reg.Close();
                } finally {
                    if (clsid_reg != null) {
                        clsid_reg.Dispose();
                    }
                }
                LogOut.Leave();
                return ret;
            } catch (System.Exception e) {
                // Any exception from the registry calls ends here as false.
                LogOut.Warning("Exception : {0}", e);
                LogOut.Leave();
                return false;
            }
        }

        #region Private Method
        /// <summary>
        /// Maps a stored band code to RET_DEV_FREQ_TYPE: 0 and 1 give BGN, 2 gives A, and anything
        /// else, e.g. 5, gives RET_DEV_FREQ_UNKNOWN.
        /// </summary>
        private RET_DEV_FREQ_TYPE WlanBandInfoChange(int sz_value,int dword_value) {
            LogOut.Enter();

            // IEEE802.11b/g/n   band=0 = AUTO
            // IEEE802.11b/g     band=1 = IEEE802.11b/g
            // IEEE802.11a       band=2 = IEEE802.11a
            RET_DEV_FREQ_TYPE band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
            if (sz_value==(int)Freq.WLANMODE_BROADCOM_AUTO) {
                band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
            } else  if (sz_value==(int)Freq.WLANMODE_BROADCOM_80211BG) {
                band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
            } else if (sz_value==(int)Freq.WLANMODE_BROADCOM_80211A) {
                band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A;
            } else {
                band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
            }

            LogOut.Leave();

            return band;
        }

        /// <summary>
        /// Fills wlanParam for the registry access: entry_sz is always the band value name and
        /// entry_dword empty. Only with bset does it derive set_sz, A giving 2 and BGN giving 0,
        /// and any other band returns false. Without bset it always returns true.
        /// </summary>
        private bool WlanParamSet(RET_DEV_FREQ_TYPE band,
                                     ref Config.WlanRegItem wlanParam,
                                     bool bset
                                 ) {
            LogOut.Enter();

            bool ret = true;
            // Set Default Param
            wlanParam.entry_sz = WLANMODE_BROADCOM_NAME;
            wlanParam.entry_dword = "";

            //===========================================================
            // Setter時値を生成する。
            // 1. IEEE802.11b/g/n => 0 (AUTO)
            // 2. IEEE802.11a     => 2
            //===========================================================
            if (bset == true) {
                if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A) {
                    wlanParam.set_sz = (int)Freq.WLANMODE_BROADCOM_80211A;
                } else if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN) {
                    wlanParam.set_sz = (int)Freq.WLANMODE_BROADCOM_AUTO;
                } else {
                    LogOut.Warning("Unknown BandRef failure...");
                    LogOut.Leave();
                    return false;
                }
            }



            LogOut.Leave();

            return ret;
        }

        #endregion
    }
}
