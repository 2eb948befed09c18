/*
 * Keeps one shared link between a master app client and a router: it connects through the router,
 * builds mirror clients for the peer apps that the router announces, and routes each incoming
 * message to the app it addresses. Init must run before Begin, because it sets the master, the
 * mirror factory and the router event handlers. Begin asks the router to load the service and
 * connect, then sends a master connect message. The router's reply to that message is what sets
 * the connected state. The flags, apps and appMap are shared with router callbacks and are read
 * and written under lock(this).
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using W = System.Windows;

namespace DorviLin
{
	public class ServiceClient
	{
		public static ServiceClient Singleton { get; } = new ServiceClient();
		public AppMasterClient appMaster;
		public readonly RouterClient router = new RouterClient();
		/// <summary>
		/// apps holds the master plus each connected mirror, while appMap indexes only the mirrors,
		/// by peer id.
		/// </summary>
		private readonly List<AppClient> apps = new List<AppClient>();
		private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
		bool connected;
		bool wait_connect;
		bool error_connect;
		string error_message;
		/// <summary>
		/// Calls func on each app in list order while holding the lock; returning false stops the
		/// walk.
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

		/// <summary>
		/// True only after the router has confirmed the master and the master has an appShare.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				lock (this)
					return connected && appMaster?.appShare != null;
			}
		}

		public bool IsErrorConnect
		{
			get { return error_connect; }
		}
		public string ErrorMessage
		{
			get { return error_message; }
		}

		/// <summary>
		/// Polls every 10 ms, so a 30 s timeout gives 3000 polls; a timeout of 0 or less gives one
		/// poll. It stops early when no connect is pending and either there is no connection or
		/// appShare is set.
		/// </summary>
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int count = 1;
			if (timeoutSec > 0)
				count = timeoutSec * 100;
			for (int i = 0; i < count; ++i)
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
				Thread.Sleep(10);
			}
			return IsConnected;
		}

		/// <summary>
		/// Reads appMap under the lock, like the other accessors.
		/// </summary>
		public AppMirrorClient GetApp(int peer_id)
		{
			lock (this)
			{
				appMap.TryGetValue(peer_id, out var v);
				return v;
			}
		}

		/// <summary>
		/// A null config yields null, which the message handler skips; the listed CAD and import
		/// types all share AppCadMirrorClient, and any other type gets the base mirror.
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
		Func<MsgConnect, AppMirrorClient> _newAppMirror;
		/// <summary>
		/// Each call subscribes the router handlers again and appends the master to apps.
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
		/// If a connection already exists, result(true) runs at once. Otherwise, on router success,
		/// result(true) waits until appMaster reports a connected app of type Share; on failure
		/// result(false) runs directly.
		/// </summary>
		public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
		{
			int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			if (WaitConnect(timeoutSec))
			{
				result?.Invoke(true);
				return;
			}
			// connectOn is declared as null first so the lambda can unsubscribe itself and fire
			// only once.
			Action<AppClient> connectOn = null;
			connectOn = app =>
			{
				if (app.config.type == AppType.Share)
				{
					appMaster.ActionOnConnected -= connectOn;
					result?.Invoke(true);
				}
			};
			Action<bool, string> comm_result = (res, res_message) =>
			{
				lock (this)
				{
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");
						var m = new MsgConnect
						{
							config = appMaster.config,
							connect = true,
							master = true,
							environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
						};
						Router.Msg msg = new Router.Msg { buf = MsgConnect.SerializeToBytes(m), type = 63 };
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}
					// When no service start was tried, a failure keeps the previous error state.
					if (res || tryStartService)
					{
						error_connect = !res;
						error_message = res_message;
					}
				}
				if (result != null)
				{
					if (res)
						appMaster.ActionOnConnected += connectOn;
					else
						result(res);
				}
			};
			SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
			// wait_connect is raised before loading starts, so WaitConnect keeps polling during
			// the attempt.
			lock (this)
			{
				wait_connect = true;
				error_connect = false;
			}
			router.LoadServiceAndConnect(timeoutSec, tryStartService, comm_result);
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
		/// Resets the state to the master alone under the lock, then calls each old app once for
		/// every old app, itself included, with the lock released.
		/// </summary>
		private void router_OnDisconnect()
		{
			List<AppClient> disconnectedApps;
			lock (this)
			{
				connected = false;
				wait_connect = false;
				disconnectedApps = new List<AppClient>(apps);
				apps.Clear();
				apps.Add(appMaster);
				appMap.Clear();
			}
			foreach (var o in disconnectedApps)
				foreach (var to in disconnectedApps)
					o.OnDisconnected(to);
		}

		private void router_OnInputMsg(Router.Msg msg)
		{
			lock (this)
			{
				// Type 63 messages carry a MsgConnect. The master's reply is acted on only for the
				// first connect; peer messages are handled only while connected.
				if (msg.type == 63)
				{
					var m = MsgConnect.Deserialize(msg.buf);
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
							if (!appMap.ContainsKey(m.router_id))
							{
								// A router id that is already known is ignored. An exception from
								// OnStart is only logged, so the mirror stays registered.
								AppMirrorClient app = _newAppMirror(m);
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
							if (appMap.TryGetValue(m.router_id, out var app))
							{
								app.isConnected = false;
								apps.Remove(app);
								appMap.Remove(app.peer_id);
								app.OnDisconnected(app);
								// The removed app has already been told about itself, and now
								// every remaining app, the master included, is told.
								foreach (var to in apps)
									to.OnDisconnected(app);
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
				else if (connected)
				{
					AppCommon forApp;
					AppMirrorClient fromApp;
					if (msg.peer_id == appMaster.peer_id)
						forApp = appMaster;
					else
					{
						if (!appMap.TryGetValue((Int32)msg.peer_id, out AppMirrorClient v))
							return;
						forApp = v;
					}
					// A message is dropped if its target is unknown or its sender is not a
					// registered mirror, which includes messages from the master itself.
					if (appMap.TryGetValue((Int32)msg.src_peer_id, out fromApp))
						forApp.OnInputMsg(fromApp, msg);
				}
			}
		}
	}
}
