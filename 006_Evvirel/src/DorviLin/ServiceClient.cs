/*
 * Keeps one process-wide connection to a router service and the list of peer apps it reports. Init
 * stores the master app and subscribes to the router's message and disconnect events, so it must
 * run before Begin. Begin loads the service and connects, sending a type 63 connect message for
 * the master once the router answers. Incoming type 63 messages then mark the master connected and
 * add or remove mirror clients made by a factory; every other message goes to the addressed app. A
 * router disconnect drops every mirror, and WaitConnect polls the shared flags until a connection
 * settles.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DorviLin
{
    /// <summary>
    /// Holds the router connection, the master app and the mirrored peer apps. Every field below is
    /// read and written under lock(this), except in the two error properties.
    /// </summary>
    public class ServiceClient
    {
        /// <summary>
        /// One instance, built at type initialization and exposed for shared use.
        /// </summary>
        public static ServiceClient Singleton { get; } = new ServiceClient();
        public readonly RouterClient router = new RouterClient();
        /// <summary>
        /// Set by Init. IsConnected and WaitConnect read it through ?., so before Init they simply
        /// report not connected.
        /// </summary>
        public AppMasterClient/*!*/ appMaster;

        /// <summary>
        /// Holds the master first, added by Init and added again after each disconnect, then each
        /// connected mirror in arrival order.
        /// </summary>
        private readonly List<AppClient/*!*/>/*!*/ apps = new List<AppClient/*!*/>();
        /// <summary>
        /// Holds mirrors only, keyed by peer_id. The master is never stored here, so a lookup by
        /// its id finds nothing.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient/*!*/>/*!*/ appMap = new Dictionary<int, AppMirrorClient/*!*/>();

        /// <summary>
        /// connected turns true on the master's own connect message and false on End or a router
        /// disconnect. wait_connect stays true from Begin until the master connects, the service
        /// load fails, End runs or the router disconnects.
        /// </summary>
        private bool connected;
        private bool wait_connect;
        /// <summary>
        /// Set from Begin's connect callback; Begin clears error_connect before each attempt.
        /// </summary>
        private bool error_connect;
        private string error_message;
        /// <summary>
        /// Factory for mirror clients; Init falls back to NewAppMirror when none is given.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>Enumerate opened applications/extensions</summary>
        public void EnumerateApps(Func<AppClient/*!*/,bool> func)
        {
            // The lock is held while func runs, so router messages arriving on other threads wait
            // until enumeration ends. Returning false from func stops at that app.
            lock (this)
            {
                foreach (var app in apps)
                    if (!func(app))
                        return;
            }
        }

        /// <summary>
        /// True only when the master's connect message has arrived and the master also has a
        /// non-null appShare.
        /// </summary>
        public bool IsConnected { get { lock (this) return connected && appMaster?.appShare != null; } }
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>Wait while the DorviLin may be connected to Application</summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            // The configured timeout becomes a count of 10 ms polls. A value of 30 gives 3000
            // polls, about 30 seconds; zero or less gives a single check.
            int time_ms = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            int maxTries = 1;
            if (time_ms > 0) maxTries = time_ms * 100;

            for (int i = 0; i < maxTries; i++)
            {
                // Stops early once no attempt is pending and either no connection was made or the
                // share app is present. While wait_connect is true it keeps sleeping.
                lock (this)
                    if (!wait_connect)
                    {
                        if (!connected) break;
                        if (appMaster?.appShare != null) break;
                    }
                System.Threading.Thread.Sleep(10);
            }
            // Read again after the loop, so running out of polls returns whatever IsConnected
            // reports at that moment.
            return IsConnected;
        }

        /// <summary>
        /// Returns null for an unknown peer id, including the master's.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            lock (this)
            {
                appMap.TryGetValue(peer_id, out var app);
                return app;
            }
        }

        /// <summary>
        /// Returns null when the connect message has no config, and router_OnInputMsg then ignores
        /// that peer. Every CAD and import type listed shares AppCadMirrorClient; any type not
        /// named falls through to the plain AppMirrorClient.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect/*!*/ msgConnect)
        {
            if (msgConnect.config == null) return null;
            switch (msgConnect.config.type)
            {
                case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);

                case AppType.Revit:
                case AppType.Autocad:
                case AppType.Navisworks:
                case AppType.NavisworksClashes:
                case AppType.Archicad:
                case AppType.Sketchup:
                case AppType.ImportFBX:
                case AppType.ImportIFC:
                case AppType.Rhino:
                case AppType.WelraRio:
                case AppType.Tekla:
                case AppType.ImportOBJ:
                case AppType.Inventor:
                case AppType.VectorWorks:
                case AppType.Bentley:
                case AppType.ImportRVM:
                case AppType.Import12d:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
            }
            return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
        }

        /// <summary>
        /// Must run before Begin, because Begin's callbacks and the message handler use appMaster
        /// and the factory. Each call subscribes the handlers again and appends the master to apps.
        /// </summary>
        public void Init(AppMasterClient/*!*/ appMaster, Func<MsgConnect, AppMirrorClient/*!*/>/*can be null*/ newAppMirror = null)
        {
            this.appMaster = appMaster;
            if (newAppMirror == null) _newAppMirror = NewAppMirror;
            else _newAppMirror = newAppMirror;

            router.OnInputMsg += new Action<Router.Msg>(router_OnInputMsg);
            router.OnDisconnect += new Action(router_OnDisconnect);
            apps.Add(appMaster);
        }

        /// <summary>
        /// If a connection already exists, result gets true at once. Otherwise result gets false
        /// when the service cannot be loaded or reached, or true later, when the master's
        /// ActionOnConnected fires for the Share app.
        /// </summary>
        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            int time_ms = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(time_ms))
            {
                result?.Invoke(true);
                return;
            }

            // Declared as null first so the lambda can refer to itself and unsubscribe on the
            // first Share connection. That makes result fire only once on that path.
            Action<AppClient> connectOn = null;
            connectOn = (AppClient app) =>
                {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    result?.Invoke(true);
                }
                };


            // Runs when LoadServiceAndConnect reports. On success it sends the master's connect
            // request and leaves wait_connect set until router_OnInputMsg sees the master's
            // connect reply.
            Action<bool /*res*/, string /*res_massage*/> connect_cb = (bool res, string res_message) =>
                {
                    lock (this)
                    {
                        if (res)
                        {
                            SLog.Write("ServiceClient: Connecting...");
                            var connectMsg = new MsgConnect
                            {
                                config = appMaster.config,
                                connect = true,
                                master = true,
                                environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                            };
                            // Type 63 is the same message type that router_OnInputMsg treats as
                            // connect and disconnect notices.
                            var connectRouteMsg = new Router.Msg
                            {
                                buf = MsgConnect.SerializeToBytes(connectMsg),
                                type = 63,
                            };
                            router.write(connectRouteMsg);
                        }
                        else
                        {
                            wait_connect = false;
                            SLog.Write("ServiceClient: Not Connected");
                        }

                        // Error state changes on success, or on failure only when tryStartService
                        // is true. A failure with tryStartService false leaves error_connect
                        // false, as Begin set it, and error_message unchanged.
                        if (res || tryStartService)
                        {
                            error_connect = !res;
                            error_message = res_message;
                        }
                    }
                    // Runs outside the lock. On success, result is not called here but waits for
                    // connectOn.
                    if (result != null)
                    {
                        if (res)
                            appMaster.ActionOnConnected += connectOn;
                        else
                            result(res);
                    }
                };

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);

            // wait_connect is raised before the router starts, so a concurrent WaitConnect keeps
            // polling instead of returning at once.
            lock (this)
            {
                wait_connect = true;
                error_connect = false;
            }
            router.LoadServiceAndConnect(time_ms, tryStartService, (res, res_message) => connect_cb(res, res_message));
        }

        /// <summary>
        /// Clears the flags under the lock before stopping the router; apps and appMap are left as
        /// they are.
        /// </summary>
        public void End()
        {
            lock (this)
            {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        /// <summary>
        /// Apps are copied and cleared under the lock, then notified outside it. Every app hears
        /// about every app, itself included: 3 apps give 9 calls. Afterwards apps holds only the
        /// master.
        /// </summary>
        void router_OnDisconnect()
        {
            List<AppClient/*!*/> apps2;
            lock (this)
            {
                connected = false;
                wait_connect = false;

                apps2 = new List<AppClient/*!*/>(apps);
                apps.Clear();
                // The master is put back so apps again starts with it. appMap is emptied so peers
                // that connect again are rebuilt by the factory.
                apps.Add(appMaster);
                appMap.Clear();
            }

            foreach (var app in apps2)
                foreach (var app2 in apps2)
                    app.OnDisconnected(app2);
        }

        /// <summary>
        /// The whole handler runs under the lock, app callbacks included.
        /// </summary>
        void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == 63)    //process connect/disconnect messages
                {
                    var m = MsgConnect.Deserialize(msg.buf);

                    // Only the first master connect while not connected counts. It takes the
                    // router-assigned id as the master's peer_id and tells the master about
                    // itself; a master disconnect notice or a repeated connect is ignored.
                    if (m.master)
                    {
                        if (!connected && m.connect)
                        {
                            SLog.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = m.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else if (connected)
                    {
                        if (m.connect)
                        {
                            // A second connect for a known router_id is ignored, and so is a peer
                            // whose factory returns null. A new mirror is recorded, announced to
                            // the master and then started.
                            if (!appMap.ContainsKey(m.router_id))
                            {
                                var app = _newAppMirror(m);
                                if (app != null)
                                {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);
                                    appMaster.OnConnected(app);
                                    // OnStart failures are logged so they do not escape the
                                    // router's message handler.
                                    try { app.OnStart(); }
                                    catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
                                }
                            }
                        }
                        else
                        {
                            // The mirror is marked disconnected and removed before the callbacks.
                            // It then notifies itself and each remaining app, master included, and
                            // OnEnd runs last with any failure logged.
                            if (appMap.TryGetValue(m.router_id, out var app))
                            {
                                app.isConnected = false;
                                apps.Remove(app);
                                appMap.Remove(app.peer_id);
                                app.OnDisconnected(app);
                                foreach (var a in apps)
                                    a.OnDisconnected(app);
                                try { app.OnEnd(); }
                                catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
                            }
                        }
                    }
                }
                else if (connected)
                {
                    // For data messages, the destination is the master or a known mirror chosen by
                    // msg.peer_id, but the source must be a mirror in appMap. A message whose
                    // src_peer_id is the master's id or unknown is dropped, as is one for an
                    // unknown destination.
                    AppCommon dest;
                    if (msg.peer_id == appMaster.peer_id) dest = appMaster;
                    else
                    {
                        if (!appMap.TryGetValue(msg.peer_id, out var app)) return;
                        dest = app;
                    }

                    if (!appMap.TryGetValue(msg.src_peer_id, out var srcApp)) return;

                    dest.OnInputMsg(srcApp, msg);
                }
            }
        }
    }
}
