using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorviLin
{
    /// <summary>
    /// Base of every app the router links: the masters and mirrors on the client side (AppClient)
    /// and the apps inside the service (AppServer). It posts frames and passes RPC frames to its rpc.
    /// </summary>
    public abstract class AppCommon
    {
		/// <summary>Writes a line to the service log about this app (009's viewer.log).</summary>
		public void log(string format, params object[] args)
		{
			SLog.Write(string.Format("[{0}] ", GetType().Name) + string.Format(format, args));
		}

        public const string regValueLocation = "Location";

        public AppConfig config;
        public readonly RPC rpc;

        public abstract int PeerID { get; }
        /// <summary>The GUI's (009) name of PeerID.</summary>
        public int peerId => PeerID;
        public abstract bool IsConnected { get; }
        public abstract AppCommon AppMaster { get; }

        protected AppCommon(AppConfig config)
        {
            this.config = config;
            rpc = new RPC(this);
        }

        public virtual void Post(Router.Msg msg)
        {
        }

        /// <summary>
        /// Sends to one app, or with to == null to every other peer; the service's own app gets
        /// such a broadcast only when includeServerMirror is set.
        /// </summary>
        public void Post(byte[] data, int type, AppCommon to = null, bool includeServerMirror = false)
        {
            if (to != null)
            {
                Post(new Router.Msg { type = type, buf = data, dest_peer_id = (byte)to.PeerID });
                return;
            }
            Post(new Router.Msg { type = type | Router.MSG_MIRROR_ALL, buf = data, dest_peer_id = includeServerMirror ? (byte)0 : byte.MaxValue });
        }

        public void PostBroadcast(byte[] data, int type = (int)Router.Address.Type.Data)
        {
            Post(data, type, null, true);
        }

        /// <summary>
        /// A frame is handled on this side when it is addressed to this process's master, or when
        /// it is a broadcast that reaches this process.
        /// </summary>
        protected bool IsForThisSide(Router.Msg msg)
        {
            var master = AppMaster;
            int masterId = master != null ? master.PeerID : PeerID;
            if (msg.dest_peer_id == masterId)
                return true;
            return (msg.type & Router.MSG_MIRROR_ALL) != 0 && masterId != 0;
        }

        /// <summary>
        /// RPC frames go to this app's rpc, which finds the method by name on this app.
        /// </summary>
        public virtual void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            if ((msg.type & 63) != (int)Router.Address.Type.RPC)
                return;
            if (!IsForThisSide(msg))
                return;
            var msgRPC = MsgRPC.Deserialize(msg.buf);
            rpc.OnInputMsgRPC(from, msg, msgRPC);
        }

        public virtual void RequestLogFiles(Action<List<string>> answer)
        {
            answer(new List<string>());
        }

        public void rpcRequestLogFiles(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            RequestLogFiles(list => answer(MsgStrings.SerializeToBytes(new MsgStrings { list = list })));
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void Windows_SetForegroundWindow(ulong hwnd)
        {
            if (hwnd == 0)
                return;
            try
            {
                SetForegroundWindow(new IntPtr((long)hwnd));
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.Message);
            }
        }
    }
}
