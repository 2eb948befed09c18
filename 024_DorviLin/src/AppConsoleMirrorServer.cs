/*
 * Server-side mirror of a console app that streams the service log to it. On start it subscribes
 * to new SLog messages and sends the whole existing log, then forwards each later message through
 * the rpcOnLog action until OnEnd unsubscribes.
 */
using System.Collections.Generic;
using static DorviLin.Router;
using static DorviLin.RouterServer;

namespace DorviLin
{
    public class AppConsoleMirrorServer : AppMirrorServer
    {
        public AppConsoleMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }

        public void rpcOnExitService(AppCommon from, byte[] data)
        {
            // Queued onto the main thread because the WPF Application object belongs to the UI
            // thread.
            vim.MainThreadActions.Add(() =>
			{
				var app = System.Windows.Application.Current as DorviLin.App;
				app.OnServerExit(-1);
			});
        }

		void OnMsg(string logMsg)
		{
			var msgStrings = new MsgStrings
			{
				list = new List<string>()
				{
					logMsg,
				},
			};
			rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msgStrings));
		}

		public override void OnStart()
		{
			SLog.OnMsg += OnMsg;

			var msgStrings = new MsgStrings
			{
				list = SLog.GetLog(),
			};
			rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msgStrings));
		}

		public override void OnEnd()
		{
			SLog.OnMsg -= OnMsg;
		}
	}
}
