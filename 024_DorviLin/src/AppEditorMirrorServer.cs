/*
 * Server-side mirror of an editor app, adding nothing to AppMirrorServer.
 */
using static DorviLin.Router;
using static DorviLin.RouterServer;

namespace DorviLin
{
    public class AppEditorMirrorServer : AppMirrorServer
    {
        public AppEditorMirrorServer(Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
