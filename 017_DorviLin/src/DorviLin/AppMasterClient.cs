/*
 * Base client for the local master application, created with peer id -1, whose connection state
 * comes from the shared router.
 */
using System;
using System.Net.NetworkInformation;

namespace DorviLin
{
    public class AppMasterClient : AppClient
    {
        public override bool IsConnected { get { return ServiceClient.Singleton.router.IsConnected; } }
        public virtual void OnConnected(AppClient app)
        {
            // The share mirror is stored in appShare before the optional callback runs, so the
            // callback can already reach it.
            if (app is AppShareMirrorClient)
            {
                appShare = (AppShareMirrorClient)app;
            }

            if(ActionOnConnected != null)
            {
                ActionOnConnected(app);
            }
        }
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);

            // appShare is cleared whichever share mirror instance disconnects.
            if (app is AppShareMirrorClient)
            {
                appShare = null;
            }
        }

        public AppShareMirrorClient appShare = null;

        public Action<AppClient> ActionOnConnected = null;

        public AppMasterClient(AppConfig config) : base(-1, config)
        {
        }
    }
}
