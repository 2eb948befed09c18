using System;
using System.Diagnostics;
using System.IO;
using amazon.lib;
using DorviLin;
using vim;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The scheduled export handler (026) answering the GUI's rpcExport through the service.
    /// </summary>
    [Collection("service")]
    public class WelraRioTests
    {
        readonly ServiceFixture service;

        public WelraRioTests(ServiceFixture service)
        {
            this.service = service;
        }

        static byte[] request(HostApp.Id host, string cadId, string file) => ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
        {
            cad_id = cadId,
            cad_host_app_id = (int)host,
            cad_file_path = file,
            ModelName = Path.GetFileName(file),
            exportArgs = new ExportArgs { branch_folder = "branch", export_params = new ExportParams { view_uuid = "view-1" } },
        });

        [Fact]
        public void OnlyRevitIsExported()
        {
            var handler = Handler.Start(service.Dir);
            var gui = Client.Start("night-gui", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));

            var answer = gui.Export(handler.PeerID, request(HostApp.Id.Autocad, "AutoCAD2024", "plan.dwg"), 20);
            Assert.Equal(((int)Result.NOT_SUPPORTED).ToString(), answer[0]);
            Assert.Contains("Autocad", answer[1]);
            ServiceFixture.WaitFor(() => handler.ShutDown);
            gui.Disconnect();
            handler.Disconnect(null);
        }

        [Fact]
        public void TheRegisteredCadIsLaunchedWithTheNightExportEnvironment()
        {
            // A "CAD" that writes down the environment it was given and ends without joining.
            string cad = Path.Combine(service.Dir, "revit.sh"), seen = Path.Combine(service.Dir, "night-env.json");
            File.WriteAllText(cad, "#!/bin/sh\necho \"$BELDELIN_EXPORT_FILE\" > '" + seen + "'\n");
            Process.Start("chmod", "+x " + cad).WaitForExit();
            string cadId = "Revit-" + Guid.NewGuid().ToString("N");
            var handler = Handler.Start(service.Dir, cadId, cad);
            var gui = Client.Start("night-gui-2", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            try
            {
                var answer = gui.Export(handler.PeerID, request(HostApp.Id.Revit, cadId, "/models/tower.rvt"), 30);
                // The CAD ended without joining: the export is answered with an error and ends.
                Assert.Equal(((int)Result.ERROR).ToString(), answer[0]);
                Assert.Contains(cadId, answer[1]);
                ServiceFixture.WaitFor(() => handler.ShutDown);
                var env = File.ReadAllText(seen);
                Assert.Contains("\"path\":\"/models/tower.rvt\"", env);
                Assert.Contains("\"view_uuid\":\"view-1\"", env);

                // A CAD that no plug-in registered is not launched.
                var other = Handler.Start(service.Dir);
                ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(other.PeerID));
                answer = gui.Export(other.PeerID, request(HostApp.Id.Revit, "Revit-none", "/models/tower.rvt"), 20);
                Assert.Equal(((int)Result.ERROR).ToString(), answer[0]);
                Assert.Contains("Location for cad_id='Revit-none' not found", answer[1]);
                other.Disconnect(null);
            }
            finally
            {
                gui.Disconnect();
                handler.Disconnect(cadId);
            }
        }
    }
}
