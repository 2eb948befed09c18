/*
 * Keeps one process-wide connection to a router service and mirrors the other apps connected to
 * it. Init registers the master app and the router callbacks. Begin then loads the service, sends
 * a master Connect message, and reports through its callback once a Share app appears. Incoming
 * Connect messages create or drop mirror clients held in apps and appMap, and other messages are
 * routed to the master or a mirror by peer id. All shared state is guarded by lock (this), and app
 * callbacks run while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using vib.Utils;

namespace DorviLin
{
	public class ServiceClient
	{
		public readonly RouterClient router = new RouterClient();

		public AppMasterClient appMaster;
		readonly List<AppClient> apps = new List<AppClient>();
		/// <summary>
		/// Mirrors keyed by peer id; apps holds the master plus every mirror, in connection order.
		/// </summary>
		readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

		bool connected = false;
		/// <summary>
		/// True from Begin until the master's own Connect echo arrives or binding fails.
		/// </summary>
		bool wait_connect = false;
		bool error_connect = false;
		string error_message;
		Func<MsgConnect, AppMirrorClient> _newAppMirror;

		public static ServiceClient Singleton { get; }
		static ServiceClient() { Singleton = new ServiceClient(); }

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

		/// <summary>
		/// Being connected is not enough on its own: a Share app must also be present.
		/// </summary>
		public bool IsConnected { get { lock (this) { return connected && appMaster?.appShare != null; } } }
		public bool IsErrorConnect { get { return error_connect; } }
		public string ErrorMessage { get { return error_message; } }
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			var timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			// Polls in 10 ms steps, so 30 seconds allows 3000 checks; a zero or negative timeout
			// checks once.
			var count = (timeoutSec > 0) ? timeoutSec * 100 : 1;
			for (int count_i = 0; count_i < count; count_i++)
			{
				lock (this)
				{
					// Stops early once connecting has finished and either it failed or a Share app
					// has appeared.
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

		public AppMirrorClient GetApp(int peer_id)
		{
			AppMirrorClient mirror;
			lock (this)
			{
				appMap.TryGetValue(peer_id, out mirror);
			}
			return mirror;
		}

		/// <summary>
		/// Returns null when the message has no config. Share, Console, Viewer and Editor get their
		/// own mirror classes, the listed CAD and import apps share AppCadMirrorClient, and any
		/// other type gets a plain AppMirrorClient.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			if (msgConnect.config == null)
				return null;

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
		/// Must run before Begin: it subscribes to the router events and makes the master the first
		/// entry of apps.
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

		public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
		{
			var timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			// An existing connection reports success immediately, without reconnecting.
			if (WaitConnect(timeoutSec))
			{
				result?.Invoke(true);
				return;
			}

			Action<AppClient> connectOn = null;
			// Fires result(true) on the first Share app connection and then unsubscribes itself.
			connectOn = (app) => {
				if (app.config.type == AppType.Share)
				{
					appMaster.ActionOnConnected -= connectOn;
					result?.Invoke(true);
				}
			};
			Action<bool, string> bindingResult = (res, res_message) =>
			{
				lock (this)
				{
					// A successful bind sends a master Connect message carrying this app's config
					// and the BELDELIN_CLIENT environment value; the reply is handled in
					// router_OnInputMsg.
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");
						var msgConnect = new MsgConnect()
						{
							config = appMaster.config,
							connect = true,
							master = true,
							environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
						};
						var msg = new Router.Msg() { buf = MsgConnect.SerializeToBytes(msgConnect), type = (int)MsgType.Connect };
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}

					// A failure with tryStartService false leaves error_connect false, as Begin
					// set it, and keeps the previous message.
					if (res || tryStartService)
					{
						error_connect = !res;
						error_message = res_message;
					}

				}
				if (result != null)
				{
					// On success, the caller's result waits for a Share app through connectOn; on
					// failure it receives false at once.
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
			lock (this)
			{
				// Set before LoadServiceAndConnect so that WaitConnect keeps polling until the
				// outcome is known.
				wait_connect = true;
				error_connect = false;
			}

			router.LoadServiceAndConnect(timeoutSec, tryStartService, bindingResult);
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
			List<AppClient> disconnectedApps;
			lock (this)
			{
				connected = false;
				wait_connect = false;

				// The snapshot is taken under the lock and the notifications run outside it. Every
				// app is told about every app, itself included, so 3 apps give 9 OnDisconnected
				// calls.
				disconnectedApps = new List<AppClient>(apps);

				apps.Clear();
				// After the router is lost only the master remains, ready for a fresh Begin.
				apps.Add(appMaster);
				appMap.Clear();
			}

			foreach (var thisApp in disconnectedApps)
			{
				foreach (var otherApp in disconnectedApps)
					thisApp.OnDisconnected(otherApp);
			}
		}

		private void router_OnInputMsg(Router.Msg msg)
		{
			lock (this)
			{
				if (msg.type == (int)MsgType.Connect)
				{
					var msgConnect = MsgConnect.Deserialize(msg.buf);

					// The master's own Connect echo sets connected and takes the peer id assigned
					// by the router; repeats while connected are ignored.
					if (msgConnect.master)
					{
						if (!connected)
						{
							if (msgConnect.connect)
							{
								SLog.Write("ServiceClient: Connected");
								connected = true;
								wait_connect = false;
								appMaster.peer_id = msgConnect.router_id;

								appMaster.OnConnected(appMaster);
							}
						}
					}
					else if (connected)
					{
						// Other apps are tracked only once the master is connected; a repeated
						// connect for a known router id is ignored.
						if (msgConnect.connect)
						{
							if (!appMap.ContainsKey(msgConnect.router_id))
							{
								var app = _newAppMirror(msgConnect);
								if (app != null)
								{
									apps.Add(app);
									appMap.Add(app.peer_id, app);

									appMaster.OnConnected(app);

									// Exceptions from OnStart are logged, so the rest of the
									// handling still completes.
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
							// is app disconnect
							AppMirrorClient _mirror;
							// A disconnect removes the mirror before notifying it and each
							// remaining app, then calls OnEnd and logs any exception.
							if (appMap.TryGetValue(msgConnect.router_id, out _mirror))
							{
								_mirror.isConnected = false;
								apps.Remove(_mirror);
								appMap.Remove(_mirror.peer_id);

								_mirror.OnDisconnected(_mirror);

								foreach (var client in apps)
									client.OnDisconnected(_mirror);

								try
								{
									_mirror.OnEnd();
								}
								catch (Exception ex)
								{
									SLog.Error("{0}", ex.ToString());
								}
							}
						}
					}
				}
				else if (connected)
				{
					AppCommon app;
					// Data messages go to the master or a known mirror by target peer id. They are
					// delivered only when the source peer is a known mirror; anything else is
					// dropped.
					if (msg.peer_id == appMaster.peer_id)
					{
						app = appMaster;
					}
					else
					{
						if (!appMap.TryGetValue((int)msg.peer_id, out AppMirrorClient mirror))
							return;

						app = mirror;
					}

					if (appMap.TryGetValue((int)msg.src_peer_id, out AppMirrorClient src))
						app.OnInputMsg(src, msg);
				}
			}
		}
	}
}
