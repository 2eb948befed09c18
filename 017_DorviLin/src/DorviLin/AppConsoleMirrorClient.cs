/*
 * Streams the local log to a console peer through the rpcOnLog call. OnStart subscribes to new
 * lines, which are then sent one at a time, and also sends the existing log as one batch; OnEnd
 * unsubscribes.
 */
using System.Collections.Generic;

namespace DorviLin
{
    public class AppConsoleMirrorClient : AppMirrorClient
    {
        void OnMsg(string logMsg)
        {
            var msg = new MsgStrings() { list = new List<string>() { logMsg }};
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg));
        }

        override public void OnStart()
        {
            SLog.OnMsg += OnMsg;

            var msg = new MsgStrings() { list = SLog.GetLog() };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg));
        }

        override public void OnEnd()
        {
            SLog.OnMsg -= OnMsg;
        }

        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
