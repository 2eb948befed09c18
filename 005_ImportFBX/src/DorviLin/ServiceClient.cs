/*
 * Keeps one process-wide connection to a router service and tracks the other apps attached through
 * it. Init stores the master app, picks the mirror factory and subscribes to router events. Begin
 * then loads the service and sends a master Connect message. The router's master Connect reply,
 * handled in router_OnInputMsg, marks the client connected. Later Connect messages add or remove
 * mirror apps in apps and appMap, and other messages go to the master or a mirror. A router
 * disconnect resets everything to the master alone, and router callbacks, Begin, End and
 * WaitConnect lock the instance while touching the flags and app collections.
 */
#pragma warning disable 1591

namespace DorviLin
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;

    public class ServiceClient
    {
        /// <summary>
        /// Single shared instance; nothing in this class constructs another.
        /// </summary>
        public static ServiceClient Singleton { get; } = new ServiceClient();

        /// <summary>
        /// Set by Init, then given its peer id from the router id in the master Connect reply;
        /// after Init or a disconnect it is the only entry in apps.
        /// </summary>
        public AppMasterClient appMaster;

        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// True from the master Connect reply until End or a router disconnect; IsConnected and
        /// WaitConnect also require appMaster.appShare.
        /// </summary>
        private bool connected;
        /// <summary>
        /// True from Begin's request until the master reply, a failed load, End or a disconnect;
        /// WaitConnect keeps polling while it is set.
        /// </summary>
        private bool wait_connect;
        /// <summary>
        /// The master plus every mirror that joined and has not left; appMap indexes only the
        /// mirrors by peer id, so the master is never found there.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        /// <summary>
        /// Calls func on each app in list order while holding the instance lock and stops at the
        /// first false, so func runs under the same lock as router callbacks.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
            lock (this)
            {
                foreach (var app in apps)
                {
                    if (!func(app))
                        return;
                }
            }
        }

        /// <summary>
        /// Requires both the master Connect reply and an appShare on appMaster; connected alone is
        /// not enough.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (this)
                {
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        /// <summary>
        /// Written by Begin's load callback; Begin clears error_connect before each attempt.
        /// </summary>
        private bool error_connect;
        public bool IsErrorConnect { get { return error_connect; } }

        private string error_message;
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Polls every 10 ms for up to the configured timeout and returns IsConnected at the end,
        /// whether it stopped early or timed out.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int tsec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // One poll when the configured timeout is zero or negative, otherwise 100 polls per
            // second, e.g. 30 seconds gives 3000 polls of 10 ms.
            int transaction_timeout = 1;
            if (tsec > 0)
                transaction_timeout = tsec * 100;
            for (int i = 0; i < transaction_timeout; ++i)
            {
                lock (this)
                {
                    // Stops early only when no connect is pending and either the attempt ended
                    // without a connection or appShare is present; while pending, or connected
                    // without appShare yet, it keeps waiting.
                    if (!wait_connect)
                    {
                        if (!connected)
                            break;

                        if (appMaster?.appShare != null)
                            break;
                    }
                }
                Thread.Sleep(10);
            }
            return IsConnected;
        }

        public AppMirrorClient GetApp(Int32 peer_id)
        {
            AppMirrorClient app;
            // Reads appMap under the lock, so it cannot run at the same moment as router
            // callbacks that change the map. Returns null for an unknown peer.
            lock (this)
            {
                appMap.TryGetValue(peer_id, out app);
            }
            return app;
        }

         /// <summary>
         /// Default mirror factory: a Connect message without config gives null, which
         /// router_OnInputMsg treats as a peer to skip. Otherwise the class follows config.type,
         /// with every listed CAD and import type sharing AppCadMirrorClient and any other type
         /// getting the base AppMirrorClient.
         /// </summary>
         public  static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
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

                case AppType.Revit:  case AppType.Autocad: case AppType.Navisworks: case AppType.NavisworksClashes:
                    case AppType.Archicad: case AppType.Sketchup: case AppType.ImportFBX: case AppType.ImportIFC:
                    case AppType.Rhino: case AppType.WelraRio: case AppType.Tekla: case AppType.ImportOBJ:
                    case AppType.Inventor: case AppType.VectorWorks: case AppType.Bentley: case AppType.ImportRVM:
                    case AppType.Import12d:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);

                
                default:
                    return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }

         /// <summary>
         /// Factory called for every joining peer; chosen in Init.
         /// </summary>
         Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>
        /// Must run before Begin, since it installs the router handlers that deliver the master
        /// Connect reply and seeds apps with the master. A null newAppMirror falls back to
        /// NewAppMirror.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;

            if (newAppMirror == null)
                _newAppMirror = NewAppMirror;
            else
                _newAppMirror = newAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            
            apps.Add(appMaster);
        }

        /// <summary>
        /// Calls result(true) at once if WaitConnect already sees a connection. Otherwise it marks
        /// a connect as pending and asks the router to load the service, and the callback either
        /// sends the master Connect message or reports failure. On success result(true) waits until
        /// appMaster reports a Share app connected; on failure result(false) is called immediately.
        /// </summary>
        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            int tsec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(tsec))
            {
                result?.Invoke(true);
                return;
            }

            // Removes itself on the first Share app, so result is called only once through this
            // path.
            Action<AppClient> connectOn = null;
            connectOn = (app) =>
            {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    result?.Invoke(true);
                }
            };

            Action<bool, string> connected = new Action<bool, string>((bool res, string res_message) =>
            {
                lock (this)
                {
                    if (res)
                    {
                        SLog.Write("ServiceClient: Connecting...");
                        // Carries the master's config and the BELDELIN_CLIENT process environment
                        // value to the router.
                        var msgConnect = new MsgConnect()
                        {
                            connect = true,
                            master = true,
                            config = appMaster.config,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                        };

                        var msgOut = new Router.Msg
                        {
                            type = (uint)Router.MsgType.Connect,
                            buf = MsgConnect.SerializeToBytes(msgConnect)
                        };

                        router.write(msgOut);
                    }
                    else
                    {
                        // A failed load ends the pending state so WaitConnect stops polling.
                        wait_connect = false;
                        SLog.Write("ServiceClient: Not Connected");
                    }

                    // Error state is recorded on success, or on failure only when a service start
                    // was tried; a failure with tryStartService false leaves error_connect false
                    // as Begin set it.
                    if (res || tryStartService)
                    {
                        error_connect = !res;
                        error_message = res_message;
                    }
                }

                // Runs outside the lock, so result and the handler registration do not hold it.
                if (result != null)
                {
                    if (res)
                        appMaster.ActionOnConnected += connectOn;
                    else
                        result(res);
                }
            });

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);

            // The pending flag is set before the router call, so a callback that reports failure
            // quickly still finds a flag to clear.
            lock (this)
            {
                wait_connect = true;
                error_connect = false;
            }
            router.LoadServiceAndConnect(tsec, tryStartService, connected);
        }

        /// <summary>
        /// Clears the connection flags under the lock, then stops the router outside it.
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
        /// Resets state under the lock and keeps a snapshot of the apps, leaving only the master
        /// registered.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> appsTmp;
            lock (this)
            {
                connected = false;
                wait_connect = false;
                appsTmp = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }

            // Notifies outside the lock: each app is told about every app, itself included, so the
            // master and two mirrors give nine OnDisconnected calls.
            foreach (var src in appsTmp)
            {
                foreach (var dst in appsTmp)
                {
                    src.OnDisconnected(dst);
                }
            }
        }

        /// <summary>
        /// The whole body runs under the instance lock, so OnConnected, OnStart, OnDisconnected,
        /// OnEnd and OnInputMsg called from here hold it too.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == (uint)Router.MsgType.Connect)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first master connect counts, and repeats while connected are
                        // ignored; the router id becomes the master's peer id used for routing
                        // below.
                        if (!connected && msgConnect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");

                            connected = true;
                            wait_connect = false;

                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    {
                        // Peer joins and leaves are ignored until the master is connected.
                        if (connected)
                        {

                            if (msgConnect.connect)
                            {
                                // A peer id already present is ignored, and a null from the
                                // factory skips the peer. The mirror is registered before
                                // appMaster.OnConnected and OnStart run, and an OnStart exception
                                // is only logged.
                                if (!appMap.ContainsKey(msgConnect.router_id))
                                {
                                    var app = _newAppMirror(msgConnect);
                                    if (app != null)
                                    {
                                        apps.Add(app);
                                        appMap.Add(app.peer_id, app);

                                        appMaster.OnConnected(app);


                                        try
                                        {
                                            app.OnStart();
                                        }
                                        catch (Exception ex)
                                        {
                                            SLog.Error("{0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For a leaving peer, it is unregistered first, then told of its
                                // own disconnect, then each remaining app is told. OnEnd runs last
                                // and its exceptions are logged; unknown ids are ignored.
                                AppMirrorClient app;
                                if (appMap.TryGetValue(msgConnect.router_id, out app))
                                {
                                    app.isConnected = false;
                                    apps.Remove(app);
                                    appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);
                                    foreach (var e in apps)
                                    {

                                        e.OnDisconnected(app);
                                    }

                                    try
                                    {
                                        app.OnEnd();
                                    }
                                    catch (Exception ex)
                                    {
                                        SLog.Error("{0}", ex.ToString());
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
                        AppCommon appDst;
                        // The destination is the master when peer_id matches its router id,
                        // otherwise a registered mirror; an unknown destination drops the message.
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            appDst = appMaster;
                        }
                        else
                        {
                            AppMirrorClient appT;
                            if (!appMap.TryGetValue((Int32)msg.peer_id, out appT))
                            {
                                return;
                            }
                            appDst = appT;
                        }
                        AppMirrorClient appSrc;
                        // The source must be a registered mirror; any other sender id, the
                        // master's included, drops the message.
                        if (appMap.TryGetValue((Int32)msg.src_peer_id, out appSrc))
                        {
                            appDst.OnInputMsg(appSrc, msg);
                        }
                    }
                }
            }
        }
    }
}
