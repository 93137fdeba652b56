/*
 * Sends one command from the command line to the service's remoted RpcServerObject over IPC and
 * prints what comes back; the exit code is 0 after a known command and 2 after an unknown or
 * missing one.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Wireless_Settings.WSET_Info
{
    /// <summary>
    /// Example client: makes one call to the running service per command line.
    /// Usage: WlanClient.exe get | set N | state | update | icon 1|0 | debug
    /// </summary>
    static class WlanClient
    {
        static int Main(string[] args)
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            // GetObject only builds a proxy for the URL the server publishes under
            // IpcBase.IPC_PORT_NAME, and nothing is contacted yet, so a service that is not
            // running shows up as an exception at the first method call below.
            RpcServerObject obj = (RpcServerObject)Activator.GetObject(typeof(RpcServerObject),
                                                                        "ipc://" + IpcBase.IPC_PORT_NAME + "/RpcServerObject");
            // With no argument the command is the empty string, which falls through to the usage
            // message.
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "get":
                    WlanInfoItem info = new WlanInfoItem();
                    bool ret = obj.WlanGetInfo(ref info);
                    Console.WriteLine("WlanGetInfo: {0} Band={1} IconView={2}", ret, (int)info.Band, info.IconView);
                    break;
                case "set":
                    WlanInfoItem item = new WlanInfoItem();
                    // A missing N throws on args[1] and a non-number throws in int.Parse; the
                    // number is cast to the band enum without a range check.
                    item.Band = (RET_DEV_FREQ_TYPE)int.Parse(args[1]);
                    Console.WriteLine("WlanSetInfo: {0}", obj.WlanSetInfo(item));
                    break;
                case "state":
                    Console.WriteLine("WlanGetDeviceState: {0}", obj.WlanGetDeviceState());
                    break;
                case "update":
                    Console.WriteLine("WlanUpdateFreqinfo: {0}", obj.WlanUpdateFreqinfo());
                    break;
                case "icon":
                    // Only the exact text 1 asks for the icon; any other argument hides it.
                    Console.WriteLine("WlanSetTaskTrayIcon: {0}", obj.WlanSetTaskTrayIcon(args[1] == "1"));
                    break;
                case "debug":
                    obj.DebugRun();
                    Console.WriteLine("DebugRun: done");
                    break;
                default:
                    Console.Error.WriteLine("usage: WlanClient.exe get | set N | state | update | icon 1|0 | debug");
                    return 2;
            }
            return 0;
        }
    }
}
