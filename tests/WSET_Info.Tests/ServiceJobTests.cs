/*
 * Drives the service end to end: each test seeds adapters and registry values through the shared
 * Machine fixture, then runs its body inside machine.WithService, which hands over a connected
 * RpcServerObject client while the service runs and stops the service once the body returns.
 * Assertions cover both the RPC answers and what the service leaves behind: registry values under
 * WsetPath, event counts per LOGID, trace line counts and the static device handle in
 * DevAccessUtil. Counters are read before the action and compared as before plus one, so events or
 * traces left by earlier tests never disturb the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Wireless_Settings.WSET_Info.Tests
{
    /// <summary>
    /// The running service: started as mono-service starts it, with the stand-ins and a seeded
    /// registry, and called through an IPC client channel.
    /// </summary>
    [Collection("Machine")]
    public class ServiceJobTests
    {
        private readonly Machine machine;

        public ServiceJobTests(Machine machine)
        {
            this.machine = machine;
            // Clearing in the constructor gives every test an empty machine, since xUnit builds a
            // new class instance per test but passes it the same collection fixture.
            machine.Clear();
        }

        /// <summary>
        /// Calls WlanGetInfo by ref and asserts its bool return before handing back the filled
        /// item, so a caller expecting failure needs no second check.
        /// </summary>
        private static WlanInfoItem Get(RpcServerObject client, bool expected)
        {
            WlanInfoItem info = new WlanInfoItem();
            Assert.Equal(expected, client.WlanGetInfo(ref info));
            return info;
        }

        [Fact]
        public void StartPicksTheListedAdapterThatIsPresent()
        {
            // The first adapter listed is not present and the second is, so start must pass over
            // the absent one; WirelessDevType then records the second one's FreqBandType of 2, not
            // the 3 of the skipped adapter.
            machine.AddAdapter("Intel", Machine.NotPresentId, 3);
            machine.AddAdapter("Broadcom", Machine.BroadcomId, 2);
            // Read before start so the later assertion counts only the event from this start.
            int started = Machine.Events(LOGID.SERVICE_START_SUCCESS);

            machine.WithService(client =>
            {
                Assert.Equal(1, client.WlanGetDeviceState());
                // The chosen vendor object, the device id and the OS version are checked through
                // the static fields and registry values that start fills in.
                Assert.IsType<Vender_Broadcom>(WirelessInfoService.IWlan);
                Assert.Equal(Machine.BroadcomId, WirelessInfoService.WirelessDevID);
                Assert.Equal(2, Machine.Value(Machine.WsetPath, "WirelessDevType"));
                Assert.Equal((int)WirelessServiceUtil.GetOSVersion(), Machine.Value(Machine.WsetPath, "OSVersion"));
                Assert.Equal(started + 1, Machine.Events(LOGID.SERVICE_START_SUCCESS));

                // Only the service's own account and root may connect to the endpoint
                ProcessStartInfo stat = new ProcessStartInfo("stat", "-c %a " + Path.Combine(Path.GetTempPath(), IpcBase.IPC_PORT_NAME));
                // Redirecting standard output requires UseShellExecute to be false; stat then
                // prints only the octal permission mode of the endpoint file.
                stat.UseShellExecute = false;
                stat.RedirectStandardOutput = true;
                using (Process process = Process.Start(stat))
                {
                    // Mode 600 is read and write for the owning account alone; root is not limited
                    // by file modes, which is why it can still connect.
                    Assert.Equal("600", process.StandardOutput.ReadToEnd().Trim());
                }
            });
        }

        [Fact]
        public void StartWithNoPresentAdapterStillAnswers()
        {
            // Nothing listed under WlanDevInfo, then only an adapter that is not present
            machine.WithService(client =>
            {
                // With nothing under WlanDevInfo the service still starts and answers, reporting
                // -1 both in the registry and from WlanGetDeviceState.
                Assert.Equal(-1, Machine.Value(Machine.WsetPath, "WirelessDevType"));
                Assert.Equal(-1, client.WlanGetDeviceState());
            });
            // An adapter that is listed but not present must give the same -1 results, and no
            // device handle may be opened, so DevAccessUtil.devs stays IntPtr.Zero.
            machine.AddAdapter("Intel", Machine.NotPresentId, 3);
            machine.WithService(client =>
            {
                Assert.Equal(-1, Machine.Value(Machine.WsetPath, "WirelessDevType"));
                Assert.Equal(-1, client.WlanGetDeviceState());
                Assert.Equal(IntPtr.Zero, DevAccessUtil.devs);
            });
        }

        [Fact]
        public void StopClosesTheEndpointAndReleasesTheDevices()
        {
            machine.AddAdapter("Intel", Machine.IntelId, 3);
            int stopped = Machine.Events(LOGID.SERVICE_STOP);
            // Captured out of the lambda so the same client can be called again after WithService
            // has stopped the service.
            RpcServerObject kept = null;

            machine.WithService(client =>
            {
                Assert.NotEqual(IntPtr.Zero, DevAccessUtil.devs);
                Assert.Equal(1, client.WlanGetDeviceState());
                kept = client;
            });

            // Once WithService returns, the device handle must be released and exactly one stop
            // event logged.
            Assert.Equal(IntPtr.Zero, DevAccessUtil.devs);
            Assert.Equal(stopped + 1, Machine.Events(LOGID.SERVICE_STOP));
            // The endpoint is closed, so the old client's call must throw; ThrowsAny accepts any
            // exception type because the channel's exact error is not pinned down.
            Assert.ThrowsAny<Exception>(() => kept.WlanGetDeviceState());
        }

        [Fact]
        public void InstallRegistersOnceAndUninstallRemovesIt()
        {
            // The registration is checked as a text file in the machine's scm folder, named after
            // the service.
            string entry = Path.Combine(Machine.Folder, "scm", "WSET_Info_Service");
            // Removing a leftover source first means the SourceExists check after install can only
            // pass if this install created it.
            if (EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME))
            {
                EventLog.DeleteEventSource(WirelessServiceUtil.SOURCE_NAME);
            }

            Machine.RunExe("/install");
            Assert.True(EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME));
            string registered = File.ReadAllText(entry);
            // Install must record the service assembly's own path in quotes, together with Start=2
            // and State=4.
            Assert.Contains("ImagePath=\"" + typeof(WirelessInfoService).Assembly.Location + "\"", registered);
            Assert.Contains("Start=2", registered);
            Assert.Contains("State=4", registered);

            // A second install must leave the entry's text unchanged rather than add to it.
            Machine.RunExe("/install");
            Assert.Equal(registered, File.ReadAllText(entry));

            Machine.RunExe("/uninstall");
            Assert.False(File.Exists(entry));
            Assert.False(EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME));
        }

        [Fact]
        public void OtherArgumentsDoNothing()
        {
            if (EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME))
            {
                EventLog.DeleteEventSource(WirelessServiceUtil.SOURCE_NAME);
            }

            // Switch matching is case sensitive, and two switches in one argument are taken as
            // neither, so both runs must leave no entry and no source behind.
            Machine.RunExe("/INSTALL");
            Machine.RunExe("/install /uninstall");

            Assert.False(File.Exists(Path.Combine(Machine.Folder, "scm", "WSET_Info_Service")));
            Assert.False(EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME));
        }

        [Fact]
        public void GetInfoReadsTheDriverEntryAndTheIcon()
        {
            // AddAdapter returns the adapter's driver registry path, under which the test then
            // writes the vendor entries.
            string driver = machine.AddAdapter("Intel", Machine.IntelId, 3);
            // Wirelessmode 34 with TaskIcon 0 must read back as ABGN with the icon hidden, and the
            // read stores 3 in bandinfo for that band.
            Machine.Write(driver, "Wirelessmode", "34");
            Machine.Write(Machine.WsetPath, "TaskIcon", 0);
            int succeeded = Machine.Events(LOGID.WSET_GET_INFO_SUCCESS);
            int failed = Machine.Events(LOGID.WSET_GET_INFO_FAILURE);

            machine.WithService(client =>
            {
                WlanInfoItem info = Get(client, true);
                Assert.Equal(RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN, info.Band);
                Assert.False(info.IconView);
                Assert.Equal(3, Machine.Value(Machine.WsetPath, "bandinfo"));
                Assert.Equal(succeeded + 1, Machine.Events(LOGID.WSET_GET_INFO_SUCCESS));

                // Writing null deletes the entry, so the next get fails and logs exactly one
                // failure event.
                Machine.Write(driver, "Wirelessmode", null);
                Get(client, false);
                Assert.Equal(failed + 1, Machine.Events(LOGID.WSET_GET_INFO_FAILURE));
            });
        }

        [Fact]
        public void SetInfoWritesTheBandAndRestartsTheAdapter()
        {
            string driver = machine.AddAdapter("Atheros", Machine.AtherosId, 3);
            // The adapter starts in the ABG mode, so a BGN request must rewrite wModeSelect to the
            // BG value and store 1 in bandinfo.
            Machine.Write(driver, "wModeSelect", ((int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211ABG).ToString());
            int succeeded = Machine.Events(LOGID.WSET_SET_INFO_SUCCESS);

            machine.WithService(client =>
            {
                // Counting the trace line before the set shows DeviceSetOnOff is entered exactly
                // twice by one set, and the state of 1 afterwards shows the adapter ends up on.
                int switched = machine.Traced("[Enter] DeviceSetOnOff");
                Assert.True(client.WlanSetInfo(new WlanInfoItem { Band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN }));
                Assert.Equal(((int)Vender_Atheros.Freq.WLANMODE_ATHEROS_80211BG).ToString(), Machine.Value(driver, "wModeSelect"));
                Assert.Equal(1, Machine.Value(Machine.WsetPath, "bandinfo"));
                Assert.Equal(succeeded + 1, Machine.Events(LOGID.WSET_SET_INFO_SUCCESS));
                Assert.Equal(switched + 2, machine.Traced("[Enter] DeviceSetOnOff"));
                Assert.Equal(1, client.WlanGetDeviceState());
            });
        }

        [Fact]
        public void SetInfoRefusesABandTheVendorDoesNotTake()
        {
            string driver = machine.AddAdapter("Broadcom", Machine.BroadcomId, 3);
            // band 0 is the driver's current value; an ABGN request is refused and nothing is
            // written, so band stays 0 and bandinfo is never created.
            Machine.Write(driver, "band", "0");
            int failed = Machine.Events(LOGID.WSET_SET_INFO_FAILURE);

            machine.WithService(client =>
            {
                int left = machine.Traced("[Leave] WlanSetBand");
                Assert.False(client.WlanSetInfo(new WlanInfoItem { Band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_ABGN }));
                Assert.Equal("0", Machine.Value(driver, "band"));
                Assert.Null(Machine.Value(Machine.WsetPath, "bandinfo"));
                Assert.Equal(failed + 1, Machine.Events(LOGID.WSET_SET_INFO_FAILURE));
                // The trace shows the refused request still goes through WlanSetBand and leaves it
                // once.
                Assert.Equal(left + 1, machine.Traced("[Leave] WlanSetBand"));
            });
        }

        [Fact]
        public void DeviceStateFollowsTheAdapterAndSetLeavesADisabledOneOff()
        {
            string driver = machine.AddAdapter("Intel", Machine.IntelId, 3);
            Machine.Write(driver, "Wirelessmode", "34");

            machine.WithService(client =>
            {
                Assert.Equal(1, client.WlanGetDeviceState());
                // Switching the adapter off directly, not over RPC, shows that WlanGetDeviceState
                // reads the live device state.
                Assert.True(DevAccessUtil.DeviceSetOnOff(0));
                try
                {
                    Assert.Equal(0, client.WlanGetDeviceState());
                    // A set on a disabled adapter still writes Wirelessmode 32 but must not switch
                    // it back on; the finally turns it on so later tests find it enabled.
                    Assert.True(client.WlanSetInfo(new WlanInfoItem { Band = RET_DEV_FREQ_TYPE.RET_DEV_FREQ_BGN }));
                    Assert.Equal("32", Machine.Value(driver, "Wirelessmode"));
                    Assert.Equal(0, client.WlanGetDeviceState());
                }
                finally
                {
                    DevAccessUtil.DeviceSetOnOff(1);
                }
            });
        }

        [Fact]
        public void UpdateFreqinfoStoresTheDriversBand()
        {
            string driver = machine.AddAdapter("Broadcom", Machine.BroadcomId, 3);
            // band 2 reads as RET_DEV_FREQ_A, and UpdateFreqinfo stores that enum's int value in
            // bandinfo.
            Machine.Write(driver, "band", "2");

            machine.WithService(client =>
            {
                Assert.True(client.WlanUpdateFreqinfo());
                Assert.Equal((int)RET_DEV_FREQ_TYPE.RET_DEV_FREQ_A, Machine.Value(Machine.WsetPath, "bandinfo"));
            });
        }

        [Fact]
        public void TaskTrayIconIsSeenByTheNextGetInfo()
        {
            // The icon flag is kept as TaskIcon in the registry and WlanGetInfo reads it back, so
            // each set shows in the very next get.
            Machine.Write(machine.AddAdapter("Intel", Machine.IntelId, 3), "Wirelessmode", "32");

            machine.WithService(client =>
            {
                Assert.True(client.WlanSetTaskTrayIcon(false));
                Assert.Equal(0, Machine.Value(Machine.WsetPath, "TaskIcon"));
                Assert.False(Get(client, true).IconView);
                Assert.True(client.WlanSetTaskTrayIcon(true));
                Assert.True(Get(client, true).IconView);
            });
        }

        [Fact]
        public void DebugRunReachesTheHandler()
        {
            machine.WithService(client =>
            {
                // DebugRun returns nothing, so the count of the handler's trace line is the only
                // sign the call got through.
                int handled = machine.Traced("[Enter] OnDebugRun");
                client.DebugRun();
                Assert.Equal(handled + 1, machine.Traced("[Enter] OnDebugRun"));
            });
        }
    }
}
