/*
 * Server-side mirror of the shared GUI app, answering its requests to launch an editor, a viewer
 * or a CAD app, and to close a CAD app. Each launch goes through the shared app and answers with
 * the launched app's PeerID. The answer is -1 when the launch yields no app or, for the viewer,
 * when the request cannot be parsed.
 */
using System;
using ralveto;
using static DorviLin.Router;
using static DorviLin.RouterServer;

namespace DorviLin
{
    public class AppShareGUIMirrorServer : AppMirrorServer
    {
        public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchEditor(MsgArg.Deserialize(data).asString,
                (appEditor) =>
                {
                    if (appEditor == null)
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    else
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appEditor.PeerID }));
                });
        }

		/// <summary>
		/// The message holds the bucket name, the file path and an optional viewer argument, in that order.
		/// </summary>
		public void rpcRequestLaunchViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ProjectReference projectRef = null;
			string viewUuid = null;
			// Parsing errors, such as fewer than two strings, are logged and answered with -1
			// before any launch is attempted; a third string, if present, is passed on as
			// viewUuid.
			try
			{
				var msg = MsgStrings.Deserialize(data);
				projectRef = new ProjectReference(bucket_name: msg.list[0], file_path: msg.list[1]);
				if(msg.list.Count > 2)
				{
					viewUuid = msg.list[2];
				}
            }
			catch(Exception e)
			{
				SLog.Write(e.ToString());

                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                return;
            }

			ServiceServer.Singleton.appShare.LaunchViewer(projectRef, viewUuid,
                (appViewer) =>
                {
                    if (appViewer == null)
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    else
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appViewer.PeerID }));
                });
        }

		/// <summary>
		/// Unlike the CAD mirror's version, only the file path is required here. A missing version
		/// code or folder becomes null, and a missing asBool means the launch does not wait for
		/// ready.
		/// </summary>
		public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var msg = MsgArg.Deserialize(data);
			var cadFilePath = msg.asStrings.list[0];
			var cadVersionCode = msg.asStrings.list.Count > 1 ? msg.asStrings.list[1] : null;
			var userDefFolder = msg.asStrings.list.Count > 2 ? msg.asStrings.list[2] : null;
			var waitForReady = msg.asBool?.val ?? false;

			ServiceServer.Singleton.appShare.LaunchCad(cadFilePath, cadVersionCode,
				userDefFolder,
				waitForReady, /*onLaunched*/ (appCad) =>
				{
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appCad?.PeerID ?? -1 }));
                });
        }

		public void rpcActionCloseCad(AppCommon from, byte[] data)
        {
			var msg = MsgArg.Deserialize(data);
			int cad_peer_id = msg.asInt.val;
			
			// Same lookup as in the CAD mirror: the first app with a matching PeerID is closed,
			// and an unknown id does nothing.
			foreach(var app in ServiceServer.Singleton.apps)
            {
				if(app.PeerID == cad_peer_id)
                {
					ServiceServer.Singleton.appShare.CloseAppProcess(app);
					return;
				}
            }
        }

		public AppShareGUIMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
