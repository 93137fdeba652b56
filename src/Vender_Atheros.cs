/*
 * Reads and writes the band mode of an Atheros wireless adapter, stored as decimal text in the
 * registry value wModeSelect. Both public methods first call WlanParamSet to fill the entry name
 * and, for writes, the mode number. They then scan the subkeys of Config.WLANCLS_REG_PATH under
 * HKEY_LOCAL_MACHINE for the first one whose component ID matches
 * WirelessInfoService.WirelessDevID, and read or write the value there. The mode numbers come from
 * one of two tables chosen by WirelessInfoService.Info_OS_Version: Freq_XP when it is XP, and Freq
 * for any other value, including the initial unknown. WlanBandInfoChange turns a number that was
 * read back into a band.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Wireless_Settings.WSET_Info
{
	// Atheros
    public class Vender_Atheros : IWlanConfig
    {
        #region enum Freq_XP
        /// <summary>
        /// Mode numbers written and recognized when the OS version is XP. None of them equals a
        /// number in Freq, so a value written under one table reads back as unknown under the
        /// other.
        /// </summary>
        public enum Freq_XP
        {
            WLANMODE_ATHEROS_XP_80211AG = 0x00005003,
            WLANMODE_ATHEROS_XP_80211BG = 0x0000a01c,
            WLANMODE_ATHEROS_XP_80211ABG = 0x0000f01f,
        }
        #endregion

        #region (enum)無線周波数
        /// <summary>
        /// Mode numbers used for every OS version other than XP. They are stored as decimal text:
        /// WLANMODE_ATHEROS_80211ABG, 0x0001F81F, is written as "129055".
        /// </summary>
        public enum Freq
        {
            WLANMODE_ATHEROS_80211AG = 0x00019003,
            WLANMODE_ATHEROS_80211BG = 0x0000681C,
            WLANMODE_ATHEROS_80211ABG = 0x0001F81F,
        }
        #endregion

        #region	取り扱うレジストリ定義
        // Atheros
        private const string WLANMODE_ATHEROS_NAME = "wModeSelect";
        #endregion

        #region IWlanConfig メンバ
        /*!
        @brief  Get Wireless LAN Information

            Wireless LAN情報の取得

        @param  info	Wireless LAN Infomation

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        public bool WlanGetInfo(ref WlanInfoItem info)
        {
            LogOut.Enter();

            try
            {
                // Becomes true only when the subkey scan finds a matching adapter.
                bool ret = false;
                Config.WlanRegItem wlanParam = new Config.WlanRegItem();

                // Set vendor specific config parameters
                if (WlanParamSet(info.Band, ref wlanParam, false) == false)
                {
                    LogOut.Warning("Vender Set Param failure...");
                    LogOut.Leave();
                    return false;
                }

                // Opened read-only. A missing path gives a null key, and the SubKeyCount access
                // then throws, which ends in the outer catch with a false result.
                RegistryKey rkKey = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, false);
                // Read Subkeys under KEY_CLASS
                try
                {
                    // A key with no subkeys has no adapter entries to search, so the call fails at
                    // once.
                    if (rkKey.SubKeyCount <= 0)
                    {
                        rkKey.Close();
                        LogOut.Warning("SubKey Non...");
                        LogOut.Leave();
                        return false;
                    }
                    // Write subkey name (individually numbered) into the array
                    string[] akey = rkKey.GetSubKeyNames();

                    // Open a subkey by subkey name ← until it matches vendor
                    RegistryKey rksrc = null;
                    // The first subkey whose component ID matches wins. The break skips the Close
                    // below, so rksrc stays open for the read that follows.
                    foreach (string sbkey in akey)
                    {
                        // A subkey that cannot be opened or read is only logged, and the scan goes
                        // on with the next name.
                        try
                        {
                            rksrc = rkKey.OpenSubKey(sbkey);

                            try
                            {
                                // A value that is not a string throws on this cast and skips the
                                // subkey. A missing value gives null and is skipped by the check
                                // below.
                                string str = (string)rksrc.GetValue(Config.WLANCLS_COMPONENT_ID);

                                if (!string.IsNullOrEmpty(str))
                                {
                                    // Find the part!
                                    int iLen = 0;
                                    int iStrLen = str.Length;
                                    int iConfigLen = WirelessInfoService.WirelessDevID.Length;
                                    // The comparison length is the shorter of the two strings, so
                                    // either may be a prefix of the other. For example, component
                                    // ID "ABC_12" (6 characters) and device ID "abc" (3) compare 3
                                    // characters ignoring case, and they match. With an empty
                                    // device ID the length is 0, and the first non-empty component
                                    // ID matches.
                                    if (iStrLen > iConfigLen)
                                    {
                                        iLen = iConfigLen;
                                    }
                                    else
                                    {
                                        iLen = iStrLen;
                                    }

                                    if (0 == String.Compare(str, 0, WirelessInfoService.WirelessDevID, 0, iLen, true))
                                    {
                                        ret = true;
                                        break;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                rksrc.Close();
                                LogOut.Warning("Get Subkey [{1}] failure... : {0}", ex, sbkey);
                                continue;
                            }

                            rksrc.Close();
                            rksrc = null;
                        }
                        catch (Exception ex)
                        {
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, sbkey);
                        }
                    }

                    // No adapter matched, or no subkey could be read, so there is nothing to
                    // report and info is left unchanged.
                    if (false == ret)
                    {
                        rkKey.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    if (null != rksrc)
                    {
                        // Get to the information contents of a specific subkey!
                        string sztmp = "";
                        // Stays 0; WlanBandInfoChange takes it but does not use it.
                        int dword_value = 0;
                        // Get the key array under the subkey!
                        string[] aentrylist = rksrc.GetValueNames();
                        try
                        {
                            // Read REG_SZ entry to table
                            LogOut.Info("GetInfo Entry dword : {0}", wlanParam.entry_sz);
                            // The value is read only when Config.RegEntryCheck accepts its name
                            // against the subkey's value names. Otherwise sztmp stays empty and
                            // the default below applies.
                            if (Config.RegEntryCheck(aentrylist, wlanParam.entry_sz))
                            {
                                sztmp = (string)rksrc.GetValue(wlanParam.entry_sz);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A read failure closes both keys and returns false without changing
                            // info.
                            LogOut.Warning("Get Subkey failure... : {0}", ex);
                            rksrc.Close();
                            rkKey.Close();
                            LogOut.Leave();
                            return false;
                        }
                        int sz_value;
                        // The text must be a decimal integer. Text that int.Parse rejects throws
                        // and ends in the outer catch with false, as does a null value, which is
                        // not equal to the empty string.
                        if (sztmp != "")
                        {
                            sz_value = int.Parse(sztmp);
                        }
                        else
                        {
                            // < Default Setting >
                            if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_XP)  // Windows XP
                            {
                                LogOut.Warning("Default Set");
                                // With no stored value the adapter is reported as dual band, using
                                // the table of the running OS.
                                sz_value = (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211ABG;    // 5.0GHz & 2.4GHz Wide!
                            }
                            else                                                                                    // Windows7  Windows Vista
                            {
                                LogOut.Warning("Default Set");
                                sz_value = (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211ABG;	// 5.0GHz & 2.4GHz Wide!
                            }
                        }

                        // Determine the preference of the hit vendor!
                        info.Band = WlanBandInfoChange(sz_value, dword_value);

                        // Close the subkey's registry and module!
                        rksrc.Close();
                    }

                    // Close the KEY_CLASS wary registry module!
                    rkKey.Close();
                }
                finally
                {
                    // Releases the key also when an exception leaves the try before one of the
                    // Close calls.
                    if (null != rkKey)
                        rkKey.Dispose();
                }

                LogOut.Leave();

                // True whenever a matching adapter was found, even if the stored value maps to
                // RET_DEV_FREQ_UNKNOWN.
                return ret;
            }
            catch (Exception ex)
            {
                // Any other exception, such as from a missing key or an unparsable value, makes
                // the result false.
                LogOut.Warning("Exception : {0}", ex);
                return false;
            }
        }

        /*!
        @brief  Set Wireless LAN Information

            Wireless LAN情報の設定

        @param  info	Wireless LAN Infomation

        @retval	true   success
        @retval	false  failure

        @note   None
        */
        public bool WlanSetInfo(ref WlanInfoItem info)
        {
            LogOut.Enter();

            try
            {
                bool ret = false;
                Config.WlanRegItem wlanParam = new Config.WlanRegItem();

                // Set vendor specific config parameters
                if (WlanParamSet(info.Band, ref wlanParam, true) == false)
                {
                    LogOut.Warning("Vender Set Param failure...");
                    LogOut.Leave();
                    return false;
                }

                // Opened writable because the matching subkey is opened for writing below. Without
                // write access the open throws, and the outer catch returns false.
                RegistryKey rkKey = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, true);
                // Read Subkeys under KEY_CLASS
                try
                {
                    if (rkKey.SubKeyCount <= 0)
                    {
                        rkKey.Close();
                        LogOut.Warning("Reg List Non...");
                        LogOut.Leave();
                        return false;
                    }
                    // Write subkey name (individually numbered) into the array
                    string[] akey = rkKey.GetSubKeyNames();

                    // Open a subkey by subkey name ← until it matches vendor
                    RegistryKey rksrc = null;
                    // Same first-match search as WlanGetInfo, except that each subkey is opened
                    // writable.
                    foreach (string sbkey in akey)
                    {
                        try
                        {
                            rksrc = rkKey.OpenSubKey(sbkey, true);
                            try
                            {
                                string str = (string)rksrc.GetValue(Config.WLANCLS_COMPONENT_ID);
                                if (!string.IsNullOrEmpty(str))
                                {
                                    // Find the part!
                                    int iLen = 0;
                                    int iStrLen = str.Length;
                                    int iConfigLen = WirelessInfoService.WirelessDevID.Length;
                                    if (iStrLen > iConfigLen)
                                    {
                                        iLen = iConfigLen;
                                    }
                                    else
                                    {
                                        iLen = iStrLen;
                                    }

                                    if (0 == String.Compare(str, 0, WirelessInfoService.WirelessDevID, 0, iLen, true))
                                    {
                                        ret = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                rksrc.Close();
                                LogOut.Warning("Set Subkey [{1}] failure... : {0}", ex, sbkey);
                                continue;
                            }

                            rksrc.Close();
                            rksrc = null;
                        }
                        catch (Exception ex)
                        {
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, sbkey);
                        }
                    }

                    if (false == ret)
                    {
                        rkKey.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    if (null != rksrc)
                    {
                        // Write value to SZ entry!
                        LogOut.Info("Set Entry sz : {0}", wlanParam.entry_sz);
                        try
                        {
                            // The number is written as decimal text so that WlanGetInfo can parse
                            // it back; on XP, ABGN writes "61471" (0x0000f01f). Flush pushes the
                            // change to storage before the keys are closed.
                            rksrc.SetValue(wlanParam.entry_sz, wlanParam.set_sz.ToString());
                            rksrc.Flush();
                        }
                        catch (Exception ex)
                        {
                            // A failed write closes both keys and returns false.
                            rksrc.Close();
                            rkKey.Close();
                            LogOut.Warning("Set Subkey failure... : {0}", ex);
                            LogOut.Leave();
                            return false;
                        }

                        // Close all similar module!
                        rksrc.Close();
                    }

                    rkKey.Close();
                }
                finally
                {
                    if (null != rkKey)
                        rkKey.Dispose();
                }

                LogOut.Leave();
                // True only when a matching adapter was found and the write did not throw.
                return ret;
            }
            catch (Exception ex)
            {
                LogOut.Warning("Exception : {0}", ex);
                LogOut.Leave();
                return false;
            }
        }
        #endregion

        #region private RET_DEV_FREQ_TYPE WlanBandInfoChange(int sz_value, int dword_value)
        /*!
        @brief   Dual Range Transition Processing

        @param   sz_value     Properties of radio frequency band
        @param   dword_value  Unused

        @retval  Acceptable properties of radio frequency bands

        @note    None
        */
        RET_DEV_FREQ_TYPE WlanBandInfoChange(int sz_value, int dword_value)
        {
            // Maps a stored mode value to a band, and any value not listed gives
            // RET_DEV_FREQ_UNKNOWN. AG also counts as dual band, from the table of the running OS.
            // Values written by WlanParamSet always map back: BG gives RET_DEV_FREQ_BGN and ABG
            // gives RET_DEV_FREQ_ABGN.
            LogOut.Enter();

            RET_DEV_FREQ_TYPE Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
            // The OS version picks the table, so the same stored number can map differently:
            // 0x0000681C read on XP is not in Freq_XP and gives RET_DEV_FREQ_UNKNOWN.
            if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_XP)  // Windows XP
            {
                if ((sz_value == (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211ABG) ||
                    (sz_value == (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211AG))
                {
                    // 2.4GHz / 5.0GHz
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN;
                }
                else if (sz_value == (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211BG)
                {
                    // 2.4GHz
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
                }
                else
                {
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                }
            }
            else                                                                                    // Windows7  Windows Vista
            {
                if ((sz_value == (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211ABG) ||
                    (sz_value == (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211AG))
                {
                    // 2.4GHz / 5.0GHz
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN;
                }
                else if (sz_value == (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211BG)
                {
                    // 2.4GHz
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
                }
                else
                {
                    Freq_ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                }
            }

            LogOut.Leave();
            return Freq_ret;
        }
        #endregion

        #region private bool WlanParamSet()
        /*!
        @brief  Set vendor specific configuration parameters

        @param  band	Frequency band
        @param  wlanParam	Wireless LAN setting parameters
        @param  bset	Setting flag

        @retval	true   success
        @retval	false  failure

        @note    None
        */
        bool WlanParamSet(RET_DEV_FREQ_TYPE band, ref Config.WlanRegItem wlanParam, bool bset)
        {
            // When reading (bset false), only the entry name is set and the call always succeeds.
            // When writing, only RET_DEV_FREQ_BGN and RET_DEV_FREQ_ABGN are accepted. Any other
            // band returns false, so nothing is written.
            LogOut.Enter();

            // Stays true on the read path; only the unsupported-band branches return false.
            bool ret = true;

            wlanParam.entry_sz = WLANMODE_ATHEROS_NAME;
            // The dword entry name is cleared; the methods in this class read and write only the
            // string entry.
            wlanParam.entry_dword = "";

            // When reading, set_sz is not touched.
            if (bset == true)
            {
                if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_XP)  // Windows XP
                {
                    if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN)         // WLANMODE_ATHEROS_XP_80211BG
                    {
                        wlanParam.set_sz = (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211BG;
                    }
                    else if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN)    // WLANMODE_ATHEROS_XP_80211ABG
                    {
                        wlanParam.set_sz = (int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211ABG;
                    }
                    else
                    {
                        LogOut.Warning("Unknown BandRef failure...");
                        LogOut.Leave();
                        return false;
                    }
                }
                else	                                                                                    // Windows7  Windows Vista
                {
                    if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN)         // WLANMODE_ATHEROS_80211BG
                    {
                        wlanParam.set_sz = (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211BG;
                    }
                    else if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN)    // WLANMODE_ATHEROS_80211ABG
                    {
                        wlanParam.set_sz = (int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211ABG;
                    }
                    else
                    {
                        LogOut.Warning("Unknown BandRef failure...");
                        LogOut.Leave();
                        return false;
                    }
                }
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

    }	// Class Vender_Atheros
}	// Wireless_Settings.WSET_Info
