/*
 * Exercises the export path end to end. A test builds a project folder, presses the host's Export
 * button, sends export arguments through the service (or straight to a standalone host), and then
 * reopens the project to check what landed there. ExportTests inspect the streamed scene file, its
 * SQLite property store and the storey table, and also check that a failed export leaves the host
 * able to serve the next one. SheetExportTests checks sheet export, where the sheet's outline is
 * sized from the PDF the host wrote. Every export test presses Export first, and the job the host
 * received is read back as JSON from ExportJobs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Vectorworks.Tests
{
    /// <summary>
    /// Tests in the "bridge" collection share one BridgeFixture instance, and xUnit runs them one
    /// after another, so host state such as the last pressed Export carries between tests.
    /// </summary>
    [Collection("bridge")]
    public class ExportTests
    {
        readonly BridgeFixture bridge;
        public ExportTests(BridgeFixture bridge) { this.bridge = bridge; }

        // The GUI's export task for Vectorworks, through the service.
        vim.ExportArgs Export(vim.ExportArgs args) =>
            vim.ExportArgs.Deserialize(bridge.Gui.Export(bridge.Vectorworks.PeerID, vim.ExportArgs.SerializeToBytes(args)));

        // A project as the share app prepares it, at an absolute path that every app of the chain reaches.
        string Project(string name, out int revisionId, out int documentId)
        {
            string folder = Path.Combine(bridge.Service.Dir, "projects", name);
            // Only the parent "projects" directory is made here; the project folder path is handed
            // to ExportedProject.Create, which fills the revision and document ids that the export
            // arguments must carry.
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            ExportedProject.Create(folder, out revisionId, out documentId);
            return folder;
        }

        [Fact]
        public void StreamedDocumentLandsInTheProject()
        {
            string folder = Project("vw_export", out int revisionId, out int documentId);
            bridge.Vectorworks.PressExport();   // the Export button: the GUI's wizard then sends rpcExport

            var res = Export(new vim.ExportArgs
            {
                project_folder_name = folder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true }
            });
            // A res of 0 is the success answer; the failure test expects a non-zero one.
            Assert.Equal(0, res.res);

            // The newest ExportJobs entry is the JSON job the host was given, and its flags must
            // follow model3d: a 3D export, not a sheet export.
            var job = LitJson.JsonMapper.ToObject(bridge.Vectorworks.ExportJobs.Last());
            Assert.True((bool)job["IS3DEXPORT"]);
            Assert.False((bool)job["IS_SHEETS_EXPORT"]);

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                // The revision must be selected before asking for the branch folder, because the
                // scene files are looked up under that revision's branch.
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.NotNull(prj.GetViewPoint("Entrance"));
            }

            // Single fails the test unless exactly one .vimexp file exists anywhere below the
            // branch folder.
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            var scene = ExportedProject.ReadScene(sceneFile, out var meshes);
            Assert.Equal(vimexp.Units.MILLIMETERS, scene.scene_desc.units);
            Assert.Equal(2, meshes.Count);
            Assert.All(meshes, m => Assert.Equal(2, m.surfaces.Sum(s => s.face_count)));
            var oak = Assert.Single(scene.materials, m => m.name == "Oak");
            // The diffuse red channel is compared as a fraction: 150 / 255 is about 0.588, checked
            // to three decimals.
            Assert.Equal(150 / 255f, oak.diffuse_color.x, 3);
            Assert.Equal(0.25f, oak.transparency);
            Assert.Contains(scene.materials, m => m.name == "Concrete");

            // The property store sits next to the scene file and is opened as an SQLite database.
            var propsFile = Directory.GetFiles(Path.GetDirectoryName(sceneFile), "*." + vimexp.EntityStorage.FileExtension).Single();
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib");
                Assert.Contains(attribs, a => a.display_name == "Height" && a.category_display_name == "Wall");
                Assert.Contains(attribs, a => a.display_name == "Thickness" && a.category_display_name == "Slab");

                // storey > object > mesh; the group begun around the slab holds it
                string Text(int entity, string attrib, int table = 1) => dbc.ExecuteScalar<string>(
                    $"SELECT v.value FROM EntityAttribValue{table} e JOIN Value{table} v ON v.id = e.value_id " +
                    "WHERE e.entity_id = ? AND e.attrib_id = (SELECT id FROM Attrib WHERE name = ?)", entity, attrib);
                // Maps each hierarchy id to its parent id, so the containment chain can be checked
                // by plain lookups.
                var parent = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy").ToDictionary(h => h.id, h => h.parent);
                // Resolves an entity by its user name in attribute table 1; Single throws if no
                // entity carries the name, or more than one does.
                int Named(string name) => parent.Keys.Single(id => Text(id, "LcOaSceneBaseUserName") == name);
                Assert.Equal(Named("Ground"), parent[Named("Wall-1")]);
                Assert.Equal(Named("Group object"), parent[Named("Slab-1")]);
                Assert.Equal(Named("First"), parent[Named("Group object")]);
                // The authoring-tool id is read from table 3, not from the default table 1.
                Assert.Equal("6F1A2B3C-0001", Text(Named("Wall-1"), "evvirel_authoring_tool_id", 3));

                // storeys in feet (sent in mm); a repeated storey name keeps its first elevation
                var levels = dbc.Table<ralveto.db.LevelGridData>().Single().levels.levels;
                Assert.Equal(new[] { "Ground", "First" }, levels.Select(l => l.name));
                // Ten feet is 3048 mm at 304.8 mm per foot; the elevation is checked to four
                // decimals.
                Assert.Equal(10f, levels[1].elevation, 4);
            }
        }

        [Fact]
        public void ExportIntoAProjectThatCantBeOpenedAnswersTheErrorAndFreesTheNextExport()
        {
            bridge.Vectorworks.PressExport();
            // The job count taken before the call lets the test show that the failed export added
            // no job.
            int jobs = bridge.Vectorworks.ExportJobs.Length;
            var args = new vim.ExportArgs
            {
                project_folder_name = Path.Combine(bridge.Service.Dir, "projects", "vw_no_such_project"),
                project_revision_id = 7,
                document_cad_id = 1,
                export_params = new vim.ExportParams { model3d = true }
            };

            var res = Export(args);
            // The project folder was never created, so the export must answer with a non-zero
            // result.
            Assert.NotEqual(0, res.res);
            Assert.Equal(jobs, bridge.Vectorworks.ExportJobs.Length);   // the host was not asked to stream

            // The next request is served again, not refused as a conflict with an unfinished export.
            Assert.NotEqual("Protocol conflict", Export(args).error_message);
        }
    }
}

namespace Vectorworks.Tests
{
    /// <summary>
    /// Runs against a StandaloneFixture host, so Export is called on the host directly instead of
    /// through the service GUI.
    /// </summary>
    [Collection("standalone")]
    public class SheetExportTests
    {
        readonly StandaloneFixture vw;
        public SheetExportTests(StandaloneFixture vw) { this.vw = vw; }

        [Fact]
        public void SheetIsSizedFromThePdfThatTheHostWrote()
        {
            string folder = Path.Combine(vw.Dir, "projects", "vw_sheets");
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            ExportedProject.Create(folder, out int revisionId, out int documentId);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                // The service's preview generator makes the sheet's thumbnail; it isn't running here.
                prj.Prj4_SelectRevisonById(revisionId);
                // A thumbnail file named after the sheet is put in place before the export, inside
                // the selected revision's sheet folder.
                var thumbs = Path.Combine(prj.GetSheetFolderPath(), ".thumbnails");
                Directory.CreateDirectory(thumbs);
                File.WriteAllBytes(Path.Combine(thumbs, "A-101.png"), new byte[] { 137, 80, 78, 71 });
            }
            vw.Vectorworks.PressExport();

            var res = vim.ExportArgs.Deserialize(vw.Vectorworks.Export(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                project_folder_name = folder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { sheets = true, all_sheets = true }
            })));
            Assert.Equal(0, res.res);
            var job = LitJson.JsonMapper.ToObject(vw.Vectorworks.ExportJobs.Last());
            Assert.False((bool)job["IS3DEXPORT"]);
            // With all_sheets set, the job's SHEETS list begins with the project's sheet A-101.
            Assert.Equal("A-101", (string)job["SHEETS"][0]);

            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // through PDFRenderPlugin: A3 landscape, in mm
                var sheet = prj.GetSheet("A-101").body.sheet;
                // 420 by 297 mm is A3 landscape; both outline extents are checked to one decimal.
                Assert.Equal(420, sheet.outline.maxPt.x, 1);
                Assert.Equal(297, sheet.outline.maxPt.y, 1);
                // The sheet must carry exactly one viewport, and its id must be "Ground plan".
                Assert.Equal("Ground plan", Assert.Single(sheet.viewPorts).Id);
            }
        }
    }
}
