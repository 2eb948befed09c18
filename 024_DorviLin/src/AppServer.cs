/*
 * Server-side base for a connected app: it ties the app to a router Peer and routes outgoing
 * messages either to every peer or to one destination peer.
 */
using vim;
using static DorviLin.Router;
using static DorviLin.RouterServer;

namespace DorviLin
{
    public class AppServer : AppCommon
    {
        public Peer peer;

		public override int PeerID => peer?.ID ?? -1;

        public override bool IsConnected => peer?.connected ?? false;

		public override AppCommon AppMaster => ServiceServer.Singleton.appShare;

        public override void Post(Msg msg)
        {
            msg.peer_id = (byte)PeerID;
            // SAME_SIDE messages go to every non-null peer from index 1 on, so slot 0 is skipped.
            // Any other message goes only to the peer at dest_peer_id, and a missing destination
            // drops it without error.
            if((msg.type & (int)MsgType.SAME_SIDE) != 0)
            {
                var peers = ServiceServer.Singleton.router.peers;
                for (int i = 1; i < peers.Length; i++)
                {
                    var peer = peers[i];
                    if (peer != null)
                        peer.write(msg);
                }
            }
            else
            {
                Peer dest = ServiceServer.Singleton.router.peers[msg.dest_peer_id];
                if (dest != null)
                    dest.write(msg);
            }
        }

        public virtual void OnDisconnected(AppServer app)
        {
			rpc.OnDisconnected(app);
        }

        public AppServer(Peer peer, AppConfig config) : base(config)
        {
            this.peer = peer;
        }
    }
}
