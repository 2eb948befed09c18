namespace DorviLin
{
    /// <summary>
    /// The Vectorworks bridge's client of the local service; the bridge is its exporter.
    /// </summary>
    public class AppVectorWorksADMaster : AppCadMasterClient
    {
        public AppVectorWorksADMaster(AppType app_type, string cad_custom_id) :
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
