/*
 * Keeps a service-wide list of app objects on top of RouterServer. Begin hooks the router events,
 * starts the router and registers the share master on slot 0. A connect frame creates an app by
 * its type, confirms the peer's slot and introduces the peer and the registered apps to one
 * another. Other frames go to the app on the slot named in peer_id, and a disconnect undoes the
 * introductions. The handlers run on router reader threads under lock(Singleton).
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Security.Principal;

namespace DorviLin {
	public class ServiceServer {

		public AppShareMasterServer appShare;

		public List<AppServer> apps = new List<AppServer>();
		public RouterServer router = new RouterServer();

		static ServiceServer singleton = new ServiceServer();

		public static ServiceServer Singleton {
			get {
				return singleton;
			}
		}
		/// <summary>
		/// Delay passed to MainThreadActions.Add before stopService runs.
		/// </summary>
		const double TIEMOUT_ACTIVE_SERVICE = 120;
		Action actionStopService = null;

		/// <summary>
		/// Counts registered apps that are not AppCadMirrorServer. A count of 1 is what lets the
		/// service stop.
		/// </summary>
		int		appsActive() {
			lock (Singleton) {
				int cnt = 0;
				foreach (var app in apps)
					if (app as AppCadMirrorServer == null)
						cnt++;
				return cnt;
			}

		}
		/// <summary>
		/// Runs after the delay and checks the count again. The exit itself is posted to the WPF
		/// dispatcher.
		/// </summary>
		void		stopService() {
			if (appsActive() == 1) {
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action( () => {
					(Application.Current as App).OnServerExit(0);
				} ));
			}
		}

		/// <summary>
		/// Arms the delayed stop at most once while the count is 1 and cancels it when the count
		/// changes, so repeated calls do not stack timers.
		/// </summary>
		public void checkStopService() {
			if(appsActive() == 1) {
				if (actionStopService == null) {
					actionStopService = stopService;
					vim.MainThreadActions.Add(TIEMOUT_ACTIVE_SERVICE, actionStopService);
				}
			} else {
				if (actionStopService != null) {
					vim.MainThreadActions.Rem(actionStopService);
					actionStopService = null;
				}
			}
		}

		/// <summary>
		/// Handlers are attached before Start so no router event is missed. The share master is
		/// bound to slot 0, made by Start, before the first stop check.
		/// </summary>
		public bool Begin() {
			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;

			if(!router.Start()) {
				SLog.Error("DorviLin not started");
				return false;
			}

			lock(Singleton) {
				appShare = new AppShareMasterServer(router.peers[0]);
				router.peers[0].app = appShare;
				apps.Add(appShare);
			}

			checkStopService();
			return true;
		}

		public void End() {
			router.Stop();
			router = null;
		}

		/// <summary>
		/// Only peers that finished the connect handshake have an app. Each remaining mirror and
		/// the share master get a connect=false frame naming the departed slot. Then the departed
		/// app and each remaining one get OnDisconnected.
		/// </summary>
		void router_OnDisconnect(RouterServer.Peer peer) {
			lock (Singleton) {
				if (peer.app != null) {
					apps.Remove(peer.app);
				
					var msg = new MsgConnect();
					msg.config = peer.app.config;
					msg.router_id = peer.ID;
					msg.connect = false;
					msg.master = false;

					var buf = MsgConnect.SerializeToBytes(msg);

					var rmsg = new Router.Msg();
					rmsg.buf = buf;
					rmsg.peer_id = peer.ID;
					rmsg.dest_peer_id = peer.ID;
					rmsg.type = Router.MSG_CONNECT;

					foreach (var app in apps) {
						if (app as AppMirrorServer != null) {
							(app as AppMirrorServer).peer.write(rmsg);
						}
						else if (app as AppShareMasterServer != null) {
							(app as AppShareMasterServer).peer.write(rmsg);
						}
					}

					peer.app.OnDisconnected(peer.app);
					foreach (var app in apps)
						app.OnDisconnected(peer.app);

					try {
						(peer.app as AppMirrorServer).OnEnd();
					}
					catch (Exception e) {
						SLog.Error("{0}", e.ToString());
					}

					SLog.Write("App {0} disconnected", peer.app.config.type.ToString());
					checkStopService();
				}
			}
		}

		/// <summary>
		/// Maps the announced type to an app class. A null config or AppType.None yields null,
		/// which leaves the peer without an app and without a reply. Unlisted types get the base
		/// AppMirrorServer.
		/// </summary>
		AppMirrorServer newAppMirror(RouterServer.Peer peer, MsgConnect msgConnect) {
			if(msgConnect.config != null) {
				switch((AppType)msgConnect.config.type) {
					//облачный клиент
					case AppType.None: {
						return null;
					}
					case AppType.ShareGUIClient: {
						return new AppShareGUIMirrorServer(peer, msgConnect.config);
					}
					//консольная версия: просмотр и миграция
					case AppType.ShareConsoleClient: {
						return new AppConsoleMirrorServer(peer, msgConnect.config);
					}

					//просмотр
					case AppType.AppBackground: {
						return new AppViewerMirrorServer(peer, msgConnect.config);
					}

					//редактирование
					case AppType.AppEditor: {
						return new AppEditorMirrorServer(peer, msgConnect.config);

					}

					//модели
					case AppType.AppCadNavisworks:
					case AppType.AppCadRevit:
					case AppType.AppCadRhino:
					case AppType.AppCadTekla:
					case AppType.AppCadZw:
					case AppType.AppCadArchicad:
					case AppType.AppCadPlaner5d:
					case AppType.AppCadBim360:
					case AppType.AppCadBimx:
					case AppType.AppCadEde:
					case AppType.AppCadGsa:
					case AppType.AppCadSketchUp:
					case AppType.AppCadAutoCad:
					case AppType.AppCadFbx:
					case AppType.AppCadDgn:
					case AppType.AppCadSpeckle:
					case AppType.AppCad3ds: {
						return new AppCadMirrorServer(peer, msgConnect.config);
					}
					//задел на будущее
					default: {
						return new AppMirrorServer(peer, msgConnect.config);
					}
				}
			}
			return null;
		}

		void router_OnInputMsg(RouterServer.Peer peer, Router.Msg msg) {
			lock (Singleton) {
				if (msg.type == Router.MSG_CONNECT) {
					var mvc = MsgConnect.Deserialize(msg.buf);
					// Only a first master connect from a peer is accepted; repeats after the peer
					// has an app are ignored.
					if (mvc.master && mvc.connect && peer.app == null) {
						var newApp = newAppMirror(peer, mvc);
						if (newApp != null) {
							peer.app = newApp;
							var msgConnect = new MsgConnect();
							msgConnect.config = mvc.config;
							msgConnect.router_id = peer.ID;
							msgConnect.connect = true;
							msgConnect.master = true;

							var rmsg = new Router.Msg();
							rmsg.buf = MsgConnect.SerializeToBytes(msgConnect);
							rmsg.peer_id = peer.ID;
							rmsg.dest_peer_id = peer.ID;
							rmsg.type = Router.MSG_CONNECT;

							// Tells the newcomer its own slot, with master=true.
							peer.write(rmsg);


							// The same record with master=false announces the newcomer to each
							// registered app's peer, and each app's own record goes back to the
							// newcomer.
							msgConnect.master = false;

							rmsg = new Router.Msg();
							rmsg.buf = MsgConnect.SerializeToBytes(msgConnect);
							rmsg.type = Router.MSG_CONNECT;
							rmsg.peer_id = peer.ID;

							foreach (var app in apps) {
								RouterServer.Peer p = null;
								var appMirror = app as AppMirrorServer;
								var appShare = app as AppShareMasterServer;
								if (appMirror != null)
									p = appMirror.peer;
								else if (appShare != null)
									p = appShare.peer;
								p.write(rmsg);

								var msgConnectX = new MsgConnect();
								msgConnectX.config = p.app.config;
								msgConnectX.router_id = p.ID;
								msgConnectX.connect = true;
								msgConnectX.master = false;

								var rmsgX = new Router.Msg();
								rmsgX.buf = MsgConnect.SerializeToBytes(msgConnectX);
								rmsgX.peer_id = p.ID;
								rmsgX.type = Router.MSG_CONNECT;


								peer.write(rmsgX);


								if (appMirror != null)
									appMirror.OnReplicated(peer.app);
								else if (appShare != null)
									appShare.OnReplicated(peer.app);
							}
							// Added only after the loop, so the newcomer is not announced to
							// itself.
							apps.Add(newApp);

							try {
								newApp.OnStart();
							}
							catch (Exception e) {
								SLog.Error("{0}", e.ToString());
							}

							SLog.Write("App {0} connected, counter: '{1}'", newApp.config.type.ToString(), mvc.environment);
							// appShare here is the field set in Begin, not the loop local.
							appShare.OnConnected(newApp, mvc.environment);
							checkStopService();
						}
					}
				}
				else {
					// peer_id in the frame picks the receiving app, and src_peer_id, set by the
					// router, picks the sending one. The frame is dropped unless both slots have
					// apps.
					var dest_peer = router.peers[msg.peer_id];
					var src_peer = router.peers[msg.src_peer_id];

					if (dest_peer?.app != null) {
						if (src_peer?.app != null) {
							dest_peer.app.OnInputMsg(src_peer.app, msg);
						}
					}
				}
			}
		}		
	}
}
