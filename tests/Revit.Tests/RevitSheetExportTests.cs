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
        public void SheetsExportPrintsEachSheetToPdfInTheProjectsSheetsFolder()
        {
            // the Adobe PDF driver is installed (its per-user settings key is there)
            bool hadAdobe = Registry.CurrentUser.OpenSubKey(@"Software\Adobe") != null;
            Registry.CurrentUser.CreateSubKey(@"Software\Adobe\Acrobat Distiller\PrinterJobControl").Dispose();
            ViewSheet sheet = null;
            host.OnRevitThread(() => sheet = host.Doc.AddElement(new ViewSheet { Name = "Ground Floor", SheetNumber = "A101", Outline = new BoundingBoxUV(0, 0, 2, 1) }));
            try
            {
                var args = host.NewExportArgs("revit_sheets");
                args.export_params = new vim.ExportParams { sheets = true, all_sheets = true, exportFlags = vim.ExportParams.ExportFlags.AdobePdfPrinter };
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
                string branch;
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
                {
                    prj.Prj4_SelectRevisonById(args.project_revision_id);
                    branch = prj.CurrentBranchFolderPath();
                }
                // the sheet printed alone, one page of its title block's size (2 x 1 ft, in points)
                var pdf = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(branch, ".sheets"), "*.pdf")));
                Assert.StartsWith("%PDF-", pdf);
                Assert.Contains("/Count 1 ", pdf);
                Assert.Contains("/MediaBox [0 0 1728 864]", pdf);
                // the export's state: one sheet done
                Assert.Equal(1, new vimexp.ExportStateFile(branch).sheet_index);
            }
            finally
            {
                host.OnRevitThread(() => host.Doc.Delete(sheet.Id));
                if (!hadAdobe)
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe", false);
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
    }
}
