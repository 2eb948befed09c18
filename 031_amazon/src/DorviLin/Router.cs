namespace DorviLin
{
    /// <summary>
    /// Base of RouterClient and RouterServer: the pipe name and the frame layout they share.
    /// A frame is an 8-byte header (type, peer_id, src_peer_id, dest_peer_id, 31-bit length) and a body.
    /// </summary>
    public abstract class Router
    {
        /// <summary>
        /// Type bit: the frame is for the service itself when dest_peer_id is 0.
        /// </summary>
        public const int MSG_SERVER = 0x80;
        /// <summary>
        /// Type bit: the frame goes to every peer except the sender.
        /// </summary>
        public const int MSG_MIRROR_ALL = 0x40;
        /// <summary>
        /// Connect and disconnect notices (MsgConnect).
        /// </summary>
        public const int MSG_CONNECT = 63;

        public static class MsgType
        {
            public const int Connect = MSG_CONNECT;
            public const int SAME_SIDE = MSG_MIRROR_ALL;
        }

        public enum EMsgType
        {
            Connect = MSG_CONNECT,
        }

        public static class Address
        {
            /// <summary>
            /// Frame types in the low six bits; 0 carries the app's own data (SMarkerApi, MsgViewer).
            /// </summary>
            public enum Type
            {
                Data = 0,
                RPC = 1,
            }
        }

        public struct Msg
        {
            public int type;
            public byte peer_id;
            public byte src_peer_id;
            public byte dest_peer_id;
            public byte[] buf;

            public enum Type
            {
                data = Address.Type.Data,
                rpc = Address.Type.RPC,
            }
        }

        protected static string _PIPE_NAME;

        /// <summary>
        /// One service per Windows user: the user name is part of the pipe name.
        /// </summary>
        public static string PIPE_NAME
        {
            get
            {
                if (_PIPE_NAME == null)
                    _PIPE_NAME = "DorviLin_" + System.Environment.UserName;
                return _PIPE_NAME;
            }
        }
    }
}
