namespace DorviLin
{
    /// <summary>
    /// Rhino's master client of the local service: the service's requests (rpcExport, rpcRequestGetViews,
    /// rpcRequestIsSelected, ...) go to the plug-in's exporter, which is created before it.
    /// </summary>
    public class AppRhinoMaster : AppCadMasterClient
    {
        public AppRhinoMaster(AppType app_type, string cad_custom_id) :
            base(
                new AppConfig(cad_custom_id)
                {
                    type = app_type,
                    major_version = 5,
                    minor_version = 0
                },
                Evvirel.MarkersApp.Instance
            )
        {
        }
    }
}
