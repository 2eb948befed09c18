namespace DorviLin
{
    /// <summary>
    /// CAD-application master of the Navisworks plug-in. It reports itself to the service as the given application
    /// type (Navisworks, or NavisworksCompat when the host's own clash export plug-in is loaded), version 5.0, and
    /// hands the plug-in (NavisToEvvirel, set as its InternalInstance before this master is built) to
    /// AppCadMasterClient, which routes the service's requests to it.
    /// </summary>
    public class AppNavisMaster : AppCadMasterClient
    {
        public AppNavisMaster(AppType app_type) :
            base(
                new AppConfig(null)
                {
                    type = app_type,
                    major_version = 5,
                    minor_version = 0
                },
                Evvirel.NavisToEvvirel.InternalInstance
            )
        {
        }
    }
}
