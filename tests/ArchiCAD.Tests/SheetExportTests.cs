/*
 * Runs sheet and cancelled exports on the standalone ArchiCAD fixture and checks what reaches the
 * project. Each test creates its own project folder, presses Export on the host, records the
 * host's counters and then calls its export with serialized arguments. The sheet test first writes
 * the sheet's thumbnail itself and afterwards reopens the project to read the stored sheet; the
 * cancel test checks that no element was pushed.
 */
using System.IO;
using System.Linq;
using Tests.Shared;
using Xunit;

namespace ArchiCAD.Tests
{
    /// <summary>
    /// Tests in this collection share one fixture, so counters such as ExportJobs and Pushed are
    /// read before each export and compared afterwards.
    /// </summary>
    [Collection("standalone")]
    public class SheetExportTests
    {
        readonly StandaloneFixture ac;
        public SheetExportTests(StandaloneFixture ac) { this.ac = ac; }

        [Fact]
        public void SheetIsPrintedByTheHostAndLandsInTheProject()
        {
            string folder = Path.Combine(ac.Dir, "projects", "ac_sheets");
            // Only the parent "projects" folder is made here; the project folder itself is made by
            // ExportedProject.Create.
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            ExportedProject.Create(folder, out int revisionId, out int documentId);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                // The service's preview generator makes the sheet's thumbnail; it isn't running here.
                prj.Prj4_SelectRevisonById(revisionId);
                // The thumbnail is written into the selected revision's sheet folder, under the
                // name of the sheet the host will print.
                var thumbs = Path.Combine(prj.GetSheetFolderPath(), ".thumbnails");
                Directory.CreateDirectory(thumbs);
                File.WriteAllBytes(Path.Combine(thumbs, "A-101.png"), new byte[] { 137, 80, 78, 71 });
            }
            ac.ArchiCAD.PressExport();
            // The job count before the export; an unchanged count afterwards shows no model stream
            // was started.
            int jobs = ac.ArchiCAD.ExportJobs.Length;

            // all sheets of the tree the host sent (CreateSheetsArray); the bridge waits 10 s before it asks the host
            var res = vim.ExportArgs.Deserialize(ac.ArchiCAD.Export(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                project_folder_name = folder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { sheets = true, all_sheets = true }
            })));
            // A res of 0 is the success answer.
            Assert.Equal(0, res.res);
            // Only the one sheet in the host's tree is opened for printing.
            Assert.Equal(new[] { "5C6D7E8F-0001" }, ac.ArchiCAD.OpenedSheets);
            Assert.Equal(jobs, ac.ArchiCAD.ExportJobs.Length);   // a sheets-only export doesn't stream the model

            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                var sheet = prj.GetSheet("5C6D7E8F-0001").body.sheet;
                Assert.Equal("Ground plan", sheet.name);
                // The stored outline's upper corner is 420 by 297, checked to one decimal place.
                Assert.Equal(420, sheet.outline.maxPt.x, 1);
                Assert.Equal(297, sheet.outline.maxPt.y, 1);
                Assert.Equal("Plan view", Assert.Single(sheet.viewPorts).Id);
                Assert.Equal(new[] { "Plans" }, sheet.dir);   // its folder in the sheet tree
            }
        }

        [Fact]
        public void CancelInTheGuiStopsTheHostsProgressBar()
        {
            // A folder of its own, so this export doesn't touch the sheet test's project.
            string folder = Path.Combine(ac.Dir, "projects", "ac_cancel");
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            ExportedProject.Create(folder, out int revisionId, out int documentId);
            ac.ArchiCAD.PressExport();
            // Baseline of elements the host has pushed, so the assertion below sees only this
            // export's pushes.
            int pushed = ac.ArchiCAD.Pushed.Length;

            var res = vim.ExportArgs.Deserialize(ac.ArchiCAD.Export(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                project_folder_name = folder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true }
            }), cancelled: true));
            Assert.NotNull(res);   // answered (what was streamed is committed: no element)
            // the host's first progress step is answered "stop": no element is pushed
            Assert.Equal(pushed, ac.ArchiCAD.Pushed.Length);
        }
    }
}
