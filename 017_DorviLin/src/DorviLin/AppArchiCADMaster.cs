namespace DorviLin
{
    /// <summary>
    /// The ArchiCAD bridge's client of the local service; the bridge is its exporter.
    /// </summary>
    public class AppArchiCADMaster : AppCadMasterClient
    {
        public AppArchiCADMaster(AppType app_type, string cad_custom_id) :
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
