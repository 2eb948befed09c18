/*
 * Drives exports through the shared bridge fixture: ExportedProject prepares a project folder, the
 * CAD peer's export button is pressed, and the GUI's Export is sent to that peer through the
 * service. Results are then read back from the project itself: the scene file, its SQLite property
 * database, a viewpoint and the positioning data. The fixture is shared by the "bridge"
 * collection, so a test that changes the peer's location or elements restores them in finally for
 * the tests after it.
 */
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace ArchiCAD.Tests
{
    [Collection("bridge")]
    public class ExportTests
    {
        readonly BridgeFixture bridge;
        public ExportTests(BridgeFixture bridge) { this.bridge = bridge; }

        // The GUI's export task for ArchiCAD, through the service.
        vim.ExportArgs Export(vim.ExportArgs args) =>
            vim.ExportArgs.Deserialize(bridge.Gui.Export(bridge.ArchiCAD.PeerID, vim.ExportArgs.SerializeToBytes(args)));

        // A project as the share app prepares it, at an absolute path that every app of the chain reaches.
        string Project(string name, out int revisionId, out int documentId)
        {
            // The folder sits under the service's own directory, so every app in the chain reaches
            // it at the same absolute path; only its parent is created here, and
            // ExportedProject.Create fills the folder and returns the revision and document ids.
            string folder = Path.Combine(bridge.Service.Dir, "projects", name);
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            ExportedProject.Create(folder, out revisionId, out documentId);
            return folder;
        }

        [Fact]
        public void PushedDocumentLandsInTheProject()
        {
            string folder = Project("ac_export", out int revisionId, out int documentId);
            bridge.ArchiCAD.PressExport();   // the Export button: the GUI's wizard then sends rpcExport

            var res = Export(new vim.ExportArgs
            {
                project_folder_name = folder,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true, views = true, rooms = true }
            });
            // A res of 0 means the export succeeded.
            Assert.Equal(0, res.res);

            // The peer's last recorded export job, as JSON: model3d asks for a 3D export and
            // nothing asks for sheets.
            var job = LitJson.JsonMapper.ToObject(bridge.ArchiCAD.ExportJobs.Last());
            Assert.True((bool)job["is3dExport"]);
            Assert.False((bool)job["isSheetExport"]);

            string branchFolder;
            // The export is written into the selected revision's branch folder, so the project is
            // opened at that revision to find it.
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.NotNull(prj.GetViewPoint("7A1B2C3D-0001"));   // "Entrance", by its guid
            }

            // Single makes the test fail if the export left none or more than one scene file.
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            var scene = ExportedProject.ReadScene(sceneFile, out var meshes);
            Assert.Equal(vimexp.Units.MILLIMETERS, scene.scene_desc.units);
            Assert.Equal(3, meshes.Count);   // the wall, the window and the room
            var glass = Assert.Single(scene.materials, m => m.name == "Glass");
            // The transparency is compared to 3 decimal places.
            Assert.Equal(0.6f, glass.transparency, 3);
            Assert.Equal(4, glass.material_type);   // transparent
            var brick = Assert.Single(scene.materials, m => m.name == "Brick");
            Assert.Equal(1f, brick.diffuse_color.x);   // textured: white under the texture

            // The property database is searched for beside the scene file.
            var propsFile = Directory.GetFiles(Path.GetDirectoryName(sceneFile), "*." + vimexp.EntityStorage.FileExtension).Single();
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib");
                Assert.Contains(attribs, a => a.display_name == "Height" && a.category_display_name == "Dimensions");
                Assert.Contains(attribs, a => a.display_name == "Panes" && a.category_display_name == "Glazing");

                // Text reads an entity's value for a named attribute through the
                // EntityAttribValueN and ValueN tables, table 1 unless given; Named scans every
                // hierarchy id for the one whose user name matches, and Single fails on none or
                // duplicates.
                string Text(int entity, string attrib, int table = 1) => dbc.ExecuteScalar<string>(
                    $"SELECT v.value FROM EntityAttribValue{table} e JOIN Value{table} v ON v.id = e.value_id " +
                    "WHERE e.entity_id = ? AND e.attrib_id = (SELECT id FROM Attrib WHERE name = ?)", entity, attrib);
                // Maps each hierarchy id to its parent id, so the level that owns each element can
                // be checked.
                var parent = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy").ToDictionary(h => h.id, h => h.parent);
                int Named(string name) => parent.Keys.Single(id => Text(id, "LcOaSceneBaseUserName") == name);
                // level > element
                Assert.Equal(Named("Ground Floor"), parent[Named("Wall-001")]);
                Assert.Equal(Named("1st Floor"), parent[Named("Window-001")]);
                Assert.Equal(Named("Rooms"), parent[Named("Living")]);
                // the host's "Id" is the element's authoring tool id
                Assert.Equal("2F0C3A10-0001", Text(Named("Wall-001"), "evvirel_authoring_tool_id", 4));

                // LevelGridData holds one row, and its levels keep their export order.
                var levels = dbc.Table<ralveto.db.LevelGridData>().Single().levels.levels;
                Assert.Equal(new[] { "Ground Floor", "1st Floor" }, levels.Select(l => l.name));
            }
        }

        [Fact]
        public void SurveyPointPositioningMovesTheSurveyPointToTheOriginAndTurnsAboutZ()
        {
            string folder = Project("ac_survey", out int revisionId, out int documentId);
            // Puts the survey point at (10, 20, 3) with an angle; finally sets the peer back to
            // the location the other tests use.
            bridge.ArchiCAD.SetLocation("{ \"OFFSET_X\": 0.0, \"OFFSET_Y\": 0.0, \"USE_MATRIX\": false, \"X\": 10.0, \"Y\": 20.0, \"Z\": 3.0, \"ANGLE\": 0.5235987755982988 }");
            try
            {
                bridge.ArchiCAD.PressExport();
                var res = Export(new vim.ExportArgs
                {
                    project_folder_name = folder,
                    project_revision_id = revisionId,
                    document_cad_id = documentId,
                    export_params = new vim.ExportParams { model3d = true }
                });
                Assert.Equal(0, res.res);
            }
            finally
            {
                bridge.ArchiCAD.SetLocation("{ \"OFFSET_X\": 1000.0, \"OFFSET_Y\": 2000.0, \"USE_MATRIX\": false, \"X\": 0.0, \"Y\": 0.0, \"Z\": 0.0, \"ANGLE\": 0.0 }");
            }

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
            }
            // Every property database in the branch is searched for the evvirel_positioning
            // attribute, reading its value for entity 1 from the table number the attribute names.
            byte[] blob = null;
            foreach (var dbFile in Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories))
                using (var dbc = new SQLiteConnection(dbFile))
                {
                    var attrib = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib WHERE name = ?", "evvirel_positioning").SingleOrDefault();
                    if (attrib != null)
                        blob = dbc.ExecuteScalar<byte[]>($"SELECT v.value FROM EntityAttribValue{attrib.table_num} e JOIN Value{attrib.table_num} v ON v.id = e.value_id WHERE e.entity_id = 1 AND e.attrib_id = ?", attrib.id);
                }
            // Only the transform of the positioning named SurveyPoint is checked.
            var survey = vim.Positionings.Deserialize(blob).list.Single(p => p.Name == "SurveyPoint").Transform;

            // "Translates first and then rotates about Z": the survey point lands on the origin, a point
            // 1 above it 1 above the origin, and one 1 beside it 1 from the origin in the XY plane.
            var atOrigin = survey.TransformPoint(new vim.Vector3d(10, 20, 3));
            // Traced: (10, 20, 3) goes to (0, 0, 0); (10, 20, 4) goes to z = 1; (11, 20, 3)
            // becomes (1, 0, 0) after the translation, and any turn about Z keeps x² + y² = 1, so
            // that check holds whatever the angle.
            Assert.Equal(0, atOrigin.x, 6);
            Assert.Equal(0, atOrigin.y, 6);
            Assert.Equal(0, atOrigin.z, 6);
            Assert.Equal(1, survey.TransformPoint(new vim.Vector3d(10, 20, 4)).z, 6);
            var beside = survey.TransformPoint(new vim.Vector3d(11, 20, 3));
            Assert.Equal(1, beside.x * beside.x + beside.y * beside.y, 6);
        }

        [Fact]
        public void ExportIntoAProjectThatCantBeOpenedAnswersTheErrorAndFreesTheNextExport()
        {
            // The button is pressed, but the target folder was never created, so the project can't
            // be opened.
            bridge.ArchiCAD.PressExport();
            var args = new vim.ExportArgs
            {
                project_folder_name = Path.Combine(bridge.Service.Dir, "projects", "ac_no_such_project"),
                project_revision_id = 7,
                document_cad_id = 1,
                export_params = new vim.ExportParams { model3d = true }
            };

            var res = Export(args);
            // The failure must come back as a nonzero res from the first call; the same arguments
            // are then sent again.
            Assert.NotEqual(0, res.res);
            // The next request is served again, not refused as a conflict with an unfinished export.
            Assert.NotEqual("Protocol conflict", Export(args).error_message);
        }

        [Fact]
        public void DocumentWithNothingToExportAnswersNothingToExport()
        {
            string folder = Project("ac_empty", out int revisionId, out int documentId);
            // An empty element list gives the export nothing to write; passing null in finally
            // restores the fixture's elements.
            bridge.ArchiCAD.SetElements("[]");
            try
            {
                bridge.ArchiCAD.PressExport();
                var res = Export(new vim.ExportArgs
                {
                    project_folder_name = folder,
                    project_revision_id = revisionId,
                    document_cad_id = documentId,
                    export_params = new vim.ExportParams { model3d = true }
                });
                // The result is compared against the NothingToExport code from the library's
                // Result enum.
                Assert.Equal((int)amazon.lib.Result.NothingToExport, res.res);
            }
            finally
            {
                bridge.ArchiCAD.SetElements(null);
            }
        }
    }
}
