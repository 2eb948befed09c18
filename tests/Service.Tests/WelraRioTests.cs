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

        // The Revit host example, as Revit when the service launches it for a scheduled export, with the plug-in (001).
        static string revit(string dir, string mode, string model)
        {
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WelraRioTests).Assembly.Location), "../../../../.."));
            string cad = Path.Combine(dir, "revit-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(cad, "#!/bin/sh\necho $$ > '" + cad + ".pid'\nexec mono --debug '" + Path.Combine(root, "stubs/Revit/Example/bin/Debug/net48/RevitExample.exe") + "' '"
                + Path.Combine(root, "001_RevitToBeldelin/bin/Debug/net48/Evvirel5.addin") + "' " + mode + " '" + model + "' > '" + cad + ".log' 2>&1\n");
            Process.Start("chmod", "+x " + cad).WaitForExit();
            // the crash reports that an export with logged errors sends go to this machine
            Environment.SetEnvironmentVariable("BELDELIN_CRASH_URL", "http://127.0.0.1:9");
            return cad;
        }

        // the process is gone (or a zombie, not yet reaped)
        static bool ended(string pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline") == ""; }
            catch (IOException) { return true; }
        }

        [Fact]
        public void TheLaunchedRevitExportsTheModelInBatchesAndItIsAnswered()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N"), model = "/models/tower.rvt";
            var handler = Handler.Start(null, cadId, revit(service.Dir, "--night", model));
            var gui = Client.Start("night-gui-3", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            try
            {
                var exportArgs = ExportArgs.Deserialize(handler.NewExportArgs("night_" + Guid.NewGuid().ToString("N")));
                var args = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)HostApp.Id.Revit, cad_file_path = model, ModelName = "tower.rvt", exportArgs = exportArgs,
                });
                var answer = gui.Export(handler.PeerID, args, 120);
                Assert.NotNull(answer);
                Assert.Equal(((int)Result.SUCCESS).ToString(), answer[0]);
                ServiceFixture.WaitFor(() => handler.ShutDown);
                // the plug-in wrote the model into the project's branch
                Assert.NotEmpty(Directory.GetFiles(exportArgs.branch_folder, "*.vimexp", SearchOption.AllDirectories));
            }
            finally
            {
                gui.Disconnect();
                handler.Disconnect(cadId);
            }
        }

        [Fact]
        public void AfterItsExportTheLaunchedRevitHasEachReferenceModelOfItsBatchOpenedAndExportedAndClosed()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N"), model = "/models/tower.rvt", reference = "/models/site.ifc";
            // the Revit that the service launches opens the file named on its command line (a reference model), else the model
            string cad = revit(service.Dir, "--night", model);
            File.WriteAllText(cad, File.ReadAllText(cad).Replace("'" + model + "'", "\"${1:-" + model + "}\""));
            var handler = Handler.Start(null, cadId, cad);
            // the plug-in's reference models: the batch file in its working folder, opened by the program registered under its own name
            string batch = Path.Combine(handler.WorkingFolder, "revit_batch.txt"), own = @"Software\Daltalia LLC\Beldelin\CADs\Revit 2019";
            File.WriteAllLines(batch, new[] { reference });
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(own))
                key.SetValue("Location", cad);
            var gui = Client.Start("night-gui-5", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            try
            {
                var exportArgs = ExportArgs.Deserialize(handler.NewExportArgs("night_" + Guid.NewGuid().ToString("N")));
                var args = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)HostApp.Id.Revit, cad_file_path = model, ModelName = "tower.rvt", exportArgs = exportArgs,
                });
                var export = System.Threading.Tasks.Task.Run(() => gui.Export(handler.PeerID, args, 180));
                var seen = new System.Collections.Generic.HashSet<string>();
                while (!export.IsCompleted)
                {
                    seen.UnionWith(gui.CadDocuments());
                    System.Threading.Thread.Sleep(10);
                }
                Assert.Equal(((int)Result.SUCCESS).ToString(), export.Result[0]);
                // after the model, a second Revit opened the reference model (and took the part export), then it was closed
                Assert.Contains(model, seen);
                Assert.Contains(reference, seen);
                ServiceFixture.WaitFor(() => !gui.CadDocuments().Contains(reference));
                // the branch holds the two scenes: the model's and the reference model's
                Assert.Equal(2, Directory.GetFiles(exportArgs.branch_folder, "*.vimexp", SearchOption.AllDirectories).Length);
            }
            finally
            {
                File.Delete(batch);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(own, false);
                gui.Disconnect();
                handler.Disconnect(cadId);
            }
        }

        [Fact]
        public void ARevitThatNeverLoadsTheModelIsStoppedAfterItsTimeout()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N"), model = "/models/stuck.rvt";
            // a loading timeout of 0 minutes (the code's default is 10)
            string cad = revit(service.Dir, "--stuck", model);
            var handler = Handler.Start(service.Dir, cadId, cad, "0");
            var gui = Client.Start("night-gui-4", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            try
            {
                var answer = gui.Export(handler.PeerID, request(HostApp.Id.Revit, cadId, model), 60);
                Assert.NotNull(answer);
                Assert.Equal(((int)Result.ERROR).ToString(), answer[0]);
                Assert.Equal("Timeout Cad loading scene", answer[1]);
                ServiceFixture.WaitFor(() => handler.ShutDown);
                // the hung Revit was closed
                string pid = File.ReadAllText(cad + ".pid").Trim();
                ServiceFixture.WaitFor(() => ended(pid));
            }
            finally
            {
                gui.Disconnect();
                handler.Disconnect(cadId);
            }
        }

        [Fact]
        public void ARevitThatStallsInTheModelsExportIsClosedAfterItsTimeAndTheExportEndsWithAnError()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N"), model = "/models/hung.rvt";
            string cad = revit(service.Dir, "--hung", model);
            var handler = Handler.Start(null, cadId, cad);
            var gui = Client.Start("night-gui-6", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            try
            {
                var exportArgs = ExportArgs.Deserialize(handler.NewExportArgs("night_" + Guid.NewGuid().ToString("N")));
                var args = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)HostApp.Id.Revit, cad_file_path = model, ModelName = "hung.rvt", exportArgs = exportArgs,
                });
                var export = System.Threading.Tasks.Task.Run(() => gui.Export(handler.PeerID, args, 120));
                ServiceFixture.WaitFor(() => handler.Exporting, 60);
                // Revit hangs in the export: it answers nothing more, its memory does not change
                string pid = File.ReadAllText(cad + ".pid").Trim();
                Process.Start("kill", "-STOP " + pid).WaitForExit();
                // (its answers already on their way arrive)
                System.Threading.Thread.Sleep(2000);
                // no progress for more than the 3D model's 120 hours, nor a change of memory
                handler.TickAfterStall(TimeSpan.FromHours(121));
                var answer = export.Result;
                Assert.NotNull(answer);
                Assert.Equal(((int)Result.ERROR).ToString(), answer[0]);
                Assert.StartsWith("tryRestartCad : Cad is not responding still", answer[1]);
                ServiceFixture.WaitFor(() => handler.ShutDown);
                // the hung Revit was closed
                ServiceFixture.WaitFor(() => ended(pid));
            }
            finally
            {
                gui.Disconnect();
                handler.Disconnect(cadId);
            }
        }

        [Fact]
        public void ARevitThatStallsAfterPrintingASheetIsClosedAndAnotherIsLaunchedForTheNextBatch()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N"), model = "/models/tower.rvt";
            string cad = revit(service.Dir, "--night", model);
            var handler = Handler.Start(null, cadId, cad);
            handler.SheetsPerExport = 1;
            // the Adobe PDF driver is installed (its per-user settings key is there)
            bool hadAdobe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Adobe") != null;
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Adobe\Acrobat Distiller\PrinterJobControl").Dispose();
            var gui = Client.Start("night-gui-7", AppType.ShareGUI, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID));
            string second = null;
            try
            {
                var exportArgs = ExportArgs.Deserialize(handler.NewExportArgs("night_" + Guid.NewGuid().ToString("N")));
                exportArgs.export_params.sheets = exportArgs.export_params.all_sheets = true;
                exportArgs.export_params.exportFlags = ExportParams.ExportFlags.AdobePdfPrinter;
                var args = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)HostApp.Id.Revit, cad_file_path = model, ModelName = "tower.rvt", exportArgs = exportArgs,
                });
                var export = System.Threading.Tasks.Task.Run(() => gui.Export(handler.PeerID, args, 60));
                // the first batch: the model and the first sheet done; then Revit waits for the sheet's thumbnail, which
                // the service GUI's preview generator makes (a WPF program, not here): it makes no more progress
                string sheets = Path.Combine(exportArgs.branch_folder, ".sheets");
                ServiceFixture.WaitFor(() => Directory.Exists(sheets) && Directory.GetFiles(sheets, "*.pdf").Length == 1
                    && new vimexp.ExportStateFile(exportArgs.branch_folder).sheet_index == 1, 60);
                string first = File.ReadAllText(cad + ".pid").Trim();
                Process.Start("kill", "-STOP " + first).WaitForExit();
                // (its answers already on their way arrive)
                System.Threading.Thread.Sleep(2000);
                // no progress for more than the sheets' 60 minutes, nor a change of memory; the state changed since the batch began
                handler.TickAfterStall(TimeSpan.FromMinutes(61));
                // the stalled Revit is closed, and another is launched, opens the model and is asked for the next batch
                ServiceFixture.WaitFor(() => ended(first));
                ServiceFixture.WaitFor(() => File.ReadAllText(cad + ".pid").Trim() != first);
                second = File.ReadAllText(cad + ".pid").Trim();
                ServiceFixture.WaitFor(() => export.IsCompleted, 60);
                Assert.NotNull(export.Result);
                Assert.DoesNotContain("not responding", export.Result[1] ?? "");
                var log = File.ReadAllText(cad + ".log");
                Assert.Contains("OnDocumentOpened: " + model, log);
                Assert.Contains("OnExport", log);
            }
            finally
            {
                if (!hadAdobe)
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe", false);
                gui.Disconnect();
                handler.Disconnect(cadId);
                if (second != null)
                    Process.Start("kill", "-9 " + second).WaitForExit();
            }
        }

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
        public void ACadsDirectImportRequestIsHandedToTheGuiThatAskedForTheExport()
        {
            var handler = Handler.Start(service.Dir);
            var gui = Client.Start("night-gui-8", AppType.ShareGUI, service.Dir);
            var cad = Client.Start("night-cad", AppType.Tekla, service.Dir);
            ServiceFixture.WaitFor(() => gui.Peers().ContainsKey(handler.PeerID) && cad.Peers().ContainsKey(handler.PeerID));
            try
            {
                var import = vim.Rpc.ImportModelsRequest.SerializeToBytes(new vim.Rpc.ImportModelsRequest { Models = { new vim.Rpc.Model { Path = "/models/site.ifc" } } });
                // no GUI has asked WelraRio for an export yet: the request is refused
                var refused = cad.Request(handler.PeerID, "RpcRequest_DirectImport_ImportModels", import);
                Assert.Equal(RPC.Result.Ok, refused.Item1);
                Assert.Equal(Result.ERROR, SimpleResponse.Deserialize(refused.Item2).Result);
                // once the GUI has (here for a CAD that WelraRio does not handle), the request goes to that GUI and its
                // reply comes back unchanged: this GUI client has no direct-import handler (009's is in its WPF program),
                // so its RPC layer answers "not found", with no data
                gui.Export(handler.PeerID, request(HostApp.Id.Autocad, "AutoCAD2024", "plan.dwg"), 20);
                var relayed = cad.Request(handler.PeerID, "RpcRequest_DirectImport_ImportModels", import);
                Assert.Equal(RPC.Result.Ok, relayed.Item1);
                Assert.Null(relayed.Item2);
            }
            finally
            {
                cad.Disconnect();
                gui.Disconnect();
                handler.Disconnect(null);
            }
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
