using System;
using System.Windows.Threading;

namespace DorviLin
{
    /// <summary>
    /// CAD-application master of the AutoCAD plug-in. It reports itself to the service as the given
    /// application type, version 5.0, and hands the plug-in's exporter (AutocadToBeldelin, already set as
    /// MarkersApp.Instance when it builds this master) to AppCadMasterClient, which routes the service's
    /// requests to it.
    /// </summary>
    public class AppAutocadMaster : AppCadMasterClient
    {
        public AppAutocadMaster(AppType app_type, string cad_custom_id) :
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

        /// <summary>
        /// The service GUI's request for the open drawing's description (its open sheet sets, the Plant 3D
        /// project), answered by the plug-in's OnGetFileDesc on the plug-in's thread.
        /// </summary>
        public void rpcRequestGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => Evvirel.MarkersApp.Instance.OnGetFileDesc(from, data, doAnswer)));
            }
        }
    }
}
