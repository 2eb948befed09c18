using System;
using System.Windows.Threading;

namespace DorviLin
{
    /// <summary>
    /// CAD-application master of the Navisworks plug-in. It reports itself to the service as the given application
    /// type (Navisworks, or NavisworksCompat when the host's own clash export plug-in is loaded), version 5.0, and
    /// hands the plug-in (NavisToEvvirel, set as its InternalInstance before this master is built) to
    /// AppCadMasterClient, which routes the service's requests to it. The service GUI's clash requests
    /// (rpcRequestClashes) go to the plug-in's clash export and update.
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

        /// <summary>
        /// The clash tests' results (the preview, or all of them with the markers' snapshots, section boxes and
        /// levels as asked), or the markers' statuses, assignees and comments written back into Clash Detective,
        /// answered on the plug-in's thread.
        /// </summary>
        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) { answer(null); return; }
            Action<vim.SMarkerApi> doAnswer = result => { clearRpcActive(); answer(result != null ? vim.SMarkerApi.SerializeToBytes(result) : null); };
            var request = vim.SMarkerApi.Deserialize(data);
            var plugin = (Evvirel.NavisToEvvirel)CadExporter;
            plugin.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                switch (request.code)
                {
                    case vim.SMarkerApi.Code.I2_BUILD_CLASH_TEST_PREVIEW:
                        plugin.OpClashesGet(Evvirel.NavisToEvvirel.ClashesGetPass.Short, request.markers, false, false, 1.0f, doAnswer);
                        break;
                    case vim.SMarkerApi.Code.I2_BUILD_CLASH_TEST:
                        plugin.OpClashesGet(Evvirel.NavisToEvvirel.ClashesGetPass.Full, request.markers ?? new System.Collections.Generic.List<vim.SMarker>(),
                            request.clash_import_xml, request.clash_box_height_as_level, request.clash_box_scale, doAnswer);
                        break;
                    case vim.SMarkerApi.Code.UPDATE_CLASH_MARKER:
                        plugin.OpClashesUpdate(request.markers, request.clash_tests, doAnswer);
                        break;
                    default:
                        doAnswer(null);
                        break;
                }
            }));
        }
    }
}
