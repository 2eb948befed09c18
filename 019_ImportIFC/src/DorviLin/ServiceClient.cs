/*
 * Manages a client's connection to a local service through a RouterClient, and keeps the master
 * app plus one mirror client for each peer app the service reports. Init wires the router events
 * and registers the master. Begin starts or reuses the service and sends the master's connect
 * request; WaitConnect or the result callback reports when the service accepts the master and a
 * Share app is present. Type 63 messages add or remove mirrors, other messages are routed from a
 * source mirror to a target app, and a router disconnect resets the state to the master alone. The
 * flags, app list and map are shared across threads and guarded by locking the instance.
 */
using amazon;
using FileApi;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Set by Init. Its peer_id is filled from the service's reply, and its appShare decides
        /// whether the connection counts as usable.
        /// </summary>
        public AppMasterClient appMaster;

        /// <summary>
        /// connected becomes true when the service accepts the master. wait_connect stays true from
        /// Begin until a reply or a failure. End and a router disconnect clear both.
        /// </summary>
        private bool connected;
        private bool wait_connect;
        /// <summary>
        /// Error state of the last attempt. It is written only when the attempt succeeded or the
        /// service was to be started, and it is read without the lock.
        /// </summary>
        private bool error_connect;
        private string error_message;

        /// <summary>
        /// Builds a mirror for each peer connect message. It is NewAppMirror unless Init receives
        /// another factory, and a null result means the peer is ignored.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// Every known app, with the master first. After Init and after each disconnect it holds
        /// only the master.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Mirror clients keyed by peer id. The master is never added here, so a lookup of its id
        /// fails.
        /// </summary>
        private readonly Dictionary<Int32, AppMirrorClient> appMap = new Dictionary<Int32, AppMirrorClient>();

        /// <summary>
        /// Stops at the first false return. func runs while the lock is held, so other threads
        /// using this client wait until it returns.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
            lock (this)
            {
                foreach (var app in apps)
                {
                    if (!func(app))
                        break;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (this)
                {
                    // Being accepted by the service is not enough: the master must also have a
                    // Share app attached.
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        public bool IsErrorConnect
        {
            get
            {
                return error_connect;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return error_message;
            }
        }

        /// <summary>
        /// Polls every 10 ms for about timeout seconds: 30 gives 3000 iterations, roughly 30 s, and
        /// a non-positive timeout gives a single check. It stops early when no attempt is pending
        /// and the attempt has either failed or the Share app is present.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            var timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            var timeoutMs = 1;
            if (timeout > 0)
                timeoutMs = timeout * 100;
                         
            for (var i = 0; i < timeoutMs; ++i)
            {
                lock (this)
                {
                    if (!wait_connect)
                    {
                        if (!connected)
                            break;
                        if (appMaster?.appShare != null)
                            break;
                    }
                }
                // Sleeps outside the lock so the router thread can update the flags in the
                // meantime.
                Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Returns null when no mirror has that peer id, and this includes the master's own id.
        /// </summary>
        public AppMirrorClient GetApp(Int32 peer_id)
        {
            AppMirrorClient app;
            lock (this)
            {
                appMap.TryGetValue(peer_id, out app);
            }
            return app;
        }

        /// <summary>
        /// Chooses the mirror class from the configured app type. The listed CAD and import types
        /// share AppCadMirrorClient, and any other type gets the base AppMirrorClient. Returns null
        /// when the message has no config.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config == null)
                return null;
            switch (msgConnect.config.type)
            {
                case AppType.Share:
                    return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Console:
                    return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Viewer:
                    return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Editor:
                    return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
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
                default:
                    return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }

        /// <summary>
        /// Must run before Begin so that router events reach the handlers and the master is in the
        /// app list.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;
            if (newAppMirror == null)
                _newAppMirror = NewAppMirror;
            else
                _newAppMirror = newAppMirror;
            router.OnInputMsg += new Action<Router.Msg>(router_OnInputMsg);
            router.OnDisconnect += new Action(router_OnDisconnect);
            apps.Add(appMaster);
        }

        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // Already connected: success is reported at once and the router is not touched.
            if (WaitConnect(timeoutSec))
                result?.Invoke(true);
            else
            {
                // Declared as null first so the lambda can unsubscribe itself. It reports success
                // on the first Share app connection and ignores other apps.
                Action<AppClient> connectOn = null;
                connectOn = (AppClient app) =>
                {
                    if (app.config.type == AppType.Share)
                    {
                        appMaster.ActionOnConnected -= connectOn;
                        result?.Invoke(true);
                    }
                };
                // Called by the router when loading and connecting ends. On success it sends the
                // connect request and leaves wait_connect set until router_OnInputMsg gets the
                // reply. On failure it clears wait_connect.
                Action<bool, string> onConnect = (bool res, string res_message) =>
                {
                    lock (this)
                    {
                        if (res)
                        {
                            SLog.Write("ServiceClient: Connecting...");

                            MsgConnect msg = new MsgConnect();
                            msg.config = appMaster.config;
                            msg.connect = true;
                            msg.master = true;
                            msg.environment = System.Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process);

                            Router.Msg connect_msg = new Router.Msg();
                            connect_msg.buf = MsgConnect.SerializeToBytes(msg);
                            connect_msg.type = 63;
                            router.write(connect_msg);
                        }
                        else
                        {
                            wait_connect = false;
                            SLog.Write("ServiceClient: Not Connected");
                        }
                        // If the attempt fails with tryStartService false, the error fields stay
                        // as Begin reset them, so IsErrorConnect stays false.
                        if (res || tryStartService)
                        {
                            error_connect = !res;
                            error_message = res_message;
                        }
                    }
                    // Runs outside the lock. On success the caller hears back only once a Share
                    // app connects; on failure it gets false immediately.
                    if (result != null)
                    {
                        if (res)
                            appMaster.ActionOnConnected += connectOn;
                        else
                            result(res);
                    }
                };
                SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
                // Set before connecting so that WaitConnect keeps polling until the flag is
                // cleared.
                lock (this)
                {
                    wait_connect = true;
                    error_connect = false;
                }
                router.LoadServiceAndConnect(timeoutSec, tryStartService, onConnect);
            }
        }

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
        /// Snapshots and resets the state under the lock, then notifies outside it. Each app gets
        /// OnDisconnected for every app in the snapshot, itself included, so three apps produce
        /// nine calls.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> copy_apps;
            lock (this)
            {
                connected = false;
                wait_connect = false;
                copy_apps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            foreach (AppClient app in copy_apps)
                foreach (AppClient another in copy_apps)
                    app.OnDisconnected(another);
        }

        /// <summary>
        /// The whole method runs under the lock, so OnConnected, OnStart, OnEnd and OnInputMsg all
        /// execute while the lock is held.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == 63)
                {
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first accepted reply counts; a repeated one that arrives while
                        // connected is ignored.
                        if (!connected && msgConnect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            // The router id assigned by the service becomes the master's peer id,
                            // which is used below to recognise messages addressed to it.
                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    if (connected)
                    {
                        // Peer notices count only while the master is connected. A connect for a
                        // router id already in the map is skipped.
                        if (msgConnect.connect)
                        {
                            if (!appMap.ContainsKey(msgConnect.router_id))
                            {
                                AppMirrorClient client = _newAppMirror(msgConnect);
                                if (client != null)
                                {
                                    apps.Add(client);
                                    appMap.Add(client.peer_id, client);

                                    appMaster.OnConnected(client);
                                    // An OnStart exception is logged, so the mirror stays
                                    // registered and the handler continues.
                                    try
                                    {
                                        client.OnStart();
                                    }
                                    catch(Exception e)
                                    {
                                        SLog.Error("{0}", e.ToString());
                                    }
                                }
                            }
                        }
                        else
                        {
                            AppMirrorClient client;
                            if (appMap.TryGetValue(msgConnect.router_id, out client))
                            {
                                // The leaving mirror is removed before any notification. It gets
                                // its own OnDisconnected once, each remaining app (the master
                                // included) gets one, and OnEnd runs last with its failures
                                // logged.
                                client.isConnected = false;
                                apps.Remove(client);
                                appMap.Remove(client.peer_id);

                                client.OnDisconnected(client);

                                foreach (var app in apps)
                                    app.OnDisconnected(client);

                                try
                                {
                                    client.OnEnd();
                                }
                                catch (Exception e)
                                {
                                    SLog.Error("{0}", e.ToString());
                                }
                            }
                        }
                    }
                }
                else if (connected)
                {
                    // msg.peer_id picks the target, either the master or a mirror, and
                    // msg.src_peer_id must name a mirror. An unmatched message is dropped without
                    // notice.
                    AppCommon app1;
                    AppMirrorClient app2;

                    if (msg.peer_id == appMaster.peer_id)
                    {
                        app1 = appMaster;
                    }
                    else
                    {
                        AppMirrorClient copy1;
                        if (!appMap.TryGetValue((Int32)msg.peer_id, out copy1))
                        {
                            return;
                        }
                        app1 = copy1;
                    }

                    // Sources are looked up only in appMap, so a message whose source id is the
                    // master's is not delivered.
                    if (appMap.TryGetValue((Int32)msg.src_peer_id, out app2))
                    {
                        app1.OnInputMsg(app2, msg);
                    }
                }
            }
        }

        /// <summary>
        /// Process-wide shared instance, created when the type is initialised.
        /// </summary>
        public static ServiceClient Singleton { get; } = new ServiceClient();
    }
}
