/*
 * Coordinates shared state for the other apps connected through the router: named project and DB
 * locks, the online login and proxy state, and the launching and closing of child apps. Lock
 * requests go into two maps keyed by lower-cased project name, and each lock broadcasts its holder
 * whenever it changes. Online requests run one at a time on the thread pool, guarded by
 * online_requesting, and each answer carries a fresh MsgOnline snapshot; OnlineStart wires the
 * events that rebroadcast that snapshot. A launch puts a per-launch counter in the BELDELIN_CLIENT
 * environment variable, then finishes when OnConnected reports that counter back or when the
 * process exits. AppShareMasterPeer feeds router messages addressed to it straight into the app.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using amazon.lib;
using ralveto;
using vim;
using Web = amazon.lib.Web;
using Utils = ralveto.Utils;
namespace DorviLin
{
    public class AppShareMasterServer : AppServer
    {
        public AppShareMasterServer(RouterServer.Peer peer) : base(peer, new AppConfig { type = AppType.Master, minor_version = 1 })
        {
        }
        /// <summary>
        /// Lock hosted for one (ID, project folder) pair; the head of the base class queue is the
        /// current holder, and the remaining entries wait their turn.
        /// </summary>
        class LockHostServer : RPC.LockHost
        {
            public string ID { get; private set; }
            public string ProjectFolder { get; private set; }
            /// <summary>
            /// Sends the holder's PeerID, or -1 when the lock is free, together with ID and
            /// ProjectFolder, to one app or to every app when to is null. With onlyActive, a free
            /// lock sends nothing. Example: a DB lock on folder "proj" held by peer 7 sends val 7
            /// and the list ["LockHostDB", "proj"].
            /// </summary>
            public void replicate(AppCommon to, bool onlyActive = false)
            {
                RPC.LockHost.Item item = null;
                // Reads the head under the same monitor that Holder uses, then sends outside the
                // lock so the RPC call does not run while it is held.
                lock (this)
                {
                    if (queue.Count > 0)
                        item = queue.First.Value;
                }

                int peerID = -1;
                if (item != null)
                {
                    peerID = item.app.PeerID;
                }
                else if (onlyActive)
                {
                    return;
                }

                byte[] data = new MsgArg
                {
                    asInt = new MsgArgInt { val = peerID },
                    asStrings = new MsgStrings { list = new List<string>() { ID, ProjectFolder } }
                }.SerializeToBytes();

                // Goes through the singleton's appShare RPC rather than an instance reference,
                // because this nested class holds no pointer to its owning server.
                if (to != null)
                    ServiceServer.Singleton.appShare.rpc.action("rpcActionLockHost", data, to, false);
                else
                    ServiceServer.Singleton.appShare.rpc.actionBroadcast("rpcActionLockHost", data);
            }
            /// <summary>
            /// Example: ID "LockHostProject" with folder "proj" gives "LockHostProject+proj".
            /// </summary>
            public override string id { get { return ID + "+" + ProjectFolder; } }
            /// <summary>
            /// Called on each grant; the broadcast lets every app learn the new holder before the
            /// log line is written.
            /// </summary>
            protected override void locked(AppCommon app)
            { replicate(null);
                SLog.Write("{0} locked by {1}:{2}", id, app.PeerID, app.config.type);
            }
            /// <summary>
            /// Release also rebroadcasts, so apps see either the next queued holder or -1 when the
            /// queue is empty.
            /// </summary>
            protected override void unlocked(AppCommon app)
            { replicate(null);
                SLog.Write("{0} unlocked by {1}:{2}", id, app.PeerID, app.config.type);
            }
            /// <summary>
            /// Null when nobody holds the lock; rpcRequestExportToIFC compares this against the
            /// requester to find that requester's DB lock.
            /// </summary>
            public AppCommon Holder { get { lock (this) { return queue.Count > 0 ? queue.First.Value.app : null; } } }
            public LockHostServer(string id, string projectFolder)
            {
                ID = id;
                ProjectFolder = projectFolder;
            }
        }
        /// <summary>
        /// Both maps are keyed by the lower-cased project name. Entries are created on first
        /// request, and nothing in this class removes them.
        /// </summary>
        Dictionary<string, LockHostServer> mapLockHostProject = new Dictionary<string, LockHostServer>();
        Dictionary<string, LockHostServer> mapLockHostDB = new Dictionary<string, LockHostServer>();

        /// <summary>
        /// Shared body of the two lock RPCs. The request payload is the project name. Lower-casing
        /// it makes "Proj" and "proj" share one lock. requestLock gets a callback that answers the
        /// caller with null data.
        /// </summary>
        private void lockHostServer(Dictionary<string, LockHostServer> mapLockHost, string id, AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            string projectName = MsgArg.Deserialize(data).asString.ToLowerInvariant();

            // Locking the map makes the lookup and the add atomic, so two simultaneous first
            // requests cannot create two locks for one project.
            lock (mapLockHost)
            {
                LockHostServer lockProject;
                mapLockHost.TryGetValue(projectName, out lockProject);
                if (lockProject == null)
                {
                    lockProject = new LockHostServer(id, projectName);
                    mapLockHost.Add(projectName, lockProject);
                }
                lockProject.requestLock(from, () => { answer(null); }, progress);
            }
        }
        public void rpcLockHostProject(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostServer(mapLockHostProject, "LockHostProject", from, data, answer, progress);
        }
        public void rpcLockHostDB(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostServer(mapLockHostDB, "LockHostDB", from, data, answer, progress);
        }
        /// <summary>
        /// Brings a newly replicated app up to date: only locks that currently have a holder are
        /// sent, because onlyActive is true.
        /// </summary>
        void lockHostOnReplicated(AppCommon app)
        {
            foreach (var v in mapLockHostProject)
                v.Value.replicate(app, true);

            foreach (var v in mapLockHostDB)
                v.Value.replicate(app, true);
        }

        /// <summary>
        /// Set only at the very end of OnlineStart; until then state requests are deferred and
        /// replicas get no online messages.
        /// </summary>
        bool online_started = false;
        /// <summary>
        /// Allows one online request at a time; each handler answers BUSY while it is set, and the
        /// worker clears it under the ServiceServer singleton's lock.
        /// </summary>
        bool online_requesting = false;
        readonly Usr online_usr = new Usr();

        /// <summary>
        /// Serializes the current shared online snapshot; doesErrorHappen is true only when called
        /// from the logout broadcast.
        /// </summary>
        byte[] onlineGetMsg(bool doesErrorHappen = false)
        {
            var msg = Web.ShareOnlineGetMsg(doesErrorHappen);

            return msg.SerializeToBytes();
        }

        /// <summary>
        /// Before OnlineStart has finished, or while a current user exists whose ticket has not yet
        /// been checked since startup, the answer is put on the main-thread queue with a 3 second
        /// delay, so the snapshot is taken later. Otherwise it answers at once.
        /// </summary>
        public void rpcRequestOnlineState(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!online_started || (UserInfo.CurrentUser != null && !RevisionControl.TicketCheckedAfterStartup))
            {
                MainThreadActions.Add(3, () =>
                {
                    answer(onlineGetMsg());
                });
            }
            else
                answer(onlineGetMsg());
        }
        public void rpcActionOnlineForceUpdate(AppCommon from, byte[] data)
        {
            Web.CheckConnectForceUpdate();
        }
        /// <summary>
        /// Applies proxy settings sent by an app and answers with a snapshot whose res holds the
        /// outcome: BUSY if another online request runs, PROXY_ERROR with the exception text on
        /// failure.
        /// </summary>
        public void rpcRequestOnlineProxy(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            // Periodic connection checks are stopped before the proxy settings are replaced.
            Web.CheckConnectUpdateStop();
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try
                {
                    var proxy = MsgOnline.Deserialize(data).proxy_setting;
                    // Copies the message fields into the settings type that Web.ProxySettings
                    // takes.
                    var ps = new ralveto.Utils.ProxySetting
                    {
                        IsOn = proxy.IsOn,
                        host = proxy.host,
                        port = proxy.port,
                        BypassOnLocal = proxy.BypassOnLocal,
                        Password = proxy.Password,
                        UserName = proxy.UserName
                    };
                    Web.ProxySettings = ps;
                    // IsOn decides whether to apply and test the proxy or to turn it off; both
                    // paths answer with the result from their callback.
                    if (ps.IsOn)
                    {
                        Web.ApplyChangesAndCheck((Result res) =>
                        {
                            MsgOnline msg = Web.ShareOnlineGetMsg(false);
                            msg.res = (int)res;
                            answer(msg.SerializeToBytes());
                        });
                    }
                    else
                    {
                        Web.TurnProxyOff((Result res) =>
                        {
                            MsgOnline msg = Web.ShareOnlineGetMsg(false);
                            msg.res = (int)res;
                            answer(msg.SerializeToBytes());
                        });
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    var msg = Web.ShareOnlineGetMsg(false);
                    msg.res = (int)Result.PROXY_ERROR;
                    msg.res_info = ex.ToString();
                    answer(msg.SerializeToBytes());
                }
                finally
                {
                    // The flag is cleared when the worker body returns, which can come before the
                    // asynchronous apply or turn-off callback has answered.
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                }
            });
        }

        /// <summary>
        /// First step of a two-factor login. The callback gets the region, key and method that the
        /// second step (rpcRequestOnline2fa) sends back. The answer is BUSY or NOT_CONNECTED
        /// without starting work.
        /// </summary>
        public void rpcRequestOnlineLogin2fa(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }
            // IsConnected is a nullable bool, so an unknown state (null) is refused the same as
            // false.
            if (Web.IsConnected != true)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.NOT_CONNECTED;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try
                {
                    var msgOnline = MsgOnline.Deserialize(data);
                    ServerNode region = null;
                    // region travels as JSON text; absent means no region is passed to the login
                    // call.
                    if (msgOnline.region != null)
                        region = LitJson.JsonMapper.ToObject<ServerNode>(msgOnline.region);

                    online_usr.RequestLogin2fa(msgOnline.email, msgOnline.pwd, region, msgOnline.remember_me, (_region, key, method, res) =>
                    {
                        MsgOnline msg = Web.ShareOnlineGetMsg(false);
                        lock (ServiceServer.Singleton)
                        {
                            online_requesting = false;
                        }

                        if (_region != null)
                            msg.region = LitJson.JsonMapper.ToJson(_region);
                        msg.res = (int)res.res;
                        msg.res_info = res.info;
                        msg.key = key;
                        msg.method = method;
                        answer(msg.SerializeToBytes());
                    });
                }
                catch (Exception ex)
                {
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                    SLog.Write(ex.ToString());
                    var msg = Web.ShareOnlineGetMsg(false);
                    msg.res = (int)Result.PROXY_ERROR;
                    msg.res_info = ex.ToString();
                    answer(msg.SerializeToBytes());
                }
            });
        }
        /// <summary>
        /// Second step of two-factor login: sends the code the user entered along with the key and
        /// method from the first step's answer.
        /// </summary>
        public void rpcRequestOnline2fa(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }
            if (Web.IsConnected != true)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.NOT_CONNECTED;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try
                {
                    var msgOnline = MsgOnline.Deserialize(data);
                    ServerNode region = null;
                    if (msgOnline.region != null)
                        region = LitJson.JsonMapper.ToObject<ServerNode>(msgOnline.region);

                    online_usr.Request2fa(msgOnline.email, region, msgOnline.remember_me, msgOnline.key, msgOnline.code, msgOnline.method, (res) =>
                    {
                        MsgOnline msg = Web.ShareOnlineGetMsg(false);
                        lock (ServiceServer.Singleton)
                        {
                            online_requesting = false;
                        }
                        msg.res = (int)res.res;
                        msg.res_info = res.info;
                        answer(msg.SerializeToBytes());
                    });
                }
                catch (Exception ex)
                {
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                    SLog.Write(ex.ToString());
                    var msg = Web.ShareOnlineGetMsg(false);
                    msg.res = (int)Result.PROXY_ERROR;
                    msg.res_info = ex.ToString();
                    answer(msg.SerializeToBytes());
                }
            });
        }
        /// <summary>
        /// Unlike login, logout needs no connection check; the flag is cleared only inside the
        /// logout callback.
        /// </summary>
        public void rpcRequestOnlineLogout(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                online_usr.RequestLogout((res) =>
                {
                    MsgOnline msg = Web.ShareOnlineGetMsg(false);
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                    msg.res = (int)res.res;
                    msg.res_info = res.info;
                    answer(msg.SerializeToBytes());
                });
            });
        }

        /// <summary>
        /// SSO login: builds a ticket from the ticket and temporary ticket fields and answers with
        /// the request's own region echoed back.
        /// </summary>
        public void rpcRequestOnlineSSO(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try
                {
                    MsgOnline msgOnline = MsgOnline.Deserialize(data);
                    ServerNode region = null;
                    if (msgOnline.region != null)
                        region = LitJson.JsonMapper.ToObject<ServerNode>(msgOnline.region);

                    online_usr.SsoLogedin(region, msgOnline.email, amazon.lib.Utils.CreateTicket(msgOnline.ticket, msgOnline.ticket_temporary), (res) =>
                    {
                        MsgOnline msg = Web.ShareOnlineGetMsg(false);
                        lock (ServiceServer.Singleton)
                        {
                            online_requesting = false;
                        }
                        msg.region = msgOnline.region;
                        msg.res = (int)res.res;
                        // The answer is sent from the main-thread queue, not from the thread that
                        // ran the callback.
                        MainThreadActions.Add(() =>
                        {
                            answer(msg.SerializeToBytes());
                        });
                    });
                }
                catch (Exception ex)
                {
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                    SLog.Write(ex.ToString());
                    var msg = Web.ShareOnlineGetMsg(false);
                    msg.res = (int)Result.PROXY_ERROR;
                    msg.res_info = ex.ToString();
                    answer(msg.SerializeToBytes());
                }
            });
        }


        /// <summary>
        /// Final login step; it takes no data from the message and, like the 2fa steps, needs a
        /// known connected state.
        /// </summary>
        public void rpcRequestOnlineLoginFinish(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (online_requesting)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.BUSY;
                answer(m.SerializeToBytes());
                return;
            }
            if (Web.IsConnected != true)
            {
                var m = Web.ShareOnlineGetMsg(false);
                m.res = (int)Result.NOT_CONNECTED;
                answer(m.SerializeToBytes());
                return;
            }

            online_requesting = true;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                online_usr.RequestLoginFinish((res) =>
                {
                    MsgOnline msg = Web.ShareOnlineGetMsg(false);
                    lock (ServiceServer.Singleton)
                    {
                        online_requesting = false;
                    }
                    msg.res = (int)res.res;
                    msg.res_info = res.info;
                    answer(msg.SerializeToBytes());
                });
            });
        }

        public void rpcActionOnlineForceCheckTicket(AppCommon from, byte[] data)
        {
            RevisionControl.RequestCheckTicket();
        }
        /// <summary>
        /// Sent to every connected app whenever login, avatar, ready or connection state changes.
        /// </summary>
        void onlineBroadcast()
        {
            rpc.actionBroadcast("rpcActionOnline", onlineGetMsg());
        }
        /// <summary>
        /// Logout events carry an error flag, which is passed into the snapshot so apps can tell an
        /// error logout from a normal one.
        /// </summary>
        void onlineLogoutBroadcast(bool doesErrorHappen)
        {
            rpc.actionBroadcast("rpcActionOnline", onlineGetMsg(doesErrorHappen));
        }
        /// <summary>
        /// prev and cur are ignored; any change triggers a full snapshot broadcast.
        /// </summary>
        void onlineOnIsConnectedChanged(bool? prev, bool? cur)
        {
            onlineBroadcast();
        }

        /// <summary>
        /// While any app holds this lock, the delegate set in OnlineStart reports false to Web's
        /// connection-update check.
        /// </summary>
        readonly RPC.LockHost lockHostConnection = new RPC.LockHost();

        /// <summary>
        /// Catches a new replica up with the online snapshot and clock offset, but only once online
        /// startup has completed.
        /// </summary>
        private void onlineOnReplicated(AppServer to)
        {
            if (online_started)
            {
                rpc.action("rpcActionOnline", onlineGetMsg(), to);
                rpc.action("rpcActionClockOffset", clockOffsetMsg(), to);
            }
        }

        public void rpcLockHostConnection(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostConnection.requestLock(from, () => { answer(null); }, progress);
        }


        /// <summary>
        /// updated is local time at the moment the message is built, not the time the offset
        /// changed.
        /// </summary>
        byte[] clockOffsetMsg()
        {
            return new MsgClockOffset { offset = ralveto.Utils.LocalClockOffset, updated = DateTime.Now }.SerializeToBytes();
        }
        void clockOffsetBroadcast()
        {
            rpc.actionBroadcast("rpcActionClockOffset", clockOffsetMsg());
        }

        /// <summary>
        /// Order matters: the handlers are subscribed before checking starts and before the ticket
        /// is restored, so changes that happen then are broadcast. online_started is set last,
        /// which releases deferred state requests and replication messages.
        /// </summary>
        public void OnlineStart()
        {
            Web.OnIsConnectedChanged += new Action<bool?, bool?>(onlineOnIsConnectedChanged);

            Web.OnClockOffsetChanged += new Action(clockOffsetBroadcast);

            RevisionControl.OnCurrentUserLogin += new Action(onlineBroadcast);
            RevisionControl.OnCurrentUserLoginTemporary += new Action(onlineBroadcast);
            RevisionControl.OnCurrentUserLogout += new Action<bool>(onlineLogoutBroadcast);
            RevisionControl.OnCurrentUserAvatar += new Action(onlineBroadcast);
            RevisionControl.OnCurrentUserReady += new Action(onlineBroadcast);

            // Lets the connection check ask whether a connection update may run now.
            Web.checkConnectUpdateDelegate = new Web.CheckConnectUpdateDelegate(() =>
            {
                return !lockHostConnection.IsLocked;
            });

            Web.CheckConnectStart(false);

            bool restored = online_usr.Restore();
            SLog.Write("Restore ticket: {0}", restored);
            // With no logged-in user, the snapshot is broadcast here once so apps learn the
            // logged-out state.
            if (!UserInfo.IsLogin)
                onlineBroadcast();

            online_started = true;
        }

        /// <summary>
        /// Filled only when a launch asked to keep its process and the child connected;
        /// CloseAppProcess removes entries.
        /// </summary>
        private readonly Dictionary<AppServer, Process> appProcesses = new Dictionary<AppServer, Process>();

        /// <summary>
        /// Name of the variable set for the previous env-based launch, kept so a later launch
        /// without one can blank it.
        /// </summary>
        private string lastEnvVariable;

        /// <summary>
        /// The current-user registry value wins; the machine-wide value is read only when that one
        /// is missing or empty. The result may still be null or empty.
        /// </summary>
        private string getViewerLocation()
        {
            string val = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Viewer", "Location");
            if (string.IsNullOrEmpty(val))
                val = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Viewer", "Location");

            return val;
        }
        private string getEditorLocation()
        {
            string val = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Editor", "Location");
            if (string.IsNullOrEmpty(val))
                val = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Editor", "Location");

            return val;
        }
        private string getServiceGUILocation()
        {
            string val = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Service", "LocationGUI");
            if (string.IsNullOrEmpty(val))
                val = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Service", "LocationGUI");

            return val;
        }
        /// <summary>
        /// Starts a process and calls onLaunchEnd exactly once: with the connected app when a
        /// connect reports this launch's counter, or with null when the process exits, times out or
        /// fails to start. Setting onLaunchEnd to null marks the launch as finished, so whichever
        /// path comes second does nothing.
        /// </summary>
        private void launch(string location, string args, string envVariable, bool keepProcessPointer, Action<AppServer> onLaunchEnd)
        {
            // Each launch gets a fresh counter value, passed to the child through the
            // BELDELIN_CLIENT environment variable; the child reports it back on connect, and
            // OnConnected matches it to this launch. Example: the third launch in this process
            // uses "3".
            string environment = (++environment_counter).ToString();

            // Captured by the polling closure and assigned only after Process.Start succeeds;
            // delay is queued only after that.
            Process processPtr = null;

            DateTime startTime = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromMinutes(5);

            Action<AppServer, string> connected = null;

            // eventOnConnected is static, so every pending launch sees every connect; a launch
            // with counter "3" ignores a connect that reports "2".
            connected = (AppServer app, string env) =>
            {
                if (onLaunchEnd == null)
                    return;

                if (string.Equals(env, environment))
                {
                    var callback = onLaunchEnd;
                    onLaunchEnd = null;
                    eventOnConnected -= connected;

                    // Only kept processes can later be closed through CloseAppProcess.
                    if (app != null && keepProcessPointer)
                        appProcesses.Add(app, processPtr);

                    callback(app);
                    SLog.Write("Launched {0}, counter: {1}", location, environment);
                }
            };

            Action delay = null;

            // Polls on the main-thread queue until the launch finishes. After five minutes without
            // a connect it kills the process; if the exit has not shown up yet, polling continues
            // until HasExited is true, and only then is the result null.
            delay = () =>
            {
                // A connect already finished this launch, so the loop stops by not queuing itself
                // again.
                if (onLaunchEnd == null)
                    return;

                if (DateTime.Now > startTime + timeout)
                {
                    if (!processPtr.HasExited)
                    {
                        try
                        {
                            processPtr.Kill();
                            SLog.Write("Failed to wait for connection to {0} after {1}, kill process", location, timeout);
                        }
                        catch (Exception ex)
                        {
                            SLog.Error("Exception while trying to kill task: {0}", ex);
                        }
                    }
                }
                if (processPtr.HasExited)
                {
                    var callback = onLaunchEnd;
                    onLaunchEnd = null;
                    eventOnConnected -= connected;
                    callback(null);
                    SLog.Write("NOT Launched {0}, counter: {1}", location, environment);
                }
                else
                    MainThreadActions.Add(delay);
            };

            eventOnConnected += connected;

            try
            {
                // Set in this process's own environment just before starting, so the child starts
                // with this launch's counter.
                Environment.SetEnvironmentVariable("BELDELIN_CLIENT", environment, EnvironmentVariableTarget.Process);
                SLog.Write("Launch {0}, counter: {1}", location, environment);

                // A launch without its own variable blanks the one the previous launch set, so an
                // old value does not reach this child. Example: a CAD launch sets VAR=x, then an
                // editor launch with no variable sets VAR to empty.
                if (string.IsNullOrEmpty(envVariable) && !string.IsNullOrEmpty(lastEnvVariable))
                {
                    Environment.SetEnvironmentVariable(lastEnvVariable, string.Empty, EnvironmentVariableTarget.Process);
                    lastEnvVariable = null;
                }
                // Three cases: no args starts the program bare; with envVariable the args travel
                // in that variable; otherwise they go on the command line.
                if (string.IsNullOrEmpty(args))
                {
                    processPtr = Process.Start(location);
                }
                else if (!string.IsNullOrEmpty(envVariable))
                {
                    SLog.Write("  env: {0}: {1}", envVariable, args);
                    Environment.SetEnvironmentVariable(envVariable, args, EnvironmentVariableTarget.Process);
                    lastEnvVariable = envVariable;
                    processPtr = Process.Start(location);
                }
                else
                {
                    SLog.Write("  arg: {0}", args);
                    processPtr = Process.Start(location, args);
                }

                SLog.Write("process '{0}' #{1} started", processPtr.ProcessName, processPtr.Id);
                MainThreadActions.Add(delay);
            }
            catch (Exception ex)
            {
                eventOnConnected -= connected;
                SLog.Error("location = {1}: {0}", ex.ToString(), location);
                var callback = onLaunchEnd;
                onLaunchEnd = null;
                callback(null);
            }
        }
        public void LaunchServiceGUI(Action<AppServer> result)
        {
            launch(getServiceGUILocation(), null, null, false, result);
        }
        /// <summary>
        /// Quoting keeps a path with spaces as one command-line argument.
        /// </summary>
        public void LaunchEditor(string arg, Action<AppServer> result)
        {
            if (!string.IsNullOrEmpty(arg))
                arg = "\"" + arg + "\"";

            launch(getEditorLocation(), arg, null, false, result);
        }
        public void LaunchViewer(ProjectReference projectReference, string viewer_arg, Action<AppServer> result)
        {
            if (projectReference == null)
            {
                launch(getViewerLocation(), null, null, false, result);
                return;
            }

            string url = "";

            if (!string.IsNullOrEmpty(projectReference.BucketName))
            {
                url = "bucketName=" + projectReference.BucketName;
                if (!string.IsNullOrEmpty(projectReference.FilePath))
                    url += " fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";
            }
            else if (!string.IsNullOrEmpty(projectReference.FilePath))
                url = "fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";

            if (!string.IsNullOrEmpty(viewer_arg))
            {
                url = url + " " + viewer_arg;
            }
            launch(getViewerLocation(), url, null, false, result);
        }
        public void LaunchCad(string location, string arg, string envVariable, bool keepProcessPointer, Action<AppServer> result)
        {
            launch(location, arg, envVariable, keepProcessPointer, result);
        }
        /// <summary>
        /// Does nothing for an app whose process was not kept. Otherwise the entry is removed
        /// first, then the app is asked to close its main window, or killed if it has none. A pool
        /// thread waits up to 5000 ms and kills it if it is still alive.
        /// </summary>
        public void CloseAppProcess(AppServer app)
        {
            if (appProcesses.ContainsKey(app))
            {
                Process process = appProcesses[app];
                appProcesses.Remove(app);

                try
                {
                    if (!process.HasExited)
                    {
                        SLog.Write("try to close process window '{0}' #{1}...", process.ProcessName, process.Id);
                        if (!process.CloseMainWindow())
                        {
                            SLog.Write("  main window unavailable, killing the process...");
                            process.Kill();
                        }
                    }
                }
                catch (Exception e)
                {
                    SLog.Write("CloseAppProcess exception: {0}", e.ToString());
                }

                // The wait runs off the calling thread so the caller is not blocked for up to five
                // seconds.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    try
                    {
                        if (!process.WaitForExit(5000))
                        {
                            SLog.Write("Process '{0}' #{1} still alive, killing the process...", process.ProcessName, process.Id);
                            try
                            {
                                process.Kill();
                            }
                            catch (Exception exx)
                            {
                                SLog.Write("process.Kill : {0}", exx.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("CloseAppProcess exception: {0}", ex.ToString());
                    }
                });
            }
        }
        /// <summary>
        /// The share app's ScheduleExportIFC (MsgArgs: the exporter's path, the serialized ArgsExportIFC): the
        /// project is the one whose DB the requester holds (RevisionControl.ExportToIFC locks it first). Starts
        /// the exporter with that project folder, hands it the arguments (rpcRequestExportToIFC) and answers
        /// with its answer, or false when it did not start.
        /// </summary>
        public void rpcRequestExportToIFC(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var msg = MsgArgs.Deserialize(data);
            string folder;
            // Reads the DB lock map under its own lock; only the first DB lock whose holder is the
            // requester supplies the folder.
            lock (mapLockHostDB)
                folder = mapLockHostDB.Values.FirstOrDefault(l => l.Holder == from)?.ProjectFolder;
            var failed = new MsgArg { asBool = new MsgArgBool { val = false } }.SerializeToBytes();
            if (folder == null)
            {
                answer(failed);
                return;
            }
            launch(msg.arg[0].asString, "\"" + folder + "\"", null, false, (AppServer app) =>
            {
                if (app == null)
                    answer(failed);
                else
                    app.rpc.request("rpcRequestExportToIFC", msg.arg[1].asBinary, (RPC.Result res, byte[] _data) =>
                        answer(res == RPC.Result.SUCCESS ? _data : failed));
            });
        }
        /// <summary>
        /// Answers with the string the UNC lookup returns for the path in the request.
        /// </summary>
        public void rpcRequestValidateUNC(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ralveto.Utils.RequestGetUNCPath(MsgArg.Deserialize(data).asString, (res) =>
            {
                answer(new MsgArg { asString = res }.SerializeToBytes());
            }, false);
        }
        /// <summary>
        /// Sets the router's enable_connect flag from the boolean in the message.
        /// </summary>
        public void rpcOnEnableConnect(AppCommon from, byte[] data)
        {
            bool enable = MsgArg.Deserialize(data).asBool.val;
            ServiceServer.Singleton.router.enable_connect = enable;
        }

        /// <summary>
        /// After 0.2 seconds, starts the viewer with no project and then calls OnServerExit(-1) at
        /// once; the launch result is ignored and the exit does not wait for the viewer to connect.
        /// </summary>
        public void rpcOnExitServiceAndStartViewer(AppCommon from, byte[] data)
        {
            MainThreadActions.Add(0.2, () =>
            {
                LaunchViewer(null, null, (AppServer app) =>
                {
                });
                (Application.Current as App).OnServerExit(-1);
            });
        }

        /// <summary>
        /// Non-null from the scheduler app's connect until its rpcRequestImportShedule request
        /// returns; while set, activations are forwarded to it instead of starting a new launch.
        /// </summary>
        AppShareGUIMirrorServer importSheduler;
        /// <summary>
        /// Prevents a second launch while one is still waiting for its app to connect.
        /// </summary>
        bool importShedulerLaunching = false;
        bool importShedulerActivateGUI;

        /// <summary>
        /// Starts the service GUI app and sends it the import schedule request. Calls that arrive
        /// during the launch only update the GUI flag.
        /// </summary>
        public void launchImportSheduler(bool activateGUI)
        {
            if (importSheduler != null)
                return;

            if (importShedulerLaunching)
            {
                // OR-merges the flag so any request for the GUI during a launch wins; example:
                // false, then true gives true.
                importShedulerActivateGUI |= activateGUI;
                return;
            }

            importShedulerActivateGUI = activateGUI;
            importShedulerLaunching = true;

            this.LaunchServiceGUI((AppServer app) =>
            {
                importShedulerLaunching = false;
                // If the launch failed or connected a different app type, the cast yields null and
                // only an error is logged.
                importSheduler = app as AppShareGUIMirrorServer;
                if (importSheduler != null)
                {
                    importSheduler.rpc.request("rpcRequestImportShedule", new MsgArg { asBool = new MsgArgBool { val = importShedulerActivateGUI } }.SerializeToBytes(),
                        (RPC.Result res, byte[] _data) =>
                        {
                            if (res != RPC.Result.SUCCESS)
                            {
                                SLog.Write("ImportSheduler rpc.error: {0}", res);
                            }
                            // Cleared however the request ended, so the next activation launches a
                            // fresh scheduler.
                            importSheduler = null;
                            if (_data != null)
                            {
                                try
                                {
                                    var msg = MsgArg.Deserialize(_data);
                                    // The reply can carry the next run time as DateTime ticks. One
                                    // second is added; example: a time 60 s away gives about 61 s.
                                    // If that time has already passed, nothing is scheduled.
                                    if (msg.asUInt64 != null)
                                    {
                                        TimeSpan sleepTime = new DateTime((long)msg.asUInt64.val) - DateTime.Now;
                                        double sec = sleepTime.TotalSeconds + 1;
                                        if (sec > 0)
                                        {
                                            SLog.Write("ImportSheduler.doSleep {0}sec", sec);
                                            vim.MainThreadActions.Add(sec, () =>
                                            {
                                                rpcActionActivateImportSheduler(null, null);
                                            });
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SLog.Write("{0}", ex.ToString());
                                }
                            }
                        });
                }
                else
                {
                    SLog.Write("Error launching ImportSheduler");
                }
            });
        }
        /// <summary>
        /// With no scheduler running, launches one without GUI; otherwise forwards the activation
        /// to the running one.
        /// </summary>
        public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
        {
            if (importSheduler == null)
            {
                launchImportSheduler(false);
                return;
            }

            importSheduler.rpc.action("rpcActionActivateImportSheduler", null, importSheduler);
        }
        public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
        {
            if (importSheduler == null)
            {
                launchImportSheduler(true);
                return;
            }

            importSheduler.rpc.action("rpcActionActivateImportShedulerGUI", null, importSheduler);
        }

        /// <summary>
        /// Called when an app connects; the counter it reports lets the matching pending launch
        /// finish.
        /// </summary>
        public void OnConnected(AppServer app, string environment)
        {
            eventOnConnected?.Invoke(app, environment);
        }
        /// <summary>
        /// Static, so the counter and the pending-launch handlers are shared by all instances; each
        /// launch gets a new counter value.
        /// </summary>
        static event Action<AppServer, string> eventOnConnected;
        static int environment_counter = 0;

        public override void OnDisconnected(AppServer app)
        {
            base.OnDisconnected(app);
        }
        /// <summary>
        /// The online state is sent before the lock states.
        /// </summary>
        public void OnReplicated(AppServer to)
        {
            onlineOnReplicated(to);
            lockHostOnReplicated(to);
        }
        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }

        public override void RequestLogFiles(Action<List<string>> answer)
        {
            ralveto.Utils.LogHelper.RequestLogFiles(answer);
        }
    }
    /// <summary>
    /// Peer for the master app inside this process. Writing a message delivers it straight to the
    /// app when it is addressed to this peer and the source peer has an app. Other messages are
    /// dropped, and _write returns true in every case.
    /// </summary>
    class AppShareMasterPeer : RouterServer.Peer
    {
        public override bool _write(Router.Msg msg)
        {
            if (app != null && msg.peer_id == this.ID)
            {
                // The source peer is looked up so the app receives the sender's app object rather
                // than a peer ID.
                var srcPeer = ServiceServer.Singleton.router.peers[msg.src_peer_id];
                if (srcPeer != null && srcPeer.app != null)
                {
                    app.OnInputMsg(srcPeer.app, msg);
                }
            }

            return true;
        }

        /// <summary>
        /// There is no pipe to open or close; start and abort only toggle connected.
        /// </summary>
        public override void start()
        {
            connected = true;
        }
        public override void abort()
        {
            connected = false;
        }
        public AppShareMasterPeer(RouterServer THIS, int pipe_id, byte ID) : base(THIS, pipe_id, ID)
        {

        }
    }
}
