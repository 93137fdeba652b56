/*
 * Implements IWlanConfig for one device family by finding the device's key among the subkeys of
 * Config.WLANCLS_REG_PATH and then reading or writing its band entries. WlanParamSet decides which
 * entries are used. When Info_OS_Version is SERVICE_OS_VERSION_VISTA, these are a string
 * ModulationType and a DWORD BandType; otherwise they are a single string Wirelessmode. For a
 * write, WlanParamSet also sets the numbers to store. WlanGetInfo turns the values it reads into a
 * RET_DEV_FREQ_TYPE through WlanBandInfoChange, and WlanSetInfo stores the values for BGN or ABGN.
 * Both search for the device key by comparing ComponentId with WirelessInfoService.WirelessDevID,
 * so that ID must be set first, as Config.WlanSetDevType does.
 */
using System;
using System.Collections.Generic;

using Microsoft.Win32;

namespace Wireless_Settings.WSET_Info {
	/// <summary>
	/// インテル製Wireless切り替え用クラス
	/// </summary>
	/// 
    public class Vender_Intel : IWlanConfig
    {
		/// <summary>
		/// Entry names in the device key. Wirelessmode is used outside the Vista branch, and
		/// ModulationType and BandType inside it.
		/// </summary>
		private static string WLANMODE_INTEL_NAME = "Wirelessmode";
		private static string WLANMODE_INTEL_BANDTYPE = "BandType";
		private static string WLANMODE_INTEL_MODULATION_TYPE = "ModulationType";

		/// <summary>
		/// Values of the ModulationType string entry. Both bands write TYPE_2, and reading accepts
		/// the other values as shown in WlanBandInfoChange.
		/// </summary>
		enum MODULATION_TYPE
		{
			WLANMODE_INTEL_MODULATION_TYPE_0 = 0,
			WLANMODE_INTEL_MODULATION_TYPE_1 = 1,
			WLANMODE_INTEL_MODULATION_TYPE_2 = 2
		}

		/// <summary>
		/// Values of the Wirelessmode string entry. Writes use only 80211BG and 80211ABG, while
		/// reads accept every member through the two arrays below.
		/// </summary>
		enum Freq
		{
			WLANMODE_INTEL_80211A		= 17,
			WLANMODE_INTEL_80211B		= 0,
			WLANMODE_INTEL_80211G		= 16,
			WLANMODE_INTEL_80211BG		= 32,
			WLANMODE_INTEL_80211AG		= 18,
			WLANMODE_INTEL_80211ABG		= 34
		}

		/// <summary>
		/// Values of the BandType DWORD. BAND_0 and BAND_2 are written, and all three are
		/// recognised when reading.
		/// </summary>
		enum BANDTYPE
		{
			WLANMODE_INTEL_BAND_0 = 0,
			WLANMODE_INTEL_BAND_1 = 1,
			WLANMODE_INTEL_BAND_2 = 2
		}

		/// <summary>
		/// Used only by WlanBandInfoChange outside the Vista branch: a Wirelessmode value found
		/// here reads back as BGN.
		/// </summary>
		static private Freq[] intel_bgn_array = 
		{
			Freq.WLANMODE_INTEL_80211B,
			Freq.WLANMODE_INTEL_80211G,
			Freq.WLANMODE_INTEL_80211BG,
		};

		/// <summary>
		/// A Wirelessmode value found here reads back as ABGN. The two arrays share no value, so at
		/// most one of them can match.
		/// </summary>
		static private Freq[] intel_abgn_array = 
		{
			Freq.WLANMODE_INTEL_80211A,
			Freq.WLANMODE_INTEL_80211AG,
			Freq.WLANMODE_INTEL_80211ABG,
		};
		
		
		/// <summary>
		/// Wireless現在値取得
		/// </summary>
		/// <param name="info">Wireless情報格納用構造体</param>
		/// <returns>取得成功：True</returns>
		public bool WlanGetInfo(ref WlanInfoItem info)
		{
			// Reads the device's current band into info.Band. The incoming band is ignored,
			// because with bset false WlanParamSet only fills in entry names and never returns
			// false.
			LogOut.Enter();
			try
			{
				bool bret = false;
				Config.WlanRegItem wlanParam = new Config.WlanRegItem();

				if (!WlanParamSet(info.Band, ref wlanParam, false))
				{
					LogOut.Warning("Vender Set Param failure...");
					LogOut.Leave();
					return false;
				}

				// Opened read-only. If the class key is missing, regkey is null and the
				// SubKeyCount access throws, which the outer catch turns into false.
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, false);

				try
				{
                    if (regkey.SubKeyCount <= 0)
                    {
                        regkey.Close();
                        LogOut.Warning("SubKey Non...");
                        LogOut.Leave();
                        return false;
                    }

                    string[] regkeylist = regkey.GetSubKeyNames();

                    RegistryKey child = null;

                    foreach (string subkey in regkeylist)
                    {
                        try
                        {
                            child = regkey.OpenSubKey(subkey);

                            try
                            {
                                // A non-string ComponentId throws InvalidCastException, and the
                                // catch below closes the subkey and moves on. A subkey without
                                // ComponentId is closed and skipped.
                                string hwid = (string)child.GetValue(Config.WLANCLS_COMPONENT_ID);
                                if (!string.IsNullOrEmpty(hwid))
                                {
                                    // Only the shorter of the two lengths is compared, ignoring
                                    // case, so either string may be a prefix of the other.
                                    // Example: ComponentId "pci\ven_x&dev_y&subsys_z" against
                                    // WirelessDevID "PCI\VEN_X&DEV_Y" compares 15 characters and
                                    // matches.
                                    int length;
                                    int hwid_length = hwid.Length;
                                    int devid_length = WirelessInfoService.WirelessDevID.Length;

                                    if (hwid_length > devid_length)
                                    {
                                        length = devid_length;
                                    }
                                    else
                                    {
                                        length = hwid_length;
                                    }

                                    if (string.Compare(hwid, 0, WirelessInfoService.WirelessDevID, 0, length, true) == 0)
                                    {
                                        // On a match the loop leaves with child still open, for
                                        // use below. Every non-matching subkey is closed and child
                                        // reset to null, so after the loop child is non-null only
                                        // for the matched key.
                                        bret = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                child.Close();
                                LogOut.Warning("Get Subkey [{1}] failure... : {0}", ex, subkey);
                                continue;
                            }
                            child.Close();
                            child = null;
                        }
                        catch (Exception ex)
                        {
                            // A subkey that cannot be opened, for example for lack of access, is
                            // logged and skipped.
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, subkey);
                        }
                    }

                    if (!bret)
                    {
                        regkey.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    if (child != null)
                    {
                        string sz_val = "";
                        int dword_val = 0;
                        // The value names are listed once and searched case-insensitively. If the
                        // needed entry is absent, the method returns false without reading
                        // anything.
                        string[] EntryList = child.GetValueNames();
                        try
                        {
                            LogOut.Info("GetInfo Entry sz : {0}", wlanParam.entry_sz);

                            if (Config.RegEntryCheck(EntryList, wlanParam.entry_sz))
                            {
                                // The entry must be a string value. A DWORD here throws
                                // InvalidCastException, which the catch turns into false.
                                sz_val = (string)child.GetValue(wlanParam.entry_sz);
                            }
                            else
                            {
                                LogOut.Warning("Noting Entry : {0}", wlanParam.entry_sz);
                                child.Close();
                                regkey.Close();
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogOut.Warning("Get Subkey failure... : {0}", ex);
                            child.Close();
                            regkey.Close();
                            return false;
                        }

                        try
                        {
                            // Only the Vista branch reads BandType, and a missing or non-DWORD
                            // value gives false. In the other branch dword_val stays 0 and
                            // WlanBandInfoChange ignores it.
                            if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA)
                            {
                                LogOut.Info("GetInfo Entry dword : {0}", wlanParam.entry_dword);
                                if (Config.RegEntryCheck(EntryList, wlanParam.entry_dword))
                                {
                                    dword_val = (int)child.GetValue(wlanParam.entry_dword);
                                }
                                else 
                                {
                                    LogOut.Warning("Noting Entry : {0}", wlanParam.entry_dword);
                                    child.Close();
                                    regkey.Close();
                                    return false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogOut.Warning("Get Subkey failure... : {0}", ex);
                            child.Close();
                            regkey.Close();
                            return false;
                        }

                        int val = 0;
                        // An empty string leaves val at 0. Non-numeric text makes int.Parse throw,
                        // which reaches the outer catch and gives false.
                        if (sz_val != "")
                        {
                            val = int.Parse(sz_val);
                        }

                        // Example: outside Vista, a Wirelessmode of "16" is parsed to 16, found in
                        // intel_bgn_array, and gives BGN. On Vista, a ModulationType of "1" with
                        // BandType 1 gives ABGN.
                        info.Band = WlanBandInfoChange(val, dword_val);

                        child.Close();
                    }

                    regkey.Close();
                }
                finally
                {
                    if (regkey != null)
                    {
                        regkey.Dispose();
                    }
                }

				LogOut.Leave();

				return bret;
			}
			catch (Exception ex)
			{
				LogOut.Warning("Exception : {0}", ex);
				return false;
			}
		}

		/// <summary>
		/// Wireless設定値変更
		/// </summary>
		/// <param name="info">Wireless情報格納用構造体</param>
		/// <returns>設定成功：True</returns>
		public bool WlanSetInfo(ref WlanInfoItem info)
		{
			// Writes info.Band to the device key. Only BGN and ABGN are accepted; any other band
			// makes WlanParamSet return false before the registry is opened.
			LogOut.Enter();

			try
			{
				bool bret = false;
				Config.WlanRegItem wlanParam = new Config.WlanRegItem();

				if (!WlanParamSet(info.Band, ref wlanParam, true))
				{
					LogOut.Warning("Vender Set Param failure...");
					LogOut.Leave();
					return false;
				}

				// Opened writable, and each subkey is opened writable too, so write access to the
				// class key is needed even to search it.
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(Config.WLANCLS_REG_PATH, true);

				try
				{
                    if (regkey.SubKeyCount <= 0)
                    {
                        regkey.Close();
                        LogOut.Warning("Reg List Non...");
                        LogOut.Leave();
                        return false;
                    }
                    string[] regkeylist = regkey.GetSubKeyNames();

                    RegistryKey child = null;

                    foreach (string subkey in regkeylist)
                    {
                        try
                        {
                            child = regkey.OpenSubKey(subkey, true);

                            try
                            {
                                string hwid = (string)child.GetValue(Config.WLANCLS_COMPONENT_ID);
                                if (!string.IsNullOrEmpty(hwid))
                                {
                                    int length;
                                    int hwid_length = hwid.Length;
                                    int devid_length = WirelessInfoService.WirelessDevID.Length;

                                    if (hwid_length > devid_length)
                                    {
                                        length = devid_length;
                                    }
                                    else
                                    {
                                        length = hwid_length;
                                    }

                                    // Same prefix rule as in WlanGetInfo: only the shorter of the
                                    // two lengths is compared, ignoring case.
                                    if (string.Compare(hwid, 0, WirelessInfoService.WirelessDevID, 0, length, true) == 0)
                                    {
                                        bret = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                child.Close();
                                LogOut.Warning("Set Subkey [{1}] failure... : {0}", ex, subkey);
                                continue;
                            }
                            child.Close();
                            child = null;
                        }
                        catch (Exception ex)
                        {
                            LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, subkey);
                        }
                    }

                    if (!bret)
                    {
                        regkey.Close();
                        LogOut.Warning("Wlan Device No hit.");
                        LogOut.Leave();
                        return false;
                    }

                    if (child != null)
                    {
                        // 11a/11bgn
                        LogOut.Info("Set Entry sz : {0}", wlanParam.entry_sz);
                        // The string entry is only overwritten if it already exists. If it is
                        // absent, nothing is written and the method returns false.
                        string swlan = (string)child.GetValue(wlanParam.entry_sz);
                        if (swlan != null)
                        {
                            try
                            {
                                // set_sz is stored as decimal text whatever kind of value the
                                // entry held before. For example, outside Vista ABGN writes "34",
                                // and on Vista either band writes "2".
                                child.SetValue(wlanParam.entry_sz, wlanParam.set_sz.ToString());
                                child.Flush();
                            }
                            catch (Exception ex)
                            {
                                child.Close();
                                regkey.Close();
                                LogOut.Warning("Set Subkey failure... : {0}", ex);
                                LogOut.Leave();
                                return false;
                            }
                        }
                        else
                        {
                            child.Close();
                            regkey.Close();
                            LogOut.Leave();
                            return false;
                        }

                        // 11a/11bg
                        if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA)
                        {
                            // Unlike the string entry, BandType is written even if it does not
                            // exist yet, and it is stored as a DWORD. A failure here leaves the
                            // string entry already written above in place.
                            LogOut.Info("Set Entry sz : {0}", wlanParam.entry_dword);
                            try
                            {
                                child.SetValue(wlanParam.entry_dword, wlanParam.set_dword);
                                child.Flush();
                            }
                            catch (Exception ex)
                            {
                                child.Close();
                                regkey.Close();
                                LogOut.Warning("Set Subkey failure... : {0}", ex);
                                LogOut.Leave();
                                return false;
                            }
                        }
                        
                        child.Close();
                    }
                    regkey.Close();
                }
                finally
                {
                    if (regkey != null)
                    {
                        regkey.Dispose();
                    }
                }

				LogOut.Leave();

				return bret;
			}
			catch (Exception ex)
			{
				LogOut.Warning("Exception : {0}", ex);
				LogOut.Leave();
				return false;
			}
		}
		
		
		/// <summary>
		/// Wireless設定値変数値設定
		/// </summary>
		/// <param name="band">設定する周波数帯</param>
		/// <param name="wlanParam">レジストリ設定値格納用構造体</param>
		/// <param name="bset">設定値も求める場合：True</param>
		/// <returns>取得成功：True</returns>
		private bool WlanParamSet(RET_DEV_FREQ_TYPE band, ref Config.WlanRegItem wlanParam, bool bset)
		{
			// Entry names are always set. Values are set only when bset is true, and then only BGN
			// and ABGN are accepted; any other band returns false.
			LogOut.Enter();
			bool bret = true;
			// Regeditの値初期化

            if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA)
            {
                wlanParam.entry_sz = WLANMODE_INTEL_MODULATION_TYPE;
                wlanParam.entry_dword = WLANMODE_INTEL_BANDTYPE;
            }
            else
            {
                wlanParam.entry_sz = WLANMODE_INTEL_NAME;
                // Callers read or write entry_dword only when Info_OS_Version is
                // SERVICE_OS_VERSION_VISTA.
                wlanParam.entry_dword = "";
            }

			if (bset)
			{
                if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA)
                {
                    if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN) // b/g/n
                    {
                        // Both Vista bands write modulation 2, and only BandType tells them apart:
                        // 0 for BGN and 2 for ABGN. WlanBandInfoChange maps BAND_0 with modulation
                        // 2 back to BGN and BAND_2 with modulation 2 back to ABGN, so a written
                        // band reads back unchanged.
                        wlanParam.set_sz = (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_2;
                        wlanParam.set_dword = (int)BANDTYPE.WLANMODE_INTEL_BAND_0;
                    }
                    else if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN) // a/b/g/n
                    {
                        wlanParam.set_sz = (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_2;
                        wlanParam.set_dword = (int)BANDTYPE.WLANMODE_INTEL_BAND_2;
                    }
                    else
                    {
                        LogOut.Warning("Unknown Wireless failure...");
                        LogOut.Leave();
                        return false;
                    }
                }
                else
                {
                    if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN) // b/g/n
                    {
                        // 32 is in intel_bgn_array and 34 is in intel_abgn_array, so
                        // WlanBandInfoChange reads each value back as the band that was written.
                        wlanParam.set_sz = (int)Freq.WLANMODE_INTEL_80211BG;
                    }
                    else if (band == RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN) // a/b/g/n
                    {
                        wlanParam.set_sz = (int)Freq.WLANMODE_INTEL_80211ABG;
                    }
                    else
                    {
                        LogOut.Warning("Unknown Wireless failure...");
                        LogOut.Leave();
                        return false;
                    }

                }
			}


			LogOut.Leave();

			return bret;
		}

		/// <summary>
		/// sz_value is the string entry parsed as a number, and dword_value is the Vista BandType
		/// DWORD. Example on Vista: BandType 2 with ModulationType 2 gives ABGN, and BandType 0
		/// with ModulationType 2 gives BGN. Outside Vista, 34 gives ABGN.
		/// </summary>
		private RET_DEV_FREQ_TYPE WlanBandInfoChange(int sz_value, int dword_value)
		{
			LogOut.Enter();
			RET_DEV_FREQ_TYPE ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;

            // In the Vista branch BandType decides the band. BAND_0 accepts modulation 0 to 2 as
            // BGN, BAND_1 accepts only modulation 1 as ABGN, and BAND_2 accepts 1 or 2 as ABGN.
            // Any other pair, such as BandType 1 with modulation 2, or BandType 5, gives UNKNOWN.
            if (WirelessInfoService.Info_OS_Version == WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA)
            {
                switch (dword_value)
                {
                    case (int)BANDTYPE.WLANMODE_INTEL_BAND_0:
                        switch (sz_value)
                        {
                            case (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_0:
                            case (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_1:
                            case (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_2:
                                ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
                                break;
                            default:
                                ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                                break;
                        }
                        break;
                    case (int)BANDTYPE.WLANMODE_INTEL_BAND_1:
                        if (sz_value == (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_1)
                        {
                            ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN;
                        }
                        else
                        {
                            ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                        }
                        break;
                    case (int)BANDTYPE.WLANMODE_INTEL_BAND_2:
                        switch (sz_value)
                        {
                            case (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_1:
                            case (int)MODULATION_TYPE.WLANMODE_INTEL_MODULATION_TYPE_2:
                                ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN;
                                break;
                            default:
                                ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                                break;
                        }
                        break;
                    default:
                        ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN;
                        break;
                }
            }
            else
            {
                // Outside Vista, dword_value is ignored and sz_value is looked up in both arrays.
                // A value found in neither, such as 5, leaves ret as UNKNOWN.
                foreach (Freq f in intel_bgn_array)
                {
                    if ((int)f == sz_value)
                    {
                        ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN;
                        break;
                    }
                }

                foreach (Freq f in intel_abgn_array)
                {
                    if ((int)f == sz_value)
                    {
                        ret = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN;
                        break;
                    }
                }
            }

            LogOut.Leave();

            return ret;
		}
	}
}
