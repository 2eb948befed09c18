/*
 * Master client for a viewer application, adding nothing to AppMasterClient.
 */
namespace DorviLin
{
    public class AppViewerMasterClient : AppMasterClient
    {
        public AppViewerMasterClient(AppConfig config) : base(config)
        {
        }
    }
}
