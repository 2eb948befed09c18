/*
 * Sends the remaining service requests to the AutoCAD plug-in's master client and checks the
 * answers against the shared host's drawing. Besides the export error path it covers views,
 * selection, merge data, new markers, 2D switchback and the file description. Tests that change
 * shared host state (the pick-first selection, open documents, the current Plant project, open
 * sheet sets) undo it in finally blocks, because the host fixture is used by the whole collection.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DorviLin;
using vim.Switchback;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCAD.Tests
{
    /// <summary>The service's other requests to the AutoCAD plug-in, through its master client.</summary>
    [Collection("AutoCAD")]
    public class AutoCADServiceRequestTests
    {
        readonly AutoCADHost host;
        public AutoCADServiceRequestTests(AutoCADHost host) { this.host = host; }

        [Fact]
        public void MalformedExportRequestIsAnsweredWithTheError()
        {
            // a project name that claims 100 bytes and carries one
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", new byte[] { 0x0A, 0x64, 0x41 }));
            // A payload that fails to parse is still answered, with ERR_UNKNOWN and a non-empty
            // message.
            Assert.Equal(vim.ExportArgs.ResCode.ERR_UNKNOWN, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }

        [Fact]
        public void ViewsSelectionAndMergeDataDescribeTheActiveDrawing()
        {
            var views = vim.ExportNightViewsAndWorksets.Deserialize(host.Request("rpcRequestGetViews", null)).views;
            Assert.Equal(new[] { "Current View" }, views.Select(v => v.name));

            // Local function, so every call sends a new request and reads the current selection.
            bool Selected() => MsgArg.Deserialize(host.Request("rpcRequestIsSelected", null)).asBool.val;
            Assert.False(Selected());
            // Setting the pick-first set to the wall is what makes the next answer true; the
            // finally block clears it again.
            host.Doc.Editor.PickFirst = new[] { host.Wall };
            try { Assert.True(Selected()); }
            finally { host.Doc.Editor.PickFirst = null; }

            // the drawing and its point cloud are the models a later export merges with
            var merge = vim.CadMergeData.Deserialize(host.Request("rpcRequestGetMergeData", null));
            // Sorted, so the check doesn't depend on the order the models are listed in.
            Assert.Equal(new[] { "Plan.dwg", "scan.rcs" }, merge.models.Select(m => m.name).OrderBy(n => n));
        }

        [Fact]
        public void NewMarkerRequestIsAnsweredWithANewMarker()
        {
            var answer = vim.SMarkerApi.Deserialize(host.Request("rpcRequestMarker", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OpNewMarker })));
            // The answer echoes the request's code and carries a marker with a non-empty GUID.
            Assert.Equal(vim.SMarkerApi.Code.OpNewMarker, answer.code);
            Assert.NotEqual(System.Guid.Empty, answer.marker.GUID);
            Assert.NotNull(host.Request("rpcRequestGetViews", null)); // the master is free for the next request
        }

        [Fact]
        public void SwitchbackFrom2dActivatesOrOpensTheSheetsDrawing()
        {
            // Sends a From2d request whose sheet has the same text as guid and name.
            PlainResponse From2d(string guid) => PlainResponse.Deserialize(host.Request("RpcRequest_Switchback_From2d",
                From2d_Request.SerializeToBytes(new From2d_Request { Sheet = new vim.SMarker.Sheet { guid = guid, name = guid } })));
            // A second open drawing, so the "Plan" request must pick the host's drawing out of
            // several.
            var other = Application.DocumentManager.Add(new Autodesk.AutoCAD.ApplicationServices.Document("Detail.dwg", new Database(true, false)));
            // in Plant 3D, a drawing of the current project, not open yet
            var plant = new Autodesk.ProcessPower.ProjectManager.PlantProject { ProjectFolderPath = ralveto.Utils.GlobalConfig.WorkingFolder };
            plant.ProjectParts.Add(new Autodesk.ProcessPower.ProjectManager.Project());
            plant.ProjectParts[0].Drawings.Add(new Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing { Guid = "5e7a", Name = "P-102", RelativeFileName = "P-102.dwg" });
            // The drawing file has to exist in the project folder for the plug-in to open it.
            System.IO.File.WriteAllText(System.IO.Path.Combine(plant.ProjectFolderPath, "P-102.dwg"), "");
            Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject(plant);
            // The roaming folder names Plant 3D, so the plug-in looks for the sheet among the
            // current project's drawings.
            HostApplicationServices.Current.RoamableRootFolder = @"Autodesk\AutoCAD Plant 3D 2025\enu";
            try
            {
                // "Plan" is a sheet of the host's drawing, which becomes the active document.
                Assert.Equal(Result.Success, From2d("Plan").Result);
                Assert.Same(host.Doc, Application.DocumentManager.MdiActiveDocument);
                // "5e7a" is the Plant drawing's guid; since it isn't open, the request opens it
                // and makes it active.
                Assert.Equal(Result.Success, From2d("5e7a").Result);
                Assert.EndsWith("P-102.dwg", Application.DocumentManager.MdiActiveDocument.Name);
                // Closes the drawing the request opened, so it isn't left behind for other tests.
                Application.DocumentManager.MdiActiveDocument.CloseAndDiscard();
            }
            finally
            {
                Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject(null);
                HostApplicationServices.Current.RoamableRootFolder = "AutoCAD";
                other.CloseAndDiscard();
                Application.DocumentManager.MdiActiveDocument = host.Doc;
            }
        }
        [Fact]
        public void FileDescriptionNamesTheOpenSheetSets()
        {
            var sheetSet = new ACSMCOMPONENTS23Lib.AcSmDatabase { FileName = "Plans.dst" };
            ACSMCOMPONENTS23Lib.AcSmSheetSetMgr.Open.Add(sheetSet);
            try
            {
                var desc = vim.ObjectDescripData.Deserialize(host.Request("rpcRequestGetFileDesc", null));
                // Exactly one description key starts with SHEETSET, and its value is the open
                // sheet set's file name.
                Assert.Equal("Plans.dst", Assert.Single(desc.descriptions, d => d.key.StartsWith("SHEETSET")).value);
            }
            finally { ACSMCOMPONENTS23Lib.AcSmSheetSetMgr.Open.Remove(sheetSet); }
        }
    }
}
