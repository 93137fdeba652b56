/*
 * Publishes an RpcServerObject over a .NET Remoting IPC channel so other processes can call it,
 * and withdraws it again. Start tries to take the shared IPC mutex, creates the object, registers
 * a server channel on ipcPortName limited to the Administrators group, narrows the socket file's
 * mode on Unix, and marshals the object. Any failure runs Stop and rethrows. Stop disconnects the
 * object, unregisters the channel and closes the mutex, each independently.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;  // Interface:IServerChannelSink, etc
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Wireless_Settings.WSET_Info;

namespace Wireless_Settings.WSET_Info {
    public class IpcServer : IpcBase{
        /// <summary>
        /// Callback type the constructor invokes with the server object so the caller can attach
        /// its own handlers; its return value is discarded.
        /// </summary>
        public delegate bool EventHandlerRegistHandler(RpcServerObject obj);

        /// <summary>
        /// Both stay null until their registration step succeeds, and Stop checks them to decide
        /// what to undo.
        /// </summary>
        private  IpcServerChannel srvChannel = null;
        private ObjRef  srvObjRef = null;
        /// <summary>
        /// Replaced by a fresh instance on every Start.
        /// </summary>
        protected RpcServerObject serverObject;

        /// <summary>
        /// Subscribes handler and fires it at once with whatever serverObject holds after the base
        /// constructor returns; the handler is the only subscriber, so it receives the object
        /// exactly once here.
        /// </summary>
        public IpcServer(EventHandlerRegistHandler handler):base(typeof(RpcServerObject)) {
            LogOut.Enter();
            LogOut.Info("RegistEvent");
            registEvent += handler;
            registEvent(serverObject);
            LogOut.Leave();
        }

        private event EventHandlerRegistHandler registEvent;

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        protected override void Start() {
            try {
                LogOut.Enter();
                // Stays false if the mutex can't be created or every attempt fails; setup then
                // continues anyway, with nothing to release.
                bool bMutexOwn = false;
                if (CreateIpcMutex()) {
                    // Up to three attempts with a 500 ms sleep after each miss, including the
                    // last, so a fully contended start sleeps 1.5 s in total.
                    for (int i=0; i<3; i++) {
                        try {
                            bMutexOwn = GetIpcMutex(100);
                        } catch (System.Exception e) {
                            LogOut.Warning("GetIpcMutex Failure... : {0}",e);
                            bMutexOwn = false;
                        }
                        if (bMutexOwn == true) {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                }

                try {
                    //-----------------------------------------
                    // IPC rpc一時インスタンス生成
                    //-----------------------------------------
                    LogOut.Info("Create IPC Object");
                    serverObject = new RpcServerObject();

                    //-----------------------------------------
                    // IPC rpc channel 生成
                    //-----------------------------------------
                    IDictionary ipc_prop = new Hashtable();
                    ipc_prop["name"] = null;
                    ipc_prop["portName"] = ipcPortName;
                    // False does not ask for exclusive ownership of the port name.
                    ipc_prop["exclusiveAddressUse"] = false;

                    // IPC Channel Access: administrators only
                    SecurityIdentifier ownerSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,
                                                                         null);
                    DiscretionaryAcl dacl= new DiscretionaryAcl(false,false,1);
                    dacl.AddAccess(AccessControlType.Allow,ownerSid,-1,
                                   InheritanceFlags.None,PropagationFlags.None);

                    CommonSecurityDescriptor commonSD = new CommonSecurityDescriptor(false,false,
                                                                                     ControlFlags.OwnerDefaulted |
                                                                                         ControlFlags.GroupDefaulted |
                                                                                         ControlFlags.DiscretionaryAclPresent,
                                                                                     null,
                                                                                     null,
                                                                                     null,
                                                                                     dacl);

                    LogOut.Info("Registor IPC Channel Object");
                    try {
                        // Resolves the Administrators group to its local account name; if this or
                        // registration throws, the error is logged and passed to the outer
                        // handler, which calls Stop.
                        ipc_prop["authorizedGroup"] = ownerSid.Translate(typeof(NTAccount)).Value;
                        srvChannel = new IpcServerChannel(ipc_prop,
                                                    null);

                        // Registered with ensureSecurity false, so access is limited only through
                        // authorizedGroup and, on Unix, the file mode.
                        ChannelServices.RegisterChannel(srvChannel,false);
                        // Mono ignores authorizedGroup and opens its socket to every user: keep it
                        // to the service's own account and root (mode 0600)
                        if (Environment.OSVersion.Platform == PlatformID.Unix &&
                            chmod(Path.Combine(Path.GetTempPath(), ipcPortName), 0x180) != 0) {
                            throw new RemotingException("chmod failure... : " + Marshal.GetLastWin32Error());
                        }
                    } catch (System.Exception e) {
                        LogOut.Error("{0}",e);
                        throw e;
                    }
                    LogOut.Info("Registored IPC Channel Object {0}",ipcGroupName);

                    // Publishes serverObject under the type's simple name on this port; a non-null
                    // srvObjRef tells Stop there is something to disconnect.
                    srvObjRef = RemotingServices.Marshal(
                                            serverObject,
                                            ipcReferenceType.UnderlyingSystemType.Name,
                                            ipcReferenceType);

                    LogOut.Info("Registored IPC Object({0})",ipcReferenceType.UnderlyingSystemType.Name);
                } finally {
                    // Runs whether or not registration succeeded, and only when this instance took
                    // the mutex.
                    if (bMutexOwn == true) {
                        ReleaseIpcMutex();
                    }
                }
            } catch (System.Exception e) {
                // Undoes whatever was registered before the failure; Stop skips null fields, so it
                // works on a partial setup.
                Stop();
                LogOut.Error("Exception : {0}",e.Message);
                throw e;
            } finally {
                LogOut.Leave();
            }
        }

        /// <summary>
        /// Each step has its own try so a failed disconnect never leaves the channel registered or
        /// the mutex open; exceptions are logged and never propagate.
        /// </summary>
        protected override void Stop() {
            try {
                LogOut.Enter();

                try {
                    if (srvObjRef != null) {
                        LogOut.Info("Disconnect Server Object");
                        // Disconnects by the object itself; srvObjRef only records that
                        // marshalling happened.
                        RemotingServices.Disconnect(serverObject);
                        srvObjRef = null;
                    }
                } catch (System.Exception e) {
                    LogOut.Warning("Unmarshal failure... : {0}",e);
                }

                try {
                    if (srvChannel != null) {
                        LogOut.Info("Unregist Server Channel");
                        ChannelServices.UnregisterChannel(srvChannel);
                        srvChannel = null;
                    }
                } catch (System.Exception) {
                    LogOut.Warning("UnregisterChannel failure...");
                }

                CloseIpcMutex();
            } catch (System.Exception e) {
                LogOut.Warning("Exception : {0}", e.Message);
            } finally {
                LogOut.Leave();
            }
        }
    }
}
