/*
 * Static helpers that keep this program's own settings under HKLM at WSET_REG_PATH and pass band
 * reads and writes on to the vendor object held in WirelessInfoService.IWlan. WlanSetDevType takes
 * one WLAN_REG_DEV_INFO record, the type that WlanGetDevID collects from the WlanDevInfo key. It
 * replaces IWlan, sets WirelessDevID and stores the band type. The vendor classes match device
 * keys against WirelessDevID. WlanGetInfo and WlanSetBand call through IWlan and then copy the
 * resulting band into the bandinfo value through WlanUpdateFreqinfo, so that value follows each
 * successful get or set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Wireless_Settings.WSET_Info
{
	/// <summary>
	/// Wireless Config情報取得・更新クラス
	/// </summary>
	class Config
	{
		public enum VENDER
		{
			WLAN_DEV_VENDER_UNKNOWN = -1,
			WLAN_DEV_VENDER_INTEL = 0,
			WLAN_DEV_VENDER_BROADCOM = 1,
			WLAN_DEV_VENDER_ATHEROS = 2
		}

		/// <summary>
		/// This key holds the device type, task-icon flag, band and OS version values. Writers open
		/// it with CreateSubKey, so it is created if absent, while WlanGetInfo only opens it for
		/// reading.
		/// </summary>
		private const string WSET_REG_PATH = "SOFTWARE\\CALTETIX\\NECWSET";
		private const string WLAN_DEV_TYPE = "WirelessDevType";
		private const string WLAN_TASK_ICON = "TaskIcon";
		private const string WLAN_BAND_INFO = "bandinfo";
		private const string WLAN_OS_VERSION = "OSVersion";

		/// <summary>
		/// Public because the vendor classes scan the subkeys of this class key and compare each
		/// subkey's ComponentId value with WirelessDevID.
		/// </summary>
		public const string WLANCLS_REG_PATH = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}";
		public const string WLANCLS_COMPONENT_ID = "ComponentId";


		/// <summary>
		/// Each subkey here describes one device through the HWID, FreqBandType and VenderName
		/// values, which WlanGetDevID reads.
		/// </summary>
		private const string WLAN_DEV_INFO_REG_PATH = "SOFTWARE\\CALTETIX\\NECWSET\\WlanDevInfo";
		private const string WLAN_DEV_INFO_HWID = "HWID";
		private const string WLAN_DEV_INFO_FREQ = "FreqBandType";
		private const string WLAN_DEV_INFO_VENDER = "VenderName";


		/// <summary>
		/// Filled by a vendor's WlanParamSet: the names of one string entry and one DWORD entry,
		/// and the numbers to store in them. set_sz is written as its decimal text.
		/// </summary>
		public struct WlanRegItem
		{
			public string entry_sz;
			public string entry_dword;
			public int set_sz;
			public int set_dword;
		};


		/// <summary>
		/// Wireless Config情報取得
		/// </summary>
		/// <param name="info">取得した情報を格納するWirelessInfo構造体オブジェクト</param>
		/// <returns>成功：True</returns>
		public static bool WlanGetInfo(ref WlanInfoItem info)
		{
			LogOut.Enter();

			try
			{
				bool bret = false;

				// The vendor object fills info, including info.Band. If it fails, the method
				// returns before any registry access.
				if (!WirelessInfoService.IWlan.WlanGetInfo(ref info))
				{
					LogOut.Warning("Get Info failure...");
					LogOut.Leave();
					return false;
				}

				RegistryKey reg = Registry.LocalMachine.OpenSubKey(WSET_REG_PATH);

				try
				{
					try
					{
						// A missing key leaves reg null, and a missing or non-DWORD TaskIcon makes
						// the int cast throw. Either way the catch sets IconView to true. A stored
						// 1 gives true and any other integer gives false.
						info.IconView = (int)reg.GetValue(WLAN_TASK_ICON) == 1;
						reg.Close();
					}
					catch (Exception ex)
					{
						LogOut.Warning("GetValue [{1}] failure... : {0}", ex, WLAN_TASK_ICON);
						info.IconView = true;
					}
				}
				finally
				{
					if (reg != null)
					{
						reg.Dispose();
					}
				}

				// ドライバー依存情報更新
				if (!WlanUpdateFreqinfo(info.Band))
				{
					// The result depends only on whether the band could be copied into bandinfo. A
					// failed icon read never fails the call.
					bret = false;
				}
				else
				{
					bret = true;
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
		/// Wireless 変更設定
		/// </summary>
		/// <param name="info">変更設定値が格納されているWirelessInfo構造体オブジェクト</param>
		/// <returns>成功：True</returns>
		public static bool WlanSetBand(WlanInfoItem info)
		{
			// The vendor object writes the requested band to the device first. bandinfo is updated
			// only after that write succeeds, so a failed device write leaves the stored band
			// unchanged.
			LogOut.Enter();

			try
			{
				bool bret = false;

				if (!WirelessInfoService.IWlan.WlanSetInfo(ref info))
				{
					LogOut.Warning("Set Intel Info failure...");
					LogOut.Leave();
					return false;
				}

				if (WlanUpdateFreqinfo(info.Band))
				{
					bret = true;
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

		public static bool WlanSetDevType(WirelessInfoService.WLAN_REG_DEV_INFO hwinfo)
		{
			// The vendor name must match one of the three literals exactly and with the same case.
			// Any other name, including null, returns false and leaves IWlan and WirelessDevID
			// untouched.
			LogOut.Enter();
			try
			{
				// For Wlan
				if (hwinfo.vendername == "Intel")
				{
					WirelessInfoService.IWlan = new Vender_Intel();
				}
				else if (hwinfo.vendername == "Broadcom")
				{
					WirelessInfoService.IWlan = new Vender_Broadcom();
				}
				else if (hwinfo.vendername == "Atheros")
				{
					WirelessInfoService.IWlan = new Vender_Atheros();
				}
				else
				{
					LogOut.Warning("Unknown Vender");
					LogOut.Leave();
					return false;
				}

                // Set before the registry write below, so if that write fails, IWlan and
                // WirelessDevID have already been replaced.
                WirelessInfoService.WirelessDevID = hwinfo.devid;

				if (!WlanRegSetDevType(hwinfo.FreqBandType))
				{
					LogOut.Warning(" failure... ");
					LogOut.Leave();
					return false;
				}


                LogOut.Leave();

				return true;
			}
			catch (Exception ex)
			{
				LogOut.Warning("Exception : {0}", ex);
				LogOut.Leave();
				return false;
			}
		}

		public static bool WlanRegSetDevType(int WirelessDevType)
		{
			LogOut.Enter();
			
			try
			{
				// CreateSubKey opens the key or creates it. The outer catch turns a failure to
				// open it, such as missing write access, into false.
				using (RegistryKey reg = Registry.LocalMachine.CreateSubKey(WSET_REG_PATH))
				{
					try
					{
						// An int argument is stored as a DWORD.
						reg.SetValue(WLAN_DEV_TYPE, WirelessDevType);
					}
					catch (Exception ex)
					{
						reg.Close();
						LogOut.Warning("Set Subkey [{1}] failure... : {0}", ex, WSET_REG_PATH);
						LogOut.Leave();
						return false;
					}
					reg.Flush();

					reg.Close();
				}
			}
			catch
			{
				LogOut.Warning("OpenSubKey [{1}] failure... : {0}", WSET_REG_PATH);
				LogOut.Leave();
				return false;
			}

			LogOut.Leave();
			return true;
		}
		
		
		public static bool WlanUpdateFreqinfo(RET_DEV_FREQ_TYPE band)
		{
			LogOut.Enter();

			bool bret = false;

			try
			{
				using (RegistryKey reg = Registry.LocalMachine.CreateSubKey(WSET_REG_PATH))
				{
					try
					{
						// The enum is stored as its integer DWORD value.
						reg.SetValue(WLAN_BAND_INFO, (int)band);
						reg.Flush();

						reg.Close();

						bret = true;
					}
					catch (Exception ex)
					{
						LogOut.Warning("SetValue [{1}] failure... : {0}", ex, WLAN_BAND_INFO);
						bret = false;
					}
				}

				LogOut.Leave();

				return bret;
			}
			catch
			{
				LogOut.Warning("OpenSubKey [{1}] failure... : {0}", WSET_REG_PATH);
				LogOut.Leave();
				return bret;
			}
		}

		public static bool WlanSetTaskTrayIcon(bool show)
		{
			LogOut.Enter();

			bool bret = false;

			try
			{
				using (RegistryKey reg = Registry.LocalMachine.CreateSubKey(WSET_REG_PATH))
				{
					try
					{
						// Stored as 1 or 0, which matches the "== 1" test in WlanGetInfo.
						reg.SetValue(WLAN_TASK_ICON, show ? 1 : 0);
						reg.Flush();

						reg.Close();

						bret = true;
					}
					catch (Exception ex)
					{
						LogOut.Warning("SetValue [{1}] failure... : {0}", ex, WLAN_TASK_ICON);
						bret = false;
					}
				}

				LogOut.Leave();

				return bret;
			}
			catch
			{
				LogOut.Warning("OpenSubKey [{1}] failure... : {0}", WLAN_TASK_ICON);
				LogOut.Leave();
				return bret;
			}
		}

		public static bool RegEntryCheck(String[] EntryList, string check_entry)
		{
			bool bret = false;
			LogOut.Enter();

			// A case-insensitive linear search. An empty list gives false, and a null list throws,
			// since nothing here catches.
			foreach (string entry_name in EntryList)
			{
				if (string.Compare(entry_name, check_entry, true) == 0)
				{
					bret = true;
					break;
				}
			}

			LogOut.Leave();

			return bret;
		}

		public static bool WlanSetOsVersion(int os_version)
		{
			LogOut.Enter();

			try
			{
				using (RegistryKey reg = Registry.LocalMachine.CreateSubKey(WSET_REG_PATH))
				{
					try
					{
						// Stored as a DWORD, like the other values under this key.
						reg.SetValue(WLAN_OS_VERSION, os_version);
						reg.Flush();
						reg.Close();
					}
					catch (Exception ex)
					{
						LogOut.Warning("SetValue [{1}] failure... : {0}", ex, WLAN_OS_VERSION);
						LogOut.Leave();
						return false;
					}
				}

				LogOut.Leave();

				return true;
			}
			catch
			{
				LogOut.Warning("OpenSubKey [{1}] failure... : {0}", WSET_REG_PATH);
				LogOut.Leave();
				return false;
			}
		}

		public static bool WlanGetDevID(List<WirelessInfoService.WLAN_REG_DEV_INFO> hwid_list)
		{
			LogOut.Enter();

			try
			{
				// If the key is missing, reg is null and the SubKeyCount access throws, which the
				// outer catch turns into false.
				using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(WLAN_DEV_INFO_REG_PATH, false))
				{
					if (reg.SubKeyCount == 0)
					{
						reg.Close();
						return false;
					}

					try
					{
						string[] regkeylist = reg.GetSubKeyNames();
						foreach (string subkey in regkeylist)
						{
							try
							{
								using (RegistryKey child = reg.OpenSubKey(subkey))
								{
									// Entries are appended to the caller's list, which is never
									// cleared. The result is true whenever the key has subkeys,
									// even if none of them yields an entry.
									WirelessInfoService.WLAN_REG_DEV_INFO hwid = new WirelessInfoService.WLAN_REG_DEV_INFO();
									try
									{
										// A missing or non-DWORD FreqBandType throws and skips
										// this subkey. Missing VenderName or HWID values cast to
										// null and are still added, as null fields.
										hwid.FreqBandType = (int)child.GetValue(WLAN_DEV_INFO_FREQ);
										hwid.vendername = (string)child.GetValue(WLAN_DEV_INFO_VENDER);
										hwid.devid = (string)child.GetValue(WLAN_DEV_INFO_HWID);

										hwid_list.Add(hwid);
										child.Close();
									}
									catch (Exception ex)
									{
										child.Close();
										LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, subkey);
										continue;
									}
								}
							}
							catch (Exception ex)
							{
								LogOut.Warning("OpenSubKey [{1}] failure... : {0}", ex, subkey);
							}
						}

						reg.Close();
					}
					catch (Exception ex)
					{
                        if (reg != null)
                        {
                            reg.Close();
                        }
						LogOut.Warning("GetSubKey failure... : {0}", ex);
						LogOut.Leave();
						return false;
					}
				}
				
				LogOut.Leave();

				return true;
			}
			catch
			{
				LogOut.Warning("OpenSubKey [{1}] failure... : {0}", WLANCLS_REG_PATH);
				LogOut.Leave();
				return false;
			}
		}
	}
}
