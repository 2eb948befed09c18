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
        public AppViewerMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
