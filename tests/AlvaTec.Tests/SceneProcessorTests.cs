/*
 * Runs AppSPMaster's private jobs by reflection against projects and SQLite databases that each
 * test builds in its own temporary working folder, then checks what the jobs wrote: renamed scene
 * blobs and registered parts after an import, props split into per-group tables, point-cloud
 * settings, and a sheet's tile layout. The constructor points the static
 * GlobalConfig.WorkingFolder at that folder, and Dispose puts the old value back and deletes the
 * folder with whatever was written there. Call is the single way into the jobs and rethrows their
 * own exceptions. The import test first builds a project through vimexp with ExportProject, then
 * plants the files the core would leave, then drives doImport through Import, whose
 * RecordingContext catches the exception raised where the job ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SQLite;
using Tests.Shared;
using Xunit;

namespace AlvaTec.Tests
{
    // AppSPMaster's jobs, run through its own methods on projects and databases the tests make.
    // App (a WPF Application) can't start under Mono: doEnd ends the process through App.OpAppExit,
    // so an import runs up to doEnd, whose call fails to load PresentationFramework.
    public class SceneProcessorTests : IDisposable
    {
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public SceneProcessorTests()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            // A GUID in the name gives each test instance its own folder, so one test's projects
            // and databases can't leak into another's.
            workingFolder = Path.Combine(Path.GetTempPath(), "alvatec_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            // Deletion is best effort: an IOException, such as from a file still held open, is
            // swallowed so cleanup can't fail the test, while other exceptions such as
            // UnauthorizedAccessException still propagate.
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }

        static object Call(AppSPMaster master, string method, params object[] args)
        {
            try
            {
                // The lookup covers private instance and static members; a static job ignores
                // master. An unknown name makes GetMethod return null, so Invoke throws
                // NullReferenceException, and an overloaded name throws AmbiguousMatchException.
                return typeof(AppSPMaster).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(master, args);
            }
            catch (TargetInvocationException e)
            {
                // Unwrapping lets asserts see the job's own exception type and message; the
                // rethrow replaces that exception's stack trace with this one.
                throw e.InnerException;
            }
        }

        // Posts of an async void method: where its exception goes once it leaves the method.
        class RecordingContext : SynchronizationContext
        {
            public readonly List<Exception> Errors = new List<Exception>();
            /// <summary>
            /// Each posted callback runs inline instead of being queued. A callback that throws, as
            /// the one carrying an async void method's exception does, is recorded in Errors
            /// instead of reaching the thread pool, where it would end the process.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); } catch (Exception e) { Errors.Add(e); }
            }
        }

        // A project exported by vimexp: an import revision with one CAD document and one scene part.
        static void ExportProject(string folderName, out int documentId, out string partFolder)
        {
            int revisionId;
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folderName)))
            {
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
                var cad = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model");
                // Both ids are read before prj is disposed, because vimexp and the caller reopen
                // the project by revision and document.
                revisionId = prj.currentProjectRev.id;
                documentId = cad.id;
            }
            var project = vimexp.Project.OpenProject(TestScene.Context(folderName, revisionId, documentId), storage => new TestEntityExport(storage));
            var part = project.CreateScenePart("scene1", "model.rvt", null, vim.Transform_d.CreateIdentity(), "Model", null,
                entityId => project.nodesEntities.ExportCategoryAttributes(entityId, "Model", "Model"));
            project.nodesEntities.DoneEntity();
            var scene = new TestScene(part, new TestEntityExport(part.EntityStorage));
            scene.Fill();
            Assert.True(scene.Close(false).IsOk);
            Assert.True(project.Close().IsOk);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folderName)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // LocalFolder is relative to the revision's branch folder, so the project is
                // reopened on that revision to turn it into the path on disk.
                partFolder = Path.Combine(prj.CurrentBranchFolderPath(), part.LocalFolder);
            }
        }

        // An import request as rpcImport hands it on (the arguments read from their bytes), into the
        // latest draft revision. It runs to its end: doEnd, which answers and exits through App, can't
        // load WPF here.
        static void Import(string folderName, int documentId)
        {
            // Any field lost in the serialize-then-deserialize round trip is missing here too,
            // just as it would be for doImport's real caller.
            var args = vim.ExportArgs.Deserialize(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
            {
                project_folder_name = folderName,
                project_revision_id = -1,
                document_cad_id = documentId,
                export_params = new vim.ExportParams()
            }));
            var master = new AppSPMaster(new string[0]);
            var context = new RecordingContext();
            var old = SynchronizationContext.Current;
            // The context is installed before the call so the job's async continuations post to
            // it, and the old one is restored in finally so later code on this thread doesn't run
            // posts inline.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // The reply callback discards the bytes doImport answers with; because an async
                // void method returns no task, Call returns once the job first yields or ends.
                Call(master, "doImport", null, args, (Action<byte[]>)(a => { }), new ralveto.ProgressAsync(null, true));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(old);
            }
            // The run stops at doEnd instead of closing normally, so the project left in the
            // private field is disposed before the test reopens the folder; ?. allows the field to
            // be null.
            var project = (ralveto.Project)typeof(AppSPMaster).GetField("project", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(master);
            project?.Dispose();
            // Exactly one error, doEnd's failure to load PresentationFramework, proves the import
            // ran to its end; an earlier exception, or a second one, fails the test.
            var error = Assert.Single(context.Errors);
            Assert.Contains("PresentationFramework", error.Message);
        }

        [Fact]
        public void ImportRegistersTheConvertedPartAndItsPointCloud()
        {
            ExportProject("import_test", out int documentId, out string partFolder);

            // What the core leaves beside the part's props: the scene definition, its blobs and a point cloud.
            File.WriteAllBytes(Path.Combine(partFolder, "geom.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(partFolder, "mat.bin"), new byte[] { 4, 5 });
            var sceneDef = new vim.Scene3Def();
            sceneDef.blobs.Add(new vim.BlobDef { path = "geom.bin", content_type = 4 });
            sceneDef.blobs.Add(new vim.BlobDef { path = "mat.bin", content_type = 1 });
            using (var fs = File.Create(Path.Combine(partFolder, "scene")))
                vim.Scene3Def.Serialize(fs, sceneDef);
            Directory.CreateDirectory(Path.Combine(partFolder, "pointcloud"));
            // The hashes are taken before the import, which renames the files to these values and
            // removes the originals.
            ulong geomHash = vim.Hash.file(Path.Combine(partFolder, "geom.bin"));
            ulong matHash = vim.Hash.file(Path.Combine(partFolder, "mat.bin"));

            Import("import_test", documentId);

            // The blobs are renamed to their content hashes and the scene definition names them so.
            Assert.False(File.Exists(Path.Combine(partFolder, "geom.bin")));
            Assert.True(File.Exists(Path.Combine(partFolder, geomHash.ToString())));
            Assert.True(File.Exists(Path.Combine(partFolder, matHash.ToString())));
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("import_test")))
            {
                prj.Prj4_SelectRevisonById(prj.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Draft));
                var parts = prj.Prj5_GetCadParts(documentId);
                // Single fails unless exactly one of the document's parts carries a scene
                // definition.
                var part = parts.Single(p => p.scene_definition != null);
                var sceneItem = Assert.Single(part.scene_definition.Location.items);
                // The scene file is renamed too: its stored name is its hash written as a decimal
                // string.
                Assert.Equal(sceneItem.hash.ToString(), sceneItem.file_name);
                using (var fs = File.OpenRead(Path.Combine(partFolder, sceneItem.file_name)))
                    Assert.Equal(new[] { geomHash.ToString(), matHash.ToString() }, vim.Scene3Def.Deserialize(fs).blobs.Select(b => b.path));
                Assert.Equal(geomHash, Assert.Single(part.scene_texs.Location.items).hash);      // content type 4: geometry
                var mat = Assert.Single(part.scene_items.Location.items);                         // others: materials
                Assert.Equal(matHash, mat.hash);
                Assert.Equal(1, mat.cloud_flags);
                // The point cloud the core left is registered as its own part, with the props of the scene.
                var pc = prj.Prj5_GetCadPart(part.part_external_uuid + "_pc");
                Assert.NotNull(pc);
                Assert.Equal(part.scene_props.Location.items[0].file_name, pc.scene_props.Location.items[0].file_name);
            }

            // A part already converted in this revision is skipped: what the core left is not taken again.
            File.WriteAllBytes(Path.Combine(partFolder, "scene"), new byte[0]);
            // The second run must also end in doEnd's single error, so skipping the part doesn't
            // stop the import early.
            Import("import_test", documentId);
            // An import that took the part again would rename this emptied scene file, so finding
            // it still under its old name shows the part was skipped.
            Assert.True(File.Exists(Path.Combine(partFolder, "scene")));
        }

        [Fact]
        public void PropsAreSplitIntoTablesPerAttributeGroup()
        {
            // Attribute 1 alone passes the 10000-row limit of a table; attributes 2 and 3 share the next one.
            string dbPath = Path.Combine(workingFolder, "props.db");
            using (var dbc = new SQLiteConnection(dbPath))
            {
                dbc.CreateTable<ralveto.db.Attrib>();
                dbc.CreateTable<ralveto.db.EntityAttribValue>();
                dbc.CreateTable<ralveto.db.ValueBlob>();
                dbc.Execute("CREATE TABLE Hierarhy ('id' integer primary key, 'parent' integer)");
                // Running the ten thousand inserts in one transaction keeps setup fast, because
                // outside one SQLite commits every insert separately.
                dbc.RunInTransaction(() =>
                {
                    for (int i = 1; i <= 3; i++)
                        dbc.Insert(new ralveto.db.Attrib());
                    for (int i = 1; i <= 4; i++)
                        dbc.Insert(new ralveto.db.ValueBlob { value = new byte[] { (byte)i } });
                    // Entities 1 to 10001 give attribute 1 one row over the 10000 limit, so it
                    // needs a table of its own; 1 + e % 2 gives 2 for e = 1 and 1 for e = 2, so
                    // attribute 1 uses values 1 and 2 only.
                    for (int e = 1; e <= 10001; e++)
                        dbc.Execute("INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) VALUES (?, 1, ?)", e, 1 + e % 2);
                    // Attribute 2 on entities 1 and 2 with value 3, plus attribute 3 on entity 1
                    // with value 4: three rows that fit together in the second table.
                    dbc.Execute("INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) VALUES (1, 2, 3), (2, 2, 3), (1, 3, 4)");
                    dbc.Execute("INSERT INTO Hierarhy (id, parent) VALUES (1, 0), (2, 1)");
                });
            }

            // The using block above has closed the connection, so the job opens the file by path
            // and sees the committed rows.
            Call(new AppSPMaster(new string[0]), "makePropsSeparate", dbPath);

            using (var dbc = new SQLiteConnection(dbPath))
            {
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib ORDER BY id");
                // Attribute 1 gets table 1 and is the only one flagged as alone in its table;
                // attributes 2 and 3 share table 2.
                Assert.Equal(new[] { 1, 2, 2 }, attribs.Select(a => a.table_num));
                Assert.Equal(new[] { 1, 0, 0 }, attribs.Select(a => a.one_attrib_in_table));
                Assert.Equal(10001, dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM EntityAttribValue1 WHERE attrib_id = 1"));
                // Each group also gets a Value table holding only the blobs its rows use: 1 and 2
                // for the first group, 3 and 4 for the second.
                Assert.Equal(new long[] { 1, 2 }, dbc.QueryScalars<long>("SELECT id FROM Value1 ORDER BY id"));
                Assert.Equal(new[] { "1 2 3", "1 3 4", "2 2 3" },
                    dbc.QueryScalars<string>("SELECT entity_id || ' ' || attrib_id || ' ' || value_id FROM EntityAttribValue2 ORDER BY 1"));
                Assert.Equal(new long[] { 3, 4 }, dbc.QueryScalars<long>("SELECT id FROM Value2 ORDER BY id"));
                Assert.Equal(new byte[] { 4 }, dbc.ExecuteScalar<byte[]>("SELECT value FROM Value2 WHERE id = 4"));
                Assert.Equal(0, dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('EntityAttribValue', 'Value')"));
            }
        }

        /// <summary>
        /// Reads one key of lm_settings from the project's editor scene settings as a double; a
        /// missing key, or a value that isn't a double, makes it throw.
        /// </summary>
        static double LmSetting(ralveto.Project prj, string key)
        {
            return (double)prj.Prj4_EditorSceneSettingsJson()["lm_settings"][key];
        }

        [Fact]
        public void PointCloudSettingsFollowTheImportedSpacing()
        {
            var master = new AppSPMaster(new string[0]);
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("settings_test")))
            {
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));

                // No settings yet: the spacing and a point size for it are written.
                Call(master, "TryUpdatePointCloudDistanceAndSize", prj, 0.04f);
                // The comparison allows 5 decimal places because the spacing goes in as a float
                // and comes back as a double, and 0.04f is not exactly 0.04.
                Assert.Equal(0.04, LmSetting(prj, "PointCloudDistance"), 5);
                // The point size is five times the spacing: 0.04 gives 0.2 here, and 0.1 gives 0.5
                // below.
                Assert.Equal(0.2, LmSetting(prj, "СloudPointSize"), 5);

                // Another spacing: both follow it.
                Call(master, "TryUpdatePointCloudDistanceAndSize", prj, 0.1f);
                Assert.Equal(0.1, LmSetting(prj, "PointCloudDistance"), 5);
                Assert.Equal(0.5, LmSetting(prj, "СloudPointSize"), 5);

                // A point size chosen without a spacing is kept; other settings stay.
                var json = LitJson.JsonMapper.ToObject("{\"lm_settings\":{\"СloudPointSize\":0.3},\"settings\":{\"grid\":true}}");
                Assert.True(prj.Prj4_UpdateEditorSceneSettingsJson(json));
                // By that rule 0.02 would give 0.1, so reading back the stored 0.3 shows a chosen
                // size is kept while the spacing still follows.
                Call(master, "TryUpdatePointCloudDistanceAndSize", prj, 0.02f);
                Assert.Equal(0.02, LmSetting(prj, "PointCloudDistance"), 5);
                Assert.Equal(0.3, LmSetting(prj, "СloudPointSize"), 5);
                Assert.True((bool)prj.Prj4_EditorSceneSettingsJson()["settings"]["grid"]);
            }
        }

        // A host's sheet collector: sheets are exported as images, which the scene processor tiles.
        class TestPlansExporter : ralveto.PlansExporter
        {
            public TestPlansExporter(vimexp.Project prj) : base(prj) { SheetExt = ".png"; }
            public override string SheetCategoryName => "Sheets";
            public override string SheetExt { get; protected set; }
        }

        [Fact]
        public void SheetTilesLayoutIsRecordedForTheSheet()
        {
            int revisionId;
            string imageName;
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("sheets_test")))
            {
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
                revisionId = prj.currentProjectRev.id;
                var cad = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model");
                // No entity-export factory is passed, because this test makes sheets only and no
                // scene parts.
                var project = vimexp.Project.OpenProject(TestScene.Context("sheets_test", revisionId, cad.id), null);
                var plans = new TestPlansExporter(project);
                plans.PrepareSheetsFolders();
                var sheet = new vim.SSheetImport { guid = "sheet-1", number = "A101", name = "Plan" };
                var sheetPath = plans.MakeSheetFilePath(sheet);
                File.WriteAllBytes(sheetPath, new byte[] { 1, 2, 3 });
                File.WriteAllBytes(plans.GetThumbPath(sheetPath), new byte[] { 4 });
                imageName = Path.GetFileNameWithoutExtension(sheetPath);
                plans.Add(sheet);
                project.planesExp = plans;
                Assert.True(project.Close().IsOk);
            }

            var master = new AppSPMaster(new string[0]);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("sheets_test")))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // The layout the tiler writes for the sheet image.
                string layout = Path.Combine(prj.CurrentBranchFolderPath(), ".sheets", ".tiles", imageName);
                Directory.CreateDirectory(Path.GetDirectoryName(layout));
                // Four bytes are written, so the size recorded below must be 4.
                File.WriteAllBytes(layout, new byte[] { 5, 6, 7, 8 });

                // MakeSheetTiles works on AppSPMaster's private project field, so the open
                // project, with its revision selected, is put there directly.
                typeof(AppSPMaster).GetField("project", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(master, prj);
                Call(master, "MakeSheetTiles");

                var body = (ralveto.Project.SheetContent)prj.GetSheet("sheet-1").body;
                var item = body.GetLocation(body.GetIndexBySubtype(ralveto.Project.ContentSubtype.TilesLayout));
                Assert.Equal(imageName, item.file_name);
                Assert.Equal(vim.Hash.file(layout), item.hash);
                Assert.Equal(4, item.size);
                // The path built with Path.Combine is compared after turning backslashes into
                // slashes, so the check holds whichever separator FullLocalPath joins with.
                Assert.Equal(layout, body.FullLocalPath(ralveto.Project.ContentSubtype.TilesLayout, null).Replace('\\', '/'));
            }
        }
    }
}
