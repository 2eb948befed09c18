/*
 * Base for clients that stand for a remote peer, with empty OnStart and OnEnd hooks for
 * subclasses.
 */
namespace DorviLin
{
    public class AppMirrorClient : AppClient
    {
        virtual public void OnStart()
        {
        }
        virtual public void OnEnd()
        {
        }

        public AppMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
