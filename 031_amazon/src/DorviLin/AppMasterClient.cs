/*
 * Acts as the local master app: it reports connection through the service router, keeps the share
 * mirror while one is connected, and routes online account actions to that mirror. When a share
 * mirror connects, its online events are forwarded to Web on the main thread. It also installs
 * delegates on Web and RevisionControl; each packs a MsgOnline, sends it as an RPC request to the
 * share mirror, and decodes the reply on the main thread. While the network base client is
 * connected, it also holds an rpcLockHostConnection lock on the share mirror.
 */
using System;
using System.Collections.Generic;
using ralveto;
using vim;
using amazon.lib;
using DorviLin;
using LitJson;
using Web = amazon.lib.Web;


namespace DorviLin
{
	public class AppMasterClient: AppClient
	{
		/// <summary>
		/// Set when a share mirror connects and cleared when it disconnects. The delegates below
		/// read it at call time, so they follow whichever mirror is current.
		/// </summary>
		public AppShareMirrorClient appShare;

		public System.Action<AppClient> ActionOnConnected;
		public override bool IsConnected
		{
			get
			{
				return ServiceClient.Singleton.router.IsConnected;
			}
		}

		/// <summary>
		/// Only AppShareMirrorClient connections are stored, but ActionOnConnected fires for every
		/// app.
		/// </summary>
		public virtual void OnConnected(AppClient app)
		{
			if (app is AppShareMirrorClient appShare_)
			{
				appShare = appShare_;
			}

			ActionOnConnected?.Invoke(app);
		}

		public override void OnDisconnected(AppClient app)
		{
			base.OnDisconnected(app);

			if (app is AppShareMirrorClient)
			{
				appShare = null;
			}
		}

		public AppMasterClient(AppConfig config) : base(-1, config)
		{ 
		}

		public override void RequestLogFiles(Action<List<string>> answer)
		{
			ralveto.Utils.LogHelper.RequestLogFiles(answer);
		}

#region WebShare
		/// <summary>
		/// Progress handle of the lock request held on the share mirror. It is cancelled and
		/// replaced on each reconnect, and cancelled when the connection is lost.
		/// </summary>
		ProgressAsyncInterface webShareOnlineConnectionLockProgress;
		protected void webShareOnlineOnConnected(AppClient app)
		{
			if (app is AppShareMirrorClient appShare_)
			{
				// Events are posted to MainThreadActions rather than applied in the handler, so
				// Web's shared online state changes only on the main thread.
				appShare_.eventOnOnline += (MsgOnline msgOnline) =>
				{
					vim.MainThreadActions.Add(() => Web.OnSharedOnlineState(msgOnline));
				};

				webShareOnlineStart();
			}
		}

		/// <summary>
		/// Asks the share mirror for its online state and applies the reply on the main thread.
		/// answer runs once a known state arrives or the request fails.
		/// </summary>
		public void webShareOnlineRequestState(System.Action answer)
		{
			appShare?.rpc.request("rpcRequestOnlineState", null, (RPC.Result res, byte[] data) =>
			{
				vim.MainThreadActions.Add(() =>
				{
					if (res == RPC.Result.Ok)
					{
						var msgState = MsgOnline.Deserialize(data);

						Web.OnSharedOnlineState(msgState);

						// if response Unknown - request status after 1 sec
						if (!Web.IsConnected.HasValue)
							vim.MainThreadActions.Add(1.0, () => webShareOnlineRequestState(answer));
						else
							answer();

					}
					else
						answer();
				});
			});
		}

		void webShareOnlineStart()
		{
			// Sends the current online message and casts the reply's res directly to Result. An
			// RPC failure becomes Result.RPCError.
			Web.sharedOnlineProxyDelegate = (Action<Result> answer) =>
			{
				MsgOnline msg = Web.ShareOnlineGetMsg(false);

				if (appShare != null)
				{
					appShare.rpc.request("rpcRequestOnlineProxy", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
					{
						MainThreadActions.Add(() =>
						{
							if (rpcRes != RPC.Result.Ok)
							{
								answer(Result.RPCError);
							}
							else
							{
								var resMsg = MsgOnline.Deserialize(data);
								answer((Result)resMsg.res);
							}
						});
					});
				}
			};

			Web.sharedOnlineForceUpdateDelegate = () =>
			{
				if (appShare != null)
				{
					appShare.rpc.action("rpcActionOnlineForceUpdate", null, appShare, false);
				}
			};


			// Region travels as LitJson text and is parsed back into a ServerNode only when the
			// reply carries one. The reply's key and method are handed to answer, and the 2fa
			// delegate below sends a key, code and method back.
			RevisionControl.sharedOnlineLogin2faDelegate = (string userName, char[] password, ServerNode region, bool rememberMy,
				 Action<ServerNode, string/*key*/, string/*method*/, ResultInfo> answer) =>
			{
				var msg = new MsgOnline();
				msg.email = userName;
				msg.pwd = new string(password);
				msg.remember_me = rememberMy;
				if (region != null)
					msg.region = JsonMapper.ToJson(region);

				if (appShare != null)
				{
					appShare.rpc.request("rpcRequestOnlineLogin2fa", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
					{
						MainThreadActions.Add(() =>
						{
							if (rpcRes != RPC.Result.Ok)
							{
								// On RPC failure, the region that was sent is returned with a null
								// key and method, and the RPC result name as the info text.
								answer(region, null, null, new ResultInfo(Result.RPCError, rpcRes.ToString()));
							}
							else
							{
								var resMsg = MsgOnline.Deserialize(data);
								ServerNode resRegion = null;
								if (resMsg.region != null)
									resRegion = JsonMapper.ToObject<ServerNode>(resMsg.region);

								var resInfo = new ResultInfo((Result)resMsg.res, resMsg.res_info);

								answer(resRegion, resMsg.key, resMsg.method, resInfo);
							}
						});
					});
				}
			};

			RevisionControl.sharedOnline2faDelegate = (string userName, ServerNode region, bool rememberMy,
				string key, string code, string method,
				Action<ResultInfo> answer) =>
			{
				var msg = new MsgOnline();
				msg.email = userName;
				msg.remember_me = rememberMy;
				if (region != null)
					msg.region = JsonMapper.ToJson(region);
				msg.key = key;
				msg.code = code;
				msg.method = method;

				if (appShare != null)
				{
					appShare.rpc.request("rpcRequestOnline2fa", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
					{
						MainThreadActions.Add(() =>
						{
							if (rpcRes != RPC.Result.Ok)
							{
								answer(new ResultInfo(Result.RPCError, rpcRes.ToString()));
							}
							else
							{
								var resMsg = MsgOnline.Deserialize(data);

								var resInfo = new ResultInfo((Result)resMsg.res, resMsg.res_info);

								answer(resInfo);
							}
						});
					});
				}
			};

			RevisionControl.sharedOnlineLogoutDelegate = (Action<ResultInfo> answer) =>
			{
				MsgOnline msg = Web.ShareOnlineGetMsg(false);

				if (appShare != null)
				{
					appShare.rpc.request("rpcRequestOnlineLogout", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
					{
						MainThreadActions.Add(() =>
						{
							if (rpcRes != RPC.Result.Ok)
							{
								answer(new ResultInfo(Result.RPCError, rpcRes.ToString()));
							}
							else
							{
								var resMsg = MsgOnline.Deserialize(data);

								answer(new ResultInfo((Result)resMsg.res, resMsg.res_info));
							}
						});
					});
				}
			};

			// ticket must be non-null, because its Value and Temporary are read before anything is
			// sent.
			RevisionControl.sharedOnlineSSODelegate = (ServerNode region, string email,
				ITicket ticket, Action<ResultInfo> answer) =>
			{
				var msg = new MsgOnline();
				msg.email = email;
				if (region != null)
					msg.region = JsonMapper.ToJson(region);
				msg.ticket = ticket.Value;
				msg.ticket_temporary = ticket.Temporary;

				if (appShare != null)
				{
					appShare.rpc.request("rpcRequestOnlineSSO", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
					{
						MainThreadActions.Add(() =>
						{
							if (rpcRes != RPC.Result.Ok)
							{
								answer(new ResultInfo(Result.RPCError, rpcRes.ToString()));
							}
							else
							{
								var resMsg = MsgOnline.Deserialize(data);

								var resInfo = new ResultInfo((Result)resMsg.res, resMsg.res_info);

								answer(resInfo);
							}
						});
					});
				}
			};

			RevisionControl.sharedOnlineLoginFinishDelegate = (Action<ResultInfo> answer) =>
			{
				MsgOnline msg = Web.ShareOnlineGetMsg(false);

				appShare?.rpc.request("rpcRequestOnlineLoginFinish", MsgOnline.SerializeToBytes(msg), (RPC.Result rpcRes, byte[] data) =>
				{
					MainThreadActions.Add(() =>
					{
						if (rpcRes != RPC.Result.Ok)
						{
							answer(new ResultInfo(Result.RPCError, rpcRes.ToString()));
						}
						else
						{
							var resMsg = MsgOnline.Deserialize(data);

							answer(new ResultInfo((Result)resMsg.res, resMsg.res_info));
						}
					});
				});
			};

			Web.sharedOnlineForceCheckTicketDelegate = () =>
			{
				appShare?.rpc.action("rpcActionOnlineForceCheckTicket", null, appShare, false);
			};



			// Handlers are attached only if the network base client instance exists when this
			// runs.
			if (amazon.lib.Notifier.NetworkBaseClient.Instance != null)
			{
				amazon.lib.Notifier.NetworkBaseClient.Instance.OnConnectEstablished += () =>
				{
					// Cancelling the previous lock first keeps at most one lock request
					// outstanding across reconnects.
					if (webShareOnlineConnectionLockProgress != null)
					{
						webShareOnlineConnectionLockProgress.CancelRequest();
						webShareOnlineConnectionLockProgress = null;
					}

					// The reply callback is empty. The lock is kept only through the returned
					// progress handle, which is what later gets cancelled.
					if (appShare != null)
						webShareOnlineConnectionLockProgress = appShare.rpc.requestLock("rpcLockHostConnection", null, (res) =>
						{
						});

				};

				amazon.lib.Notifier.NetworkBaseClient.Instance.OnConnectLost += () =>
				{
					if (webShareOnlineConnectionLockProgress != null)
					{
						webShareOnlineConnectionLockProgress.CancelRequest();
						webShareOnlineConnectionLockProgress = null;
					}
				};
			}
		}
#endregion
	}
}
