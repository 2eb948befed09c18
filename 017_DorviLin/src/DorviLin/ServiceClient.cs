/*
 * Keeps one connection to a routing service and the set of app peers reached through it, with the
 * master app always present. Init wires the router's events and registers the master, then Begin
 * asks the router to load the service and connect, and on success sends a master Connect message.
 * The router's reply sets connected and fires the master's OnConnected. Later Connect messages
 * from other peers add or remove mirror clients, other messages are routed to the master or a
 * mirror by peer id, and a router disconnect resets everything to the master alone, all under a
 * lock on this instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using static ralveto.Utils;
using vim;

namespace DorviLin
{
    public partial class ServiceClient
    {
        public readonly RouterClient router = new RouterClient();

        public AppMasterClient appMaster;

        /// <summary>
        /// apps holds the master first and then each mirror in arrival order, while appMap indexes
        /// only the mirrors by peer id.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        public static ServiceClient Singleton { get; } = new ServiceClient();
        /// <summary>
        /// Calls func on each app under the instance lock and stops at the first false; a callback
        /// that waits on another thread taking this lock would deadlock.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
            lock (this)
                foreach (var a in apps)
                    if (!func(a)) break;
        }

        private bool connected = false;
        /// <summary>
        /// Set by Begin and cleared on the master's connect reply, a failed service load, End or a
        /// router disconnect; WaitConnect polls it.
        /// </summary>
        private bool wait_connect = false;

        private bool error_connect = false;
        // 'connected' means "connected" and "appMaster.appShare != null"
        public bool IsConnected { get { lock (this) return connected && appMaster?.appShare != null; } }
        public bool IsErrorConnect { get { return error_connect; } }

        private string error_message = null;
        public string ErrorMessage { get { return error_message; } }

        // returns IsConnected after timeout
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            // Polls in 10 ms steps, so a 30 s timeout gives 3000 checks; a timeout of zero or less
            // gives a single check followed by one sleep.
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int e = 1;
            if (timeoutSec > 0) e = timeoutSec * 100 /*100 == (1000ms / 10ms)*/;
            for (int n = 0; n < e; ++n)
            {
                lock (this)
                {
                    // Stops once no connect is pending and either the link is down or the master's
                    // appShare exists; connected without appShare keeps waiting, because
                    // IsConnected needs both.
                    if (!wait_connect && (!connected || appMaster?.appShare != null))
                        break;
                }
                Thread.Sleep(10);
            }
            return IsConnected;
        }

        /// <summary>
        /// Returns null for an unknown peer id, including the master's own id, since appMap holds
        /// only mirrors.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient a;
            lock (this)
                appMap.TryGetValue(peer_id, out a);
            return a;
        }

        private Func<MsgConnect, AppMirrorClient> _newAppMirror = null;
        /// <summary>
        /// Default factory picking the mirror subclass from the config type: the CAD and import
        /// types share AppCadMirrorClient, unlisted types get the base AppMirrorClient, and a null
        /// config yields null, which router_OnInputMsg treats as a peer to ignore.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config == null) return null;
            switch(msgConnect.config.type)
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
                case AppType.NavisworksCompat:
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
        /// Must run before Begin, because it installs the router handlers and the mirror factory;
        /// each call subscribes the handlers again and appends the master to apps again.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;

            if (newAppMirror == null) _newAppMirror = NewAppMirror;
            else _newAppMirror = newAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            apps.Add(appMaster);
        }

        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // Already connected within the timeout: reports success at once and skips
            // reconnecting.
            if (WaitConnect(timeoutSec)) { if (result != null) result(true); return; }

            // Declared null first so the delegate can refer to itself when unsubscribing; it
            // reports success only once a Share-type app connects, not on the master's own
            // connect.
            Action<AppClient> connectOn = null;
            connectOn = delegate(AppClient app) {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    if (result != null) result(true);
                }
            };

            // Router callback: on success it sends the master Connect message whose reply sets
            // connected in router_OnInputMsg; on failure it only clears the pending flag.
            Action<bool, string> connect = delegate (bool res, string res_message)
            {
                lock (this)
                {
                    if (res == true)
                    {
                        SLog.Write("ServiceClient: Connecting...");

                        MsgConnect msgConnect = new MsgConnect();
                        msgConnect.config = appMaster.config;
                        msgConnect.connect = true;
                        msgConnect.master = true;
                        msgConnect.environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process);

                        var msg = new Router.Msg
                        {
                            type = Router.MsgType.Connect,
                            buf = MsgConnect.SerializeToBytes(msgConnect),
                        };
                        router.write(msg);
                    }
                    else
                    {
                        wait_connect = false;
                        SLog.Write("ServiceClient: Not Connected");
                    }

                    // The error state is recorded when the load succeeded or a service start was
                    // attempted; a failed attempt without starting keeps the flags Begin just
                    // reset, so IsErrorConnect stays false.
                    if (res || tryStartService)
                    {
                        this.error_connect = !res;
                        this.error_message = res_message;
                    }
                }

                // Runs outside the lock. On success the result is deferred to connectOn, and on
                // failure it is reported at once with false.
                if (result != null)
                {
                    if (res)
                    {
                        appMaster.ActionOnConnected += connectOn;
                    }
                    else result(res);
                }
            };

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            // Marked pending before LoadServiceAndConnect, so a WaitConnect call made before the
            // callback fires still waits.
            lock (this)
            {
                this.wait_connect = true;
                this.error_connect = false;
            }
            router.LoadServiceAndConnect(timeoutSec, tryStartService, connect);
        }

        /// <summary>
        /// Clears the flags and stops the router; apps and appMap are left as they are here.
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

        private void router_OnDisconnect()
        {
            List<AppClient> tmpApps;
            lock (this)
            {
                connected = false;
                wait_connect = false;

                // Copies the apps and resets them under the lock, then notifies outside it so
                // handlers can call back into this class.
                tmpApps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }

            // Every app hears about every app, itself included: a master and two mirrors give 3 ×
            // 3 = 9 OnDisconnected calls.
            foreach (AppClient m in tmpApps)
                foreach (AppClient n in tmpApps)
                    m.OnDisconnected(n);
        }

        // apps.Count == 1 + appMap.Count
        // only iterate 'apps', not 'appMap'
        private void router_OnInputMsg(Router.Msg msg)
        {
            // The whole handler runs under the lock, so OnConnected, OnStart, OnEnd and OnInputMsg
            // callbacks all run while it is held.
            lock (this)
            {
                if (msg.type == Router.MsgType.Connect)
                {
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first master connect reply is accepted; repeats while
                        // connected, and master messages with connect false, are ignored.
                        if (!connected && msgConnect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;

                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                            return;
                        }
                    }
                    else
                    {
                        // Peer connects and disconnects that arrive before the master is connected
                        // are dropped.
                        if (connected)
                        {
                            if (msgConnect.connect)
                            {
                                // A repeated connect for a known router id is ignored, so a mirror
                                // is never created twice.
                                if (appMap.ContainsKey(msgConnect.router_id) == false)
                                {
                                    var app = _newAppMirror(msgConnect);
                                    if (app != null)
                                    {
                                        apps.Add(app);
                                        appMap.Add(app.peer_id, app);
                                        appMaster.OnConnected(app);
                                        // An exception from OnStart is logged and the mirror stays
                                        // registered, so one bad mirror doesn't end message
                                        // handling.
                                        try
                                        {
                                            app.OnStart();
                                        }
                                        catch (Exception e)
                                        {
                                            SLog.Error("{0}", e.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Disconnect order: mark the mirror, drop it from both
                                // collections, notify the mirror itself, then each remaining app
                                // including the master, then call OnEnd with its exceptions
                                // logged.
                                if (appMap.TryGetValue(msgConnect.router_id, out var app))
                                {
                                    app.isConnected = false;
                                    apps.Remove(app);
                                    appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);
                                    foreach (var a in apps)
                                        a.OnDisconnected(app);
                                    try
                                    {
                                        app.OnEnd();
                                    }
                                    catch (Exception e)
                                    {
                                        SLog.Error("{0}", e.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (connected)
                    {
                        AppCommon dst; AppMirrorClient src;
                        // Resolves the destination to the master by its peer id, otherwise to a
                        // mirror; messages for unknown peers are dropped.
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            dst = appMaster;
                        }
                        else
                        {
                            AppMirrorClient a;
                            if (!appMap.TryGetValue((int)msg.peer_id, out a))
                            {
                                return;
                            }
                            dst = a;
                        }

                        // The source must be a known mirror, so messages whose source is the
                        // master or an unknown peer are not delivered.
                        if (appMap.TryGetValue((int)msg.src_peer_id, out src))
                        {
                            dst.OnInputMsg(src, msg);
                        }
                    }
                }
            }
        }
    }
}
