using System;
using static DorviLin.RouterServer;

namespace DorviLin
{
    /// <summary>
    /// The service's side of a connected client: ServiceServer makes one per peer (newAppMirror),
    /// starts it once connected, tells it of every app that joins later and ends it on disconnect.
    /// </summary>
    public class AppMirrorServer : AppServer
    {
        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }

        public virtual void OnReplicated(AppServer to)
        {
        }

        public AppMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }

    /// <summary>
    /// Mirror of the viewer; it keeps the viewer as its own type.
    /// </summary>
    public class AppViewerMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// The viewer's uploader (its syncs, uploads, web requests and sockets) is the service GUI: it is launched as for
        /// a CAD's request and its peer id answered, -1 when it did not join; the viewer then asks it to start as the
        /// uploader.
        /// </summary>
        public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = appGUI?.PeerID ?? -1 } }));
            });
        }

        public AppViewerMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
