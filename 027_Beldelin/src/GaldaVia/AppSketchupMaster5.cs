/*
 * Master CAD client set up with the given app type and custom id at version 5.0, and bound to the
 * shared MarkersApp instance.
 */
using DorviLin;

namespace GaldaVia
{
    public class AppSketchupMaster5 : AppCadMasterClient
    {
        public AppSketchupMaster5(AppType app_type, string cad_custom_id) :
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
