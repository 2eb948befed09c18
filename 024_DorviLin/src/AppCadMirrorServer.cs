/*
 * Server-side mirror of a CAD app: it tracks which document and model the CAD side reports as
 * active, and relays that state and CAD-originated requests to other apps. OnInputMsg parses
 * incoming notifications and updates the shared documentActive/modelActive pair through
 * onDocumentActive. OnReplicated pushes that pair to the app it is replicated to. Most rpcRequest
 * handlers ask the shared app to launch or reuse the service GUI, forward the request under the
 * same name with a PeerID attached, and pass the GUI's reply back. Launching and closing a CAD app
 * go straight to the shared app instead.
 */
using System;
using vim;
using static DorviLin.Router;
using static DorviLin.RouterServer;

namespace DorviLin
{
    public class AppCadMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// Null or empty means no active document, and OnReplicated then sends nothing.
        /// </summary>
        public string documentActive;
		public string modelActive;

        /// <summary>
        /// The pair is replaced only when the document name changes, so a new model name arriving
        /// with the same document name is ignored. Example: with "a" and model "m1" active, ("a",
        /// "m2") leaves "m1" in place.
        /// </summary>
        void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            if (!String.Equals(this.documentActive, documentActive))
            {
                this.documentActive = documentActive;
                this.modelActive = modelActive;
            }
        }

		public override void OnReplicated(AppServer to)
        {
            // Base replication runs first, then the current active document is posted to the new
            // app.
            base.OnReplicated(to);
            if (!String.IsNullOrEmpty(documentActive)) // avoid sending doc=NULL
            {
                Post(SMarkerApi.SerializeToBytes(new SMarkerApi
                {
                    code = SMarkerApi.Code.NCODE_DOCUMENT_ACTIVE,
                    file_name = documentActive,
                    model_name = modelActive,
                    result = 0,
                }), 0, to);
            }
        }

        public override void OnInputMsg(AppCommon from, Msg msg)
        {
            base.OnInputMsg(from, msg);
            // Only messages whose low six type bits are all zero are parsed as SMarkerApi
            // payloads; every other message gets only the base handling.
            if ((msg.type & 63) == 0)
            {
                // A payload that fails to deserialize, or any exception in the cases below, is
                // logged here and does not propagate to the caller.
                try
                {
                    var data = SMarkerApi.Deserialize(msg.buf);
                    switch (data.code)
                    {
                        case SMarkerApi.Code.NCODE_DOCUMENT_ACTIVE:
                            onDocumentActive(data.file_name, data.model_name, false);
                            break;

                        // A rename counts only when it renames the active document. Example: with
                        // "a" active, renaming "a" to "b" makes "b" active, while renaming any
                        // other file is ignored.
                        case SMarkerApi.Code.NCODE_DOCUMENT_RENAME:
                            // front app - 'renamed = documentActive (active)' 
                            if (String.Equals(documentActive, data.file_name_prev))
                            {
                                onDocumentActive(data.file_name, data.model_name, true);
                            }
                            break;

                        case SMarkerApi.Code.NCODE_DOCUMENT_CLOSE:
                            // front app - 'closed = documentActive (active)' 
                            if (String.Equals(documentActive, data.file_name))
                            {
                                // Closing the active document clears both names, so later
                                // OnReplicated calls stop announcing a document.
                                onDocumentActive(null, null, false);
                            }
                            break;

                        default:
                            break;
                    }
                }
                catch(Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
        }

		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// LaunchServiceGUI hands back the GUI app, or null when none is available; in that
			// case the caller gets a null answer instead of a relayed reply.
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null)
				{
					answer(null);
					return;
				}

				var msg = MsgArg.Deserialize(data);
				// The forwarded message is rebuilt rather than passed through: asInt is replaced
				// by this mirror's PeerID, while asUInt64, asBool and asStrings are copied from
				// the request.
				appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64()
					{
						val = msg.asUInt64.val,
					},
                    asBool = new MsgArgBool() // "show_buttons"
                    {
                        val = msg.asBool.val,
                    },
					asInt = new MsgArgInt()
					{
						val = this.PeerID,
					},
					asStrings = msg.asStrings,
				}),
				(res, _data) =>
				{
					// The GUI's reply bytes are relayed unchanged, and the result code is not
					// inspected.
					answer(_data);
				});
			});
		}

		/// <summary>
		/// Same relay as rpcRequestExport, but only asUInt64 and this mirror's PeerID are
		/// forwarded.
		/// </summary>
		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null)
				{
					answer(null);
					return;
				}

				var msg = MsgArg.Deserialize(data);
				appGUI.rpc.request("rpcRequestProjectLink", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64()
					{
						val = msg.asUInt64.val,
					},
					asInt = new MsgArgInt()
					{
						val = this.PeerID,
					},
				}),
				(res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null)
				{
					answer(null);
					return;
				}

				var msg = MsgArg.Deserialize(data);
				appGUI.rpc.request("rpcRequestExportClashes", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64() // evvirel_user_id
					{
						val = msg.asUInt64.val,
					},
					asInt = new MsgArgInt()
					{
						val = this.PeerID,
					},
				}),
				(res, _data) =>
				{
					answer(_data);
				});
			});
		}

		/// <summary>
		/// Same relay pattern; when the caller sends no asBool, the forwarded flag defaults to
		/// true.
		/// </summary>
		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null)
				{
					answer(null);
					return;
				}

				var msg = MsgArg.Deserialize(data);
				appGUI.rpc.request("rpcRequestLinkViewer", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64() // evvirel_user_id
					{
						val = msg.asUInt64.val,
					},
					asInt = new MsgArgInt()
					{
						val = this.PeerID,
					},
					asBool = new MsgArgBool() // designer_mode
					{
						val = msg.asBool?.val ?? true,
					},
				}),
				(res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null)
				{
					answer(null);
					return;
				}

				var msg = MsgArg.Deserialize(data);
				appGUI.rpc.request("rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg()
                {
                    asUInt64 = new MsgArgUInt64() // CadDocumentData.evvirel_user_id
                    {
                        val = msg.asUInt64.val,
                    },
                    asInt = new MsgArgInt()
                    {
                        val = this.PeerID,
                    },
                }),
				(res, _data) =>
				{
					answer(_data);
				});
			});
		}

		/// <summary>
		/// Expects at least two strings: the file path, then the version code. A third string, if
		/// present, is the user-defined folder, and a missing asBool means the launch does not wait
		/// for ready.
		/// </summary>
		public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var msg = MsgArg.Deserialize(data);
			var cadFilePath = msg.asStrings.list[0];
			var cadVersionCode = msg.asStrings.list[1];
			var waitForReady = false;
			if (msg.asBool != null)
				waitForReady = msg.asBool.val;
			string userDefFolder = null;
			if (msg.asStrings.list.Count > 2)
				userDefFolder = msg.asStrings.list[2];

			ServiceServer.Singleton.appShare.LaunchCad(cadFilePath, cadVersionCode, userDefFolder,
				waitForReady, /*onLaunched*/ (appCad) =>
				{
					// -1 tells the caller no CAD app was obtained; otherwise the answer is that
					// app's PeerID.
					if (appCad == null)
					{
						answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
						return;
					}
					answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appCad.PeerID }));
				});
		}

		/// <summary>
		/// Closes the first registered app whose PeerID matches the given id. An unknown id does
		/// nothing, and because this is an action, no reply is sent.
		/// </summary>
		public void rpcActionCloseCad(AppCommon from, byte[] data)
		{
			var msg = MsgArg.Deserialize(data);
			int cad_peer_id = msg.asInt.val;

			foreach (var app in ServiceServer.Singleton.apps)
			{
				if (app.PeerID == cad_peer_id)
				{
					ServiceServer.Singleton.appShare.CloseAppProcess(app);
					return;
				}
			}
		}

		public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
		{
            // Unlike the other GUI relays, this passes the caller's PeerID (from), not this
            // mirror's, to rpcPreviewInit. Once that call returns, it answers with the GUI's own
            // PeerID, whatever the reply was.
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appPG) =>
            {
				if (appPG == null)
				{
					answer(null);
					return;
				}

				appPG.rpc.request("rpcPreviewInit", MsgArgInt.SerializeToBytes(new MsgArgInt()
				{
					val = from.PeerID,
				}),
				(res, _data) =>
				{
					answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appPG.PeerID }));
				});
			});
        }

		public AppCadMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
