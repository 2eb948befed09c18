/*
 * Keeps one process-wide connection to a router service and tracks the apps reachable through it.
 * Init registers the master app and the router handlers. Begin then loads the service, sends the
 * master's Connect message and reports success once the router echoes that master connect. Later
 * Connect messages add or remove mirror clients for other peers, and other messages are routed to
 * the master or to a mirror by peer id. The shared lists and flags are read and changed under a
 * lock on this instance, and a router disconnect resets the list to the master alone.
 */
using System.Collections.Generic;

namespace DorviLin
{
	public class ServiceClient
	{
		public static ServiceClient Singleton { get; } = new ServiceClient();

		public AppMasterClient appMaster;

		/// <summary>
		/// Init puts the master here first; mirrors are appended as peers connect, and a router
		/// disconnect resets the list to just the master.
		/// </summary>
		private readonly List<AppClient> apps = new List<AppClient>();
		/// <summary>
		/// Mirrors keyed by their router peer id; the master is never added to this map.
		/// </summary>
		private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

		public readonly RouterClient router = new RouterClient();
		private bool connected = false;
		private bool wait_connect = false;
		private bool error_connect = false;
		private string error_message;

		/// <summary>
		/// Calls func on each app while holding the lock and stops at the first false return.
		/// </summary>
		public void EnumerateApps(System.Func<AppClient, bool> func)
		{
			lock (this)
			{
				foreach (var app in apps)
				{
					if (!func(app)) break;
				}
			}
		}

		public bool IsConnected
		{
			get
			{
				lock (this)
				{
					// A router connect alone reads as not connected until the master also has an
					// appShare.
					return connected && appMaster?.appShare != null;
				}
			}
		}

		public bool IsErrorConnect => error_connect;
		public string ErrorMessage => error_message;

		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int serviceConnectTimeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);			
			// Polls in 10 ms steps, so the loop count is seconds × 100; a 30 second timeout gives
			// 3000 checks, and a non-positive timeout leaves a single check.
			int timeout = 1;
			if (serviceConnectTimeout > 0) timeout = serviceConnectTimeout * 100;

			for (int i = 0; i < timeout; i++)
			{
				lock (this)
				{
					// While a connect is pending it keeps polling; otherwise it stops once the
					// connect failed or the master's appShare has appeared.
					if (!wait_connect)
					{
						if (!connected) break;
						if (appMaster?.appShare != null) break;
					}
				}
				System.Threading.Thread.Sleep(10);
			}
			return IsConnected;
		}

		public AppMirrorClient GetApp(int peer_id)
		{
			lock (this)
			{
				appMap.TryGetValue(peer_id, out var v);
				return v;
			}
		}

		/// <summary>
		/// Picks the mirror class from the peer's app type: the CAD and import types share one
		/// class, and unlisted types get the base mirror. Returns null when the message has no
		/// config, and the caller then skips that peer.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			var config = msgConnect.config;
			if (config == null) return null;

			switch (config.type)
			{
				case AppType.Share:
					return new AppShareMirrorClient(msgConnect.router_id, config);
				case AppType.Console:
					return new AppConsoleMirrorClient(msgConnect.router_id, config);
				case AppType.Viewer:
					return new AppViewerMirrorClient(msgConnect.router_id, config);
				case AppType.Editor:
					return new AppEditorMirrorClient(msgConnect.router_id, config);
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
					return new AppCadMirrorClient(msgConnect.router_id, config);
				default:
					return new AppMirrorClient(msgConnect.router_id, config);
			}
		}

		private System.Func<MsgConnect, AppMirrorClient> _newAppMirror;

		public void Init(AppMasterClient appMaster, System.Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			this.appMaster = appMaster;

			// Without a custom factory the static NewAppMirror is used.
			if (newAppMirror == null) _newAppMirror = NewAppMirror;
			else _newAppMirror = newAppMirror;

			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			apps.Add(appMaster);
		}

		public void Begin(int defaultTimeoutSec, bool tryStartService = true, System.Action<bool> result = null)
		{
			int connectTimeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			
			if (WaitConnect(connectTimeout))
			{
				result?.Invoke(true);
				return;
			}

			System.Action<AppClient> connectOn = null;
			// Reacts only to the master's connect event and unsubscribes itself, so later connects
			// don't invoke result again.
			connectOn = (app) =>
			{
				if (app.config.type != AppType.Master) return;
				appMaster.ActionOnConnected -= connectOn;
				result?.Invoke(true);
			};

			System.Action<bool, string> connectLoadingResult = (bool res, string res_message) =>
			{
				lock (this)
				{
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");
						var msgConnect = new MsgConnect()
						{
							config = appMaster.config,
							connect = true,
							master = true,
							environment = System.Environment.GetEnvironmentVariable("BELDELIN_CLIENT", System.EnvironmentVariableTarget.Process)
						};

						var msg = new Router.Msg()
						{
							buf = MsgConnect.SerializeToBytes(msgConnect),
							type = (int)Router.EMsgType.Connect
						};
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}

					// Begin cleared error_connect before loading, so a failure with
					// tryStartService false leaves the flag false and the message unchanged.
					if (res || tryStartService)
					{
						error_connect = !res;
						error_message = res_message;
					}
				}

				// On success, result is deferred until the master's connect arrives through
				// connectOn; on failure it gets false at once.
				if (result != null)
				{
					if (res)
					{
						appMaster.ActionOnConnected += connectOn;
					}
					else
					{
						result(res);
					}				
				}
			};
			
			SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);

			// wait_connect is raised before loading so WaitConnect keeps polling until the master
			// connect arrives or the callback reports failure.
			lock (this)
			{
				wait_connect = true;
				error_connect = false;
			}
			router.LoadServiceAndConnect(connectTimeout, tryStartService, connectLoadingResult);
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

		private void router_OnDisconnect()
		{
			// The list is copied and reset under the lock, then outside it every app in the copy
			// is told about every app, itself included; with the master and two mirrors that is 9
			// OnDisconnected calls.
			List<AppClient> apps_on_end;
			lock (this)
			{
				connected = false;
				wait_connect = false;
				apps_on_end = new List<AppClient>(this.apps);
				this.apps.Clear();
				this.apps.Add(appMaster);
				appMap.Clear();
			}
			foreach (var parent in apps_on_end)
			{
				foreach (var app in apps_on_end)
				{
					parent.OnDisconnected(app);
				}
			}
		}

		private void router_OnInputMsg(Router.Msg msg)
		{
			lock (this)
			{
				if (msg.type == (int)Router.EMsgType.Connect)
				{
					var msgConnect = MsgConnect.Deserialize(msg.buf);
					// The master's own connect is echoed back here and is acted on only once: it
					// sets the master's peer id and ends the wait.
					if (msgConnect.master)
					{
						if (!connected && msgConnect.connect)
						{
							SLog.Write("ServiceClient: Connected");
							connected = true;
							wait_connect = false;
							appMaster.peer_id = msgConnect.router_id;
							appMaster.OnConnected(appMaster);
						}
					}
					else if (connected)
					{
						if (msgConnect.connect)
						{
							// A repeated connect for a peer id already in the map is ignored.
							if (!appMap.ContainsKey(msgConnect.router_id))
							{
								var app = _newAppMirror(msgConnect);
								if (app != null)
								{
									apps.Add(app);
									appMap.Add(app.peer_id, app);
									appMaster.OnConnected(app);
									// OnStart exceptions are logged rather than thrown, and the
									// mirror stays registered.
									try
									{
										app.OnStart();
									}
									catch (System.Exception exc)
									{
										SLog.Error("{0}", exc.ToString());
									}
								}
							}
						}
						else
						{
							if (appMap.TryGetValue(msgConnect.router_id, out var app))
							{
								// The removed mirror is notified first, then each remaining app,
								// and OnEnd runs last with its exceptions logged.
								app.isConnected = false;
								apps.Remove(app);
								appMap.Remove(app.peer_id);
								app.OnDisconnected(app);
								foreach (var parent in apps)
								{
									parent.OnDisconnected(app);
								}
								
								try
								{
									app.OnEnd();
								}
								catch (System.Exception exc)
								{
									SLog.Error("{0}", exc.ToString());
								}
							}
						}
					}
				}
				else if (connected)
				{
					AppCommon dest;
					// Data messages go to the master or to a mirror by destination peer id. They
					// are dropped when the destination is unknown or when the source is not a
					// registered mirror.
					if (msg.peer_id == appMaster.peer_id)
					{
						dest = appMaster;
					}
					else if (appMap.TryGetValue((int)msg.peer_id, out var app))
					{
						dest = app;
					}
					else
					{
						return;
					}
					if (appMap.TryGetValue((int)msg.src_peer_id, out var src))
					{
						dest.OnInputMsg(src, msg);
					}
				}
			}
		}
	}
}
