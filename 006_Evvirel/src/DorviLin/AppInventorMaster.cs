namespace DorviLin
{
    /// <summary>
    /// CAD-application master of the Inventor add-in. It reports itself to the service as the given
    /// application type, version 5.0, and hands the add-in's exporter (InventorPlugin, already set as
    /// MarkersApp.Instance when it builds this master) to AppCadMasterClient, which routes the
    /// service's requests to it.
    /// </summary>
    public class AppInventorMaster : AppCadMasterClient
    {
        public AppInventorMaster(AppType app_type, string cad_custom_id) :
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
