using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Microsoft.Win32;
using Xunit;

namespace Wireless_Settings.WSET_Info.Tests
{
    /// <summary>
    /// The machine the tests run on: Mono's registry, the event log and the SCM stand-in's folder
    /// all lie in a folder of the tests' own, removed at the end, and the setupapi stand-in lists
    /// one adapter of each vendor. The service runs in this process, started and stopped as
    /// mono-service does, and is called through an IPC client channel.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public const string IntelId = @"PCI\VEN_8086&DEV_4232";
        public const string BroadcomId = @"PCI\VEN_14E4&DEV_4353";
        public const string AtherosId = @"PCI\VEN_168C&DEV_002B";
        public const string NotPresentId = @"PCI\VEN_10EC&DEV_8176";
        public const string WsetPath = @"SOFTWARE\CALTETIX\NECWSET";
        public const string ClassPath = Config.WLANCLS_REG_PATH;

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "WSET_Info.Tests." + Process.GetCurrentProcess().Id);
        private readonly StringWriter trace = new StringWriter();

        public Machine()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "eventlog"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", Path.Combine(Folder, "scm"));
            Environment.SetEnvironmentVariable("SETUPAPI_STANDIN_DEVICES", string.Join(";", IntelId, BroadcomId, AtherosId));
            Trace.Listeners.Add(new TextWriterTraceListener(TextWriter.Synchronized(trace)));
            Trace.AutoFlush = true;
            ChannelServices.RegisterChannel(new IpcClientChannel(new Hashtable { { "name", "tests" } }, null), false);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>Removes what the installer and the driver wrote.</summary>
        public void Clear()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX", false);
            Registry.LocalMachine.DeleteSubKeyTree(ClassPath, false);
        }

        /// <summary>
        /// Lists one adapter under WlanDevInfo and gives it a subkey of the network class key with
        /// its ComponentId, whose path is returned for the driver's entries.
        /// </summary>
        public string AddAdapter(string vendor, string hwid, object freqBandType)
        {
            string driver;
            using (RegistryKey list = Registry.LocalMachine.CreateSubKey(WsetPath + @"\WlanDevInfo"))
            using (RegistryKey dev = list.CreateSubKey(list.SubKeyCount.ToString()))
            using (RegistryKey cls = Registry.LocalMachine.CreateSubKey(ClassPath))
            {
                dev.SetValue("HWID", hwid);
                dev.SetValue("FreqBandType", freqBandType);
                dev.SetValue("VenderName", vendor);
                driver = ClassPath + @"\" + cls.SubKeyCount.ToString("0000");
            }
            Write(driver, "ComponentId", hwid.ToLower());
            return driver;
        }

        // Each access opens the key anew: under Mono, closing one handle of a key empties the others.
        public static object Value(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>Sets a value, or deletes it when value is null.</summary>
        public static void Write(string path, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                if (value == null)
                {
                    key.DeleteValue(name);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        public static int Events(LOGID id)
        {
            if (!EventLog.Exists("Application"))
            {
                return 0;
            }
            using (EventLog log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Count(e => e.Source == WirelessServiceUtil.SOURCE_NAME && e.InstanceId == (long)id);
            }
        }

        /// <summary>How often the service's trace has shown this text so far.</summary>
        public int Traced(string text)
        {
            string all = trace.ToString();
            int count = 0;
            for (int i = all.IndexOf(text); i >= 0; i = all.IndexOf(text, i + 1))
            {
                count++;
            }
            return count;
        }

        /// <summary>Runs the service from OnStart to OnStop, as mono-service does, around a client.</summary>
        public void WithService(Action<RpcServerObject> client)
        {
            WirelessInfoService service = new WirelessInfoService();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                client((RpcServerObject)Activator.GetObject(typeof(RpcServerObject), "ipc://" + IpcBase.IPC_PORT_NAME + "/RpcServerObject"));
            }
            finally
            {
                Call(service, "OnStop", new object[0]);
            }
        }

        private static void Call(WirelessInfoService service, string name, object[] args)
        {
            typeof(WirelessInfoService).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        /// <summary>Runs the built service executable, as a user does for /install and /uninstall.</summary>
        public static void RunExe(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(WirelessInfoService).Assembly.Location + "\" " + arguments);
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    [CollectionDefinition("Machine")]
    public class MachineCollection : ICollectionFixture<Machine>
    {
    }
}
