/*
 * Tests the vendor classes directly, without the service running: each test seeds a driver entry
 * through Machine, sets the static WirelessInfoService.WirelessDevID so the vendor finds that
 * adapter, and calls WlanGetInfo and WlanSetInfo on a new vendor object. Every band table is
 * checked in both directions against the raw driver entries. OnOs switches the static OS version
 * for one block and resets it even when an assertion fails, so later tests see the unknown OS
 * again.
 */
using System.Collections.Generic;
using Xunit;

namespace Wireless_Settings.WSET_Info.Tests
{
    /// <summary>
    /// Each vendor's band table both ways, the adapter and entry matching, and the reading of
    /// WlanDevInfo.
    /// </summary>
    [Collection("Machine")]
    public class VendorRuleTests
    {
        private readonly Machine machine;

        public VendorRuleTests(Machine machine)
        {
            this.machine = machine;
            machine.Clear();
        }

        /// <summary>
        /// Asserts the read succeeded and returns only the band, so each table row can be checked
        /// in one line.
        /// </summary>
        private static RET_DEV_FREQ_TYPE Get(IWlanConfig vendor)
        {
            WlanInfoItem info = new WlanInfoItem();
            Assert.True(vendor.WlanGetInfo(ref info));
            return info.Band;
        }

        /// <summary>
        /// Returns the result instead of asserting it, since refused sets are tested as well.
        /// </summary>
        private static bool Set(IWlanConfig vendor, RET_DEV_FREQ_TYPE band)
        {
            WlanInfoItem info = new WlanInfoItem { Band = band };
            return vendor.WlanSetInfo(ref info);
        }

        private static void OnOs(WirelessServiceUtil.OS_VERSION os, System.Action test)
        {
            WirelessInfoService.Info_OS_Version = os;
            try
            {
                test();
            }
            finally
            {
                // Resets to unknown rather than to the previous value, so OnOs blocks cannot be
                // nested.
                WirelessInfoService.Info_OS_Version = WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_UNKNOWN;
            }
        }

        [Fact]
        public void IntelTables()
        {
            string driver = machine.AddAdapter("Intel", Machine.IntelId, 3);
            // On the unknown OS only Wirelessmode is asserted; ModulationType and BandType are the
            // entries the Vista table reads and writes.
            Machine.Write(driver, "Wirelessmode", "17");
            Machine.Write(driver, "ModulationType", "0");
            Machine.Write(driver, "BandType", 1);
            WirelessInfoService.WirelessDevID = Machine.IntelId;
            Vender_Intel intel = new Vender_Intel();

            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(intel));
            Assert.True(Set(intel, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN));
            Assert.Equal("32", Machine.Value(driver, "Wirelessmode"));
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(intel));
            Assert.True(Set(intel, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN));
            Assert.Equal("34", Machine.Value(driver, "Wirelessmode"));
            // A-only is not in this table, so the set is refused.
            Assert.False(Set(intel, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A));

            OnOs(WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_VISTA, () =>
            {
                // ModulationType 0 with BandType 1 gives no band on the Vista table, so the read
                // yields UNKNOWN until a set writes both entries.
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN, Get(intel));
                Assert.True(Set(intel, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN));
                Assert.Equal("2", Machine.Value(driver, "ModulationType"));
                // BandType reads back as an int and ModulationType as a string, matching the types
                // the test first wrote them with.
                Assert.Equal(2, Machine.Value(driver, "BandType"));
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(intel));
                Assert.True(Set(intel, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN));
                Assert.Equal(0, Machine.Value(driver, "BandType"));
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(intel));

                // Removing BandType makes the read fail and trace the missing entry's name once.
                Machine.Write(driver, "BandType", null);
                int missing = machine.Traced("Noting Entry : BandType");
                WlanInfoItem info = new WlanInfoItem();
                Assert.False(intel.WlanGetInfo(ref info));
                Assert.Equal(missing + 1, machine.Traced("Noting Entry : BandType"));
            });
        }

        [Fact]
        public void BroadcomTable()
        {
            string driver = machine.AddAdapter("Broadcom", Machine.BroadcomId, 3);
            // band 1 reads as BGN, but setting BGN writes 0, which also reads as BGN, so the table
            // maps two values to one band.
            Machine.Write(driver, "band", "1");
            WirelessInfoService.WirelessDevID = Machine.BroadcomId;
            Vender_Broadcom broadcom = new Vender_Broadcom();

            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(broadcom));
            Assert.True(Set(broadcom, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A));
            Assert.Equal("2", Machine.Value(driver, "band"));
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A, Get(broadcom));
            Assert.True(Set(broadcom, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN));
            Assert.Equal("0", Machine.Value(driver, "band"));
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(broadcom));
            // band 3 is outside the table; the read still succeeds but yields UNKNOWN.
            Machine.Write(driver, "band", "3");
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN, Get(broadcom));
        }

        [Fact]
        public void AtherosTables()
        {
            string driver = machine.AddAdapter("Atheros", Machine.AtherosId, 3);
            WirelessInfoService.WirelessDevID = Machine.AtherosId;
            Vender_Atheros atheros = new Vender_Atheros();

            // No entry yet: dual band, from the running OS's table
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(atheros));
            Assert.True(Set(atheros, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN));
            Assert.Equal(((int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211BG).ToString(), Machine.Value(driver, "wModeSelect"));
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(atheros));
            Assert.True(Set(atheros, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN));
            Assert.Equal(((int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211ABG).ToString(), Machine.Value(driver, "wModeSelect"));
            // The AG mode value also reads as dual band, so two mode values map to ABGN.
            Machine.Write(driver, "wModeSelect", ((int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211AG).ToString());
            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(atheros));
            // UNKNOWN has no mode value and the set is refused.
            Assert.False(Set(atheros, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN));

            OnOs(WirelessServiceUtil.OS_VERSION.SERVICE_OS_VERSION_XP, () =>
            {
                // The XP table has no band for the AG value written from the default table, so the
                // read yields UNKNOWN.
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_UNKNOWN, Get(atheros));
                Assert.True(Set(atheros, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN));
                Assert.Equal(((int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211BG).ToString(), Machine.Value(driver, "wModeSelect"));
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN, Get(atheros));
                Assert.True(Set(atheros, RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN));
                Assert.Equal(((int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211ABG).ToString(), Machine.Value(driver, "wModeSelect"));
                Machine.Write(driver, "wModeSelect", ((int)Vender_Atheros.Freq_XP.WLANMODE_ATHEROS_XP_80211AG).ToString());
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(atheros));
                // On XP a missing wModeSelect also reads as dual band, as on the default OS.
                Machine.Write(driver, "wModeSelect", null);
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, Get(atheros));
            });
        }

        [Fact]
        public void AdapterAndEntryMatchingIgnoreCase()
        {
            // A class subkey with no ComponentId comes before the adapter, so the lookup must pass
            // over it without failing.
            Machine.Write(Machine.ClassPath + @"\0000", "DriverDesc", "wired, no ComponentId");
            string driver = machine.AddAdapter("Broadcom", Machine.BroadcomId, 3);
            // A lower-case ComponentId with extra text after the device id still matches, so
            // adapter matching ignores case.
            Machine.Write(driver, "ComponentId", Machine.BroadcomId.ToLower() + "&subsys_000e14e4");
            Machine.Write(driver, "band", "2");
            WirelessInfoService.WirelessDevID = Machine.BroadcomId;
            Vender_Broadcom broadcom = new Vender_Broadcom();

            Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A, Get(broadcom));
            // A different id no longer matches any adapter, so the read fails.
            Machine.Write(driver, "ComponentId", @"pci\ven_14e4&dev_4329");
            WlanInfoItem info = new WlanInfoItem();
            Assert.False(broadcom.WlanGetInfo(ref info));

            // Entry names are compared ignoring case but as whole names: a longer name that
            // contains the key is no match.
            Assert.True(Config.RegEntryCheck(new string[] { "ComponentId", "WModeSelect" }, "wmodeselect"));
            Assert.False(Config.RegEntryCheck(new string[] { "wModeSelect2" }, "wModeSelect"));
        }

        [Fact]
        public void WlanGetDevIdSkipsASubkeyWhoseFreqBandTypeIsNoDword()
        {
            // The first subkey stores FreqBandType as the string "3", not a DWORD, so WlanGetDevID
            // skips it yet still returns true, listing only the second adapter with its vendor
            // name and type.
            machine.AddAdapter("Intel", Machine.IntelId, "3");
            machine.AddAdapter("Atheros", Machine.AtherosId, 1);
            List<WirelessInfoService.WLAN_REG_DEV_INFO> list = new List<WirelessInfoService.WLAN_REG_DEV_INFO>();

            Assert.True(Config.WlanGetDevID(list));
            WirelessInfoService.WLAN_REG_DEV_INFO only = Assert.Single(list);
            Assert.Equal(Machine.AtherosId, only.devid);
            Assert.Equal("Atheros", only.vendername);
            Assert.Equal(1, only.FreqBandType);
        }
    }
}
