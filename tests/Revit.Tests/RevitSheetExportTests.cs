using System.IO;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Xunit;

namespace Revit.Tests
{
    /// <summary>The sheets export (PlansExporter) through the service's export request, printed by a PDF printer driver.</summary>
    [Collection("Revit")]
    public class RevitSheetExportTests
    {
        readonly RevitHost host;
        public RevitSheetExportTests(RevitHost host) { this.host = host; }

        [Fact]
        public void SheetsExportPrintsEachSheetToPdfAndTheProjectHoldsIt()
        {
            // the Adobe PDF driver is installed (its per-user settings key is there)
            bool hadAdobe = Registry.CurrentUser.OpenSubKey(@"Software\Adobe") != null;
            Registry.CurrentUser.CreateSubKey(@"Software\Adobe\Acrobat Distiller\PrinterJobControl").Dispose();
            ViewSheet sheet = null;
            host.OnRevitThread(() => sheet = host.Doc.AddElement(new ViewSheet { Name = "Ground Floor", SheetNumber = "A101", Outline = new BoundingBoxUV(0, 0, 2, 1) }));
            var args = host.NewExportArgs("revit_sheets");
            args.export_params = new vim.ExportParams { sheets = true, all_sheets = true, exportFlags = vim.ExportParams.ExportFlags.AdobePdfPrinter };
            string branch, sheetFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branch = prj.CurrentBranchFolderPath();
                sheetFolder = prj.GetSheetFolderPath();
            }
            // The service's preview generator makes each printed sheet's thumbnail; it isn't running here.
            var previews = new global::Tests.Shared.SheetPreviews(sheetFolder, makeFolder: true);
            try
            {
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
            }
            finally
            {
                previews.Dispose();
                host.OnRevitThread(() => host.Doc.Delete(sheet.Id));
                if (!hadAdobe)
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe", false);
            }
            // the sheet printed alone, one page of its title block's size (2 x 1 ft, in points)
            var pdfText = File.ReadAllText(Assert.Single(previews.Printed));
            Assert.StartsWith("%PDF-", pdfText);
            Assert.Contains("/Count 1 ", pdfText);
            Assert.Contains("/MediaBox [0 0 1728 864]", pdfText);
            // the export's state: one sheet done; the project holds the sheet, its number, name and outline (feet)
            Assert.Equal(1, new vimexp.ExportStateFile(branch).sheet_index);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                var saved = Assert.Single(prj.GetListSheets()).body.sheet;
                Assert.Equal(new[] { "A101", "Ground Floor" }, new[] { saved.number, saved.name });
                Assert.Equal(new[] { 0.0, 0.0, 2.0, 1.0 }, new[] { saved.outline.minPt.x, saved.outline.minPt.y, saved.outline.maxPt.x, saved.outline.maxPt.y });
            }
        }

        [Fact]
        public void ThePickersSheetsAreOrderedByPrefixThenNumber()
        {
            // the sheet picker's order (SheetsComparer, the rule of the WPF sheet tree)
            var compare = typeof(Evvirel.RevitToEvvirel).Assembly.GetType("RevitToBeldelin.SheetWindow.Info.SheetsComparer")
                .GetMethod("CompareSheetsNumbers", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var numbers = new System.Collections.Generic.List<string> { "B1", "A10", "A9", "A" };
            numbers.Sort((a, b) => (int)compare.Invoke(null, new object[] { a, b }));
            Assert.Equal(new[] { "A", "A9", "A10", "B1" }, numbers);
        }

        [Fact]
        public void ThePickersBlankCategorySortsLastFromEitherSide()
        {
            // a sheet lacking the category parameter has the blank value, which sorts after any text
            var text = new RevitToBeldelin.SheetWindow.Info.SheetCategoryValue("Architecture");
            Assert.True(RevitToBeldelin.SheetWindow.Info.SheetCategoryValue.None.CompareTo(text) > 0);
            Assert.True(text.CompareTo(RevitToBeldelin.SheetWindow.Info.SheetCategoryValue.None) < 0);
        }

        [Fact]
        public void AViewsStandardPreviousPhaseFilterIsRecognised()
        {
            // Revit's standard phase filter "Show Previous Phase" set on a view (as its viewport on a sheet shows it)
            var filter = RevitToBeldelin.PhaseFilterEnum.None;
            host.OnRevitThread(() =>
            {
                var previous = host.Doc.AddElement(new Element { Name = "Show Previous Phase" });
                var view = host.Doc.AddElement(new View3D { Name = "Previous" });
                view.AddParameter(new Parameter("Phase Filter", previous.Id, BuiltInParameter.VIEW_PHASE_FILTER));
                filter = RevitToBeldelin.Phases.GetPhaseFilterView(view);
                host.Doc.Delete(new[] { view.Id, previous.Id });
            });
            Assert.Equal(RevitToBeldelin.PhaseFilterEnum.Previous, filter);
        }
    }
}
