/*
 * Keeps one shared client-side view of the apps connected through a router: the local master app
 * plus one mirror per remote peer. Init wires the router events and registers the master; Begin
 * loads the service, sends a master connect message and reports through a callback once a Share
 * app has joined. Incoming type-63 messages mark the master as connected and add or remove peer
 * mirrors, and other messages are delivered to the master or a mirror by peer id. All shared state
 * is read and written under lock(this), and app callbacks fired from incoming messages run while
 * that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using vib.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
	    // Routers
	    public readonly RouterClient router = new RouterClient();
	    // Apps
	    public AppMasterClient appMaster;

	    /// <summary>
	    /// apps holds the master first plus every mirror, and appMap indexes only the mirrors by
	    /// peer id.
	    /// </summary>
	    readonly List<AppClient> apps = new List<AppClient>();
	    readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
	    /// <summary>
	    /// connected turns true when the master connect reply arrives; wait_connect stays true from
	    /// Begin until that reply, a failed connection, End or a disconnect.
	    /// </summary>
	    bool connected = false;
	    bool wait_connect = false;
		
	    private Func<MsgConnect, AppMirrorClient> _newAppMirror;

	    public static ServiceClient Singleton { get; } = new ServiceClient();

	    /// <summary>
	    /// Enumerates apps.
	    /// </summary>
	    /// <param name="func">Iterate function. Return false to stop.</param>
	    public void EnumerateApps(Func<AppClient, bool> func)
	    {
		    // func runs while the lock is held, so it must not wait on another thread that needs
		    // this client.
		    lock (this)
		    {
			    foreach (var app in apps)
			    {
				    if (!func(app))
					    return;
			    }
		    }
	    }


	    public bool IsConnected
	    {
		    get
		    {
			    lock (this)
			    {
				    // Connected means the master reply has arrived and the master has a Share app
				    // attached.
				    return connected && appMaster?.appShare != null;
			    }
		    }
	    }
	    
	    bool error_connect = false;
	    public bool IsErrorConnect { get { return error_connect; } }
	    
	    string error_message;
	    public string ErrorMessage { get { return error_message; } }


	    /// <summary>
	    /// Synchronous wait for IsConnected
	    /// </summary>
	    public bool WaitConnect(int defaultTimeoutSec = 30)
	    {
			//Sleeping is bad solution instead of semaphor however 
			//we need to wait the moment when the connection is losted
			int secTimeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			// A non-positive timeout allows one 10 ms pass; otherwise there are 100 passes per
			// second, so 30 seconds gives 3000 passes.
			int iterationCount = 1;
			if (secTimeout > 0)
				iterationCount = secTimeout * 100; //convert sec to mils, 10 mils for 1 iteration
		    for (int attempt = 0; attempt < iterationCount; ++attempt)
		    {
			    lock (this)
			    {
					// Stops early only when no connect is in flight and either the connection is
					// down or the Share app is present; while wait_connect is true it keeps
					// polling.
					if (!wait_connect)
				    {
					    if (!connected)
					    {
						    break;
					    }
					    if (appMaster?.appShare != null)
					    {
						    break;
					    }
				    }
			    }
			    Thread.Sleep(10);
		    }

		    return IsConnected;
	    }

	    /// <summary>
	    /// Return main interface of the app. 
	    /// Return null if the app is not connected or disconnect.
	    /// </summary>
	    /// <returns>App Interface.</returns>
	    public AppMirrorClient GetApp(int peer_id)
	    {
		    AppMirrorClient res;
		    // Read under the lock, like the other accessors of appMap. A missing peer yields
		    // null.
		    lock (this)
		    {
			    appMap.TryGetValue(peer_id, out res);
		    }
		    return res;
	    }


        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
	    {
		    // A message without a config or type yields null, and router_OnInputMsg then adds no
		    // mirror for it.
		    switch (msgConnect.config?.type)
		    {
			    case null: return null;
			    case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
			    case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
			    case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
			    case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
			    // Every CAD-type peer listed here gets the CAD mirror; any other unlisted type
			    // falls through to the plain AppMirrorClient.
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
		/// Must run before Begin: it sets appMaster, which Begin and the router handlers use, and
		/// subscribes those handlers.
		/// </summary>
		public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			this.appMaster = appMaster;

			if (newAppMirror == null)
			{
				_newAppMirror = NewAppMirror;
			}
			else
			{
				_newAppMirror = newAppMirror;
			}

			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			apps.Add(appMaster);
		}

		public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
		{
			var timeOut = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

			// If a connection is already up within the wait, success is reported at once and the
			// router is not touched.
			if (WaitConnect(timeOut))
            {
                result?.Invoke(true);
                return;
            }

			// Declared before assignment so the lambda can unsubscribe itself; it reports true
			// only for the first Share app that connects.
			Action<AppClient> connectOn = null;
			connectOn = (AppClient app) =>
			{
				if (app.config.type == AppType.Share)
				{
					appMaster.ActionOnConnected -= connectOn;
					result?.Invoke(true); ;
				}
			};

            Action<bool, string> onConnectionResult = (bool res, string res_message) =>
			{
				lock (this)
				{
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");

						var msg = new MsgConnect
						{
							config = appMaster.config,
							connect = true,
							master = true
						};

						msg.environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process);

                        // Type 63 is the same type that router_OnInputMsg treats as connect and
                        // disconnect control.
                        var b = new Router.Msg
						{
							buf = MsgConnect.SerializeToBytes(msg),
							type = 63
						};
						router.write(b);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}

					// When the service was not to be started, a failure leaves the error state
					// unchanged.
					if (res || tryStartService)
					{
						error_connect = !res;
						error_message = res_message;
					}
				}//lock
				
				// Outside the lock, success defers the result to connectOn, while failure reports
				// false immediately.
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
			lock (this)
			{
				// Set before the load starts, so WaitConnect keeps polling until the outcome
				// arrives.
				wait_connect = true;
				error_connect = false;
			}
			router.LoadServiceAndConnect(timeOut, tryStartService, onConnectionResult);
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

		void router_OnDisconnect()
		{
			List<AppClient> rmapps;
			// apps is snapshotted and reset to just the master under the lock, and notifications
			// go out after the lock is released.
			lock (this)
			{
				connected = false;
				wait_connect = false;
				rmapps = new List<AppClient>(apps);
				apps.Clear();
				apps.Add(appMaster);
				appMap.Clear();
			}

			// Each app in the snapshot is told about every app in the snapshot, the master
			// included.
			foreach (var rmapp in rmapps)
			foreach (var app in rmapps)
			{
                rmapp.OnDisconnected(app);
            }
		} // router_OnDisconnect
		

        void router_OnInputMsg(Router.Msg msg)
		{
			lock (this)
			{
				if (msg.type == 63)
				{
					var msgConnect = MsgConnect.Deserialize(msg.buf);
					if (msgConnect.master)
					{
                        // Only the first master connect reply counts; repeats while already
                        // connected are ignored.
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
						// Peer connect and disconnect messages that arrive before the master is
						// connected are dropped.
						if (connected)
						{
							if (msgConnect.connect)
							{
								// A repeated connect for a known router id is ignored.
								if (!appMap.ContainsKey(msgConnect.router_id))
								{
									var app = _newAppMirror(msgConnect);
									if (app != null)
									{
										apps.Add(app);
										appMap.Add(app.peer_id, app);
										appMaster.OnConnected(app);

										// An exception from OnStart is logged, so the mirror stays
										// registered and the handler finishes normally.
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
								AppMirrorClient app;
								// An unknown id is ignored; a known mirror is marked disconnected,
								// removed, notified itself, then announced to every remaining app
								// before OnEnd runs.
								if (appMap.TryGetValue(msgConnect.router_id, out app))
								{
									app.isConnected = false;
									apps.Remove(app);
									appMap.Remove(app.peer_id);
									app.OnDisconnected(app);
									foreach (var napp in apps)
									{
										napp.OnDisconnected(app);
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
						AppCommon dst;
						// Data goes to the master when addressed to its peer id, otherwise to a
						// known mirror, and it is delivered only when the sender is a known
						// mirror.
						if (msg.peer_id == appMaster.peer_id)
						{
							dst = appMaster;
						}
						else
						{
							AppMirrorClient dstr;
							if (!appMap.TryGetValue((int)msg.peer_id, out dstr)) return;
							dst = dstr;
						}

						AppMirrorClient src;
						if (appMap.TryGetValue((int)msg.src_peer_id, out src))
						{
							dst.OnInputMsg(src, msg);
						}
					}
				}
			}

		} // router_OnInputMsg

    }
}
