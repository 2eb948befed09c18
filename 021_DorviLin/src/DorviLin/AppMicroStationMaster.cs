// New in the build: written from its callers (the add-in starts the service client with it).
namespace DorviLin
{
    /// <summary>
    /// The MicroStation plug-in's client of the local service. It reports itself as the given
    /// application type, version 5.0, and hands the plug-in's exporter (MarkersApp) to
    /// AppCadMasterClient, which routes the service's requests (rpcExport, rpcRequestSheets,
    /// rpcRequestGetViews, rpcRequestGetMergeData, the switchback requests) to it.
    /// </summary>
    public class AppMicroStationMaster : AppCadMasterClient
    {
        public AppMicroStationMaster(AppType app_type, string cad_custom_id, ICadExporter exporter) :
            base(
                new AppConfig(cad_custom_id)
                {
                    type = app_type,
                    major_version = 5,
                    minor_version = 0
                },
                exporter
            )
        {
        }
    }
}
