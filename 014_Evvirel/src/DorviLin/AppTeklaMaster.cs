// New in the build: written from its caller (TeklaPlugin starts the service client with it).
namespace DorviLin
{
    /// <summary>
    /// The Tekla plug-in's client of the local service: the service's requests (rpcExport,
    /// rpcRequestGetViews, rpcRequestIsSelected, ...) go to the plug-in, which is created before it.
    /// </summary>
    public class AppTeklaMaster : AppCadMasterClient
    {
        public AppTeklaMaster(AppType app_type, string cad_custom_id) :
            base(
                new AppConfig(cad_custom_id)
                {
                    type = app_type,
                    major_version = 5,
                    minor_version = 0
                },
                Evvirel.TeklaPlugin.Instance
            )
        {
        }
    }
}
