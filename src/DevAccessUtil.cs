/*
 * Finds the wireless adapter among the present network-class devices, then reads or switches its
 * enabled state through the Windows device installer API. DeviceExistence must run first: it opens
 * the device information set in devs and stores the matched device in devInfo. DeviceGetStatus and
 * DeviceSetOnOff work only on that pair and answer -1 or false while devs is IntPtr.Zero. The set
 * stays open after a match and is released by DeviceInfoDelete, which also runs when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Access to the wireless adapter through the device installer API. DeviceExistence keeps the
    /// present device that matches a listed adapter, and the other methods act on that device.
    /// </summary>
    public static class DevAccessUtil
    {
        #region 定数定義
        /// <summary>
        /// This field is not readonly because C# refuses to pass a static readonly field by ref
        /// outside the static constructor, and SetupDiGetClassDevs takes the GUID by ref.
        /// </summary>
        private static Guid GUID_DEVCLASS_NET = new Guid("{4D36E972-E325-11CE-BFC1-08002BE10318}");
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint SPDRP_HARDWAREID = 0x00000001;
        private const uint DIF_PROPERTYCHANGE = 0x00000012;
        private const uint DICS_ENABLE = 0x00000001;
        private const uint DICS_DISABLE = 0x00000002;
        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        private const uint CR_SUCCESS = 0x00000000;
        private const uint DN_STARTED = 0x00000008;
        private const uint DN_HAS_PROBLEM = 0x00000400;
        private const uint CM_PROB_DISABLED = 0x00000016;
        #endregion

        #region (public)変数定義
        /// <summary>
        /// Device information set of the present network devices. IntPtr.Zero when none is held.
        /// </summary>
        public static IntPtr devs = IntPtr.Zero;
        #endregion

        #region (private)変数定義
        /// <summary>
        /// Meaningful only while devs holds the set it was enumerated from; its DevInst is what
        /// DeviceGetStatus queries.
        /// </summary>
        private static SP_DEVINFO_DATA devInfo;          // The matched device
        #endregion

        #region setupapi
        /// <summary>
        /// Layout follows the native structure; cbSize must hold the marshalled size of this struct
        /// before it goes to enumeration, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// The first two fields form the class-install header, so the header is 8 bytes (two 4-byte
        /// uints) and the whole struct 20; DeviceSetOnOff passes both sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public uint cbSize;                     // SP_CLASSINSTALL_HEADER
            public uint InstallFunction;            // SP_CLASSINSTALL_HEADER
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
                                                                    uint Property, out uint PropertyRegDataType,
                                                                    byte[] PropertyBuffer, uint PropertyBufferSize,
                                                                    out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern uint CM_Get_DevNode_Status(out uint pulStatus, out uint pulProblemNumber, uint dnDevInst, uint ulFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
                                                                ref SP_PROPCHANGE_PARAMS ClassInstallParams, int ClassInstallParamsSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        #endregion

        #region public static bool DeviceExistence(List<WirelessInfoService.WLAN_REG_DEV_INFO> list)
        /*!
        @brief  Find the listed adapter that is present
        @note   The first listed adapter whose devid is one of a present device's hardware IDs,
                ignoring case, is kept and handed to Config.WlanSetDevType.
        @param  [in]	list	Adapters listed under WlanDevInfo
        @retval	true   success
        @retval	false  none present, or failure
        */
        public static bool DeviceExistence(List<WirelessInfoService.WLAN_REG_DEV_INFO> list)
        {
            LogOut.Enter();

            devs = SetupDiGetClassDevs(ref GUID_DEVCLASS_NET, null, IntPtr.Zero, DIGCF_PRESENT);
            if (devs == INVALID_HANDLE_VALUE)
            {
                LogOut.Error("SetupDiGetClassDevs failure... : {0}", Marshal.GetLastWin32Error());
                devs = IntPtr.Zero;
                LogOut.Leave();
                return false;
            }

            // The list order sets priority: every present device is checked against the first
            // entry before the second is tried, so with entries A and B both present, A is chosen.
            foreach (WirelessInfoService.WLAN_REG_DEV_INFO entry in list)
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                // SetupDiEnumDeviceInfo returns false once i passes the last device, which ends
                // the scan for this entry.
                for (uint i = 0; SetupDiEnumDeviceInfo(devs, i, ref data); i++)
                {
                    foreach (string hwid in GetHardwareIds(ref data))
                    {
                        if (string.Compare(hwid, entry.devid, true) == 0)
                        {
                            LogOut.Info("Device hit : {0}", hwid);
                            // The set in devs is left open on a hit, because devInfo can only be
                            // used together with it.
                            devInfo = data;
                            // The method returns whatever Config.WlanSetDevType returns, so a
                            // matched device can still yield false.
                            bool ret = Config.WlanSetDevType(entry);
                            LogOut.Leave();
                            return ret;
                        }
                    }
                }
            }

            LogOut.Warning("Wlan Device No hit.");
            // Nothing matched, which includes an empty list: the set is released, devs goes back
            // to IntPtr.Zero, and the other methods report failure.
            DeviceInfoDelete();
            LogOut.Leave();
            return false;
        }
        #endregion

        #region private static string[] GetHardwareIds(ref SP_DEVINFO_DATA data)
        /*!
        @brief  Get the hardware IDs of one device
        @param  [in]	data	Device
        @retval	Hardware IDs, none when they cannot be read
        */
        private static string[] GetHardwareIds(ref SP_DEVINFO_DATA data)
        {
            uint type;
            uint size;
            // This first call passes no buffer and only asks for the required byte count in size;
            // its false return is expected and ignored.
            SetupDiGetDeviceRegistryProperty(devs, ref data, SPDRP_HARDWAREID, out type, null, 0, out size);
            byte[] buffer = new byte[size];
            // A size of 0 means the property could not be read at all. The second call fills the
            // buffer and rewrites size with the number of bytes actually written.
            if (size == 0 || !SetupDiGetDeviceRegistryProperty(devs, ref data, SPDRP_HARDWAREID, out type, buffer, size, out size))
            {
                return new string[0];
            }

            // REG_MULTI_SZ, in the character set the Auto import was bound to
            Encoding encoding = Marshal.SystemDefaultCharSize == 2 ? Encoding.Unicode : Encoding.UTF8;
            // The multi-string is NUL-separated and ends in an extra NUL; splitting with
            // RemoveEmptyEntries turns A\0B\0\0 into the two IDs A and B.
            return encoding.GetString(buffer, 0, (int)size).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
        #endregion

        #region public static int DeviceGetStatus()
        /*!
        @brief  Get the state of the kept device
        @param  なし
        @retval	1: enabled  0: disabled  -1: unknown
        */
        public static int DeviceGetStatus()
        {
            LogOut.Enter();

            int ret = -1;
            uint status;
            uint problem;
            // The node status is only asked for while a set is held; a failing call leaves ret at
            // -1.
            if (devs != IntPtr.Zero && CM_Get_DevNode_Status(out status, out problem, devInfo.DevInst, 0) == CR_SUCCESS)
            {
                // This is checked before DN_STARTED, so a device disabled with CM_PROB_DISABLED
                // reads 0. A device with any other problem that is not started stays -1.
                if ((status & DN_HAS_PROBLEM) != 0 && problem == CM_PROB_DISABLED)
                {
                    ret = 0;
                }
                else if ((status & DN_STARTED) != 0)
                {
                    ret = 1;
                }
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region public static bool DeviceSetOnOff(int onoff)
        /*!
        @brief  Enable or disable the kept device
        @param  [in]	onoff	1: enable  0: disable
        @retval	true   success
        @retval	false  failure
        */
        public static bool DeviceSetOnOff(int onoff)
        {
            LogOut.Enter();

            SP_PROPCHANGE_PARAMS param = new SP_PROPCHANGE_PARAMS();
            // This is the size of the class-install header only (cbSize plus InstallFunction), not
            // of the whole struct, which goes in as the last argument below.
            param.cbSize = 8;
            param.InstallFunction = DIF_PROPERTYCHANGE;
            // Any value other than 1 disables, so 0 and 2 both switch the device off.
            param.StateChange = (onoff == 1) ? DICS_ENABLE : DICS_DISABLE;
            param.Scope = DICS_FLAG_GLOBAL;
            param.HwProfile = 0;

            // The && chain stops at the first failure, so the class installer runs only after the
            // parameters are attached to devInfo. GetLastWin32Error below then reports the call
            // that failed, or no call at all when devs was zero.
            bool ret = devs != IntPtr.Zero
                       && SetupDiSetClassInstallParams(devs, ref devInfo, ref param, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS)))
                       && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, devs, ref devInfo);
            if (!ret)
            {
                LogOut.Warning("DeviceSetOnOff [{0}] failure... : {1}", onoff, Marshal.GetLastWin32Error());
            }

            LogOut.Leave();
            return ret;
        }
        #endregion

        #region public static void DeviceInfoDelete()
        /*!
        @brief  Release the device information set
        @param  なし
        @retval	なし
        */
        public static void DeviceInfoDelete()
        {
            LogOut.Enter();

            // A second call is harmless: it sees IntPtr.Zero and does nothing.
            if (devs != IntPtr.Zero)
            {
                SetupDiDestroyDeviceInfoList(devs);
                devs = IntPtr.Zero;
            }

            LogOut.Leave();
        }
        #endregion
    }
}
