/*
 * Runs the FBX loader directly and checks what it writes into a prepared project revision. That
 * covers the scene's units, meshes, materials and textures, the node database's transforms and
 * mesh counts, the property database's ids, and the project's view points. Each test gets
 * ExportArgs for a fresh project from Args, writes a text model into the working folder with
 * WriteModel, calls Load, and reads the single scene part back with ScenePart. LargeMeshIsSplit
 * lowers a global face limit and restores it in a finally block, so other tests still see the
 * original limit.
 */
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace Import.FbxRvm.Tests
{
    // ImportFBX: the loader that Importer.OnExport runs on the program's dispatcher (OnExport and ExitApp
    // name WPF's Application, which Mono lacks, so the test enters at the loader with the progress bar
    // OnExport makes). The FBX scene is read by the FbxWrapper stand-in.
    public class FbxImporterTests : ImporterTestBase
    {
        static amazon.lib.ResultInfo Load(vim.ExportArgs args, string file)
        {
            // The loader type is found by name in the importer's assembly. If the type is renamed,
            // GetType returns null and the next call throws a NullReferenceException at run time;
            // the build does not catch it.
            var loader = typeof(ImportFBX.Importer).Assembly.GetType("ImportFBX.vizFBX_Loader");
            var pb = new Evvirel.ProgressBar(null, null, new ralveto.ProgressAsyncBase());
            // Load_FBX is static, hence the null target. Invoke wraps any exception the loader
            // throws in a TargetInvocationException, so loader failures appear under that type in
            // the test output.
            return (amazon.lib.ResultInfo)loader.GetMethod("Load_FBX").Invoke(null, new object[] { args, file, pb });
        }

        [Fact]
        public void SceneIsImported()
        {
            var args = Args("fbx_test");
            File.WriteAllBytes(Path.Combine(workingFolder, "wood.png"), new byte[] { 137, 80, 78, 71 });
            // The Box transform ends in 10 0 0, which the node-database check reads back as
            // Orig.x. Camera1 is the node whose name the view-point check looks up.
            var file = WriteModel("box.fbx",
                "units meters",
                "node Box",
                "  transform 1 0 0  0 1 0  0 0 1  10 0 0",
                "  material Wood 0.5 0.4 0.3 wood.png",
                "  v 0 0 0 0 0", "  v 1 0 0 1 0", "  v 1 1 0 1 1", "  v 0 1 0 0 1",
                "  f 0 1 2 3",
                "end",
                "node Camera1",
                "  transform 1 0 0  0 1 0  0 0 1  0 -5 2",
                "  camera",
                "end");

            var result = Load(args, file);
            // Passing result.ToString() as the message makes a failed import print its result code
            // and info.
            Assert.True(result.IsOk, result.ToString());

            // Besides returning the files, ScenePart asserts that the document got exactly one CAD
            // part.
            ScenePart(args, out var scene, out var meshes, out var nodeFile, out _);
            Assert.Equal(vimexp.Units.METERS, scene.scene_desc.units);
            var mesh = Assert.Single(meshes);
            Assert.Equal(2, mesh.surfaces.Sum(s => s.face_count)); // the quad as a fan of two triangles
            var wood = Assert.Single(scene.materials, m => m.name == "Wood");
            Assert.Equal(1f, wood.diffuse_color.x); // white under its texture
            var texture = Assert.Single(scene.textures);
            Assert.Equal(wood.diffuse_map_id, texture.id);

            using (var dbc = new SQLiteConnection(nodeFile))
            {
                // Single demands exactly one node row with a mesh id, so the Camera1 node must
                // carry no mesh.
                var node = dbc.Table<ralveto.db.NodeData>().ToList().Single(n => n.mesh_id != null);
                Assert.Equal(1, node.mesh_count);
                var transform = new MemoryStream();
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(transform, node.transform); // the length-delimited form
                // Writing leaves the stream at its end, so it is rewound before the parser reads
                // the length prefix back.
                transform.Position = 0;
                Assert.Equal(10, vim.Transform_d.DeserializeLengthDelimited(transform).Orig.x);
            }

            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                // The revision is selected before reading view points, as ScenePart does before
                // locating its files.
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                Assert.NotNull(prj.GetViewPoint("Camera1"));
                Assert.Equal("home view point", prj.HomeViewPointUUID);
                Assert.NotNull(prj.GetViewPoint("home view point"));
            }
        }

        [Fact]
        public void LargeMeshIsSplit()
        {
            var args = Args("fbx_split");
            // The strip has four triangles, so a limit of two faces per piece must give exactly
            // two pieces.
            var file = WriteModel("strip.fbx",
                "units meters",
                "node Strip",
                "  material Red 1 0 0",
                "  v 0 0 0 0 0", "  v 1 0 0 1 0", "  v 0 1 0 0 1", "  v 1 1 0 1 1", "  v 0 2 0 0 0", "  v 1 2 0 1 0",
                "  f 0 1 2", "  f 2 1 3", "  f 2 3 4", "  f 4 3 5",
                "end");
            // SettingsInstance is shared global state. The limit is lowered only around Load and
            // restored in finally, so a failing assertion cannot leave later tests with a two-face
            // limit.
            var settings = ralveto.Utils.GlobalConfig.SettingsInstance;
            var maxFaces = settings.MaxMeshFaces;
            settings.MaxMeshFaces = 2; // pieces of at most two triangles
            try
            {
                var result = Load(args, file);
                Assert.True(result.IsOk, result.ToString());
            }
            finally
            {
                settings.MaxMeshFaces = maxFaces;
            }

            ScenePart(args, out _, out var meshes, out var nodeFile, out _);
            Assert.Equal(2, meshes.Count);
            Assert.All(meshes, m => Assert.Equal(2, m.surfaces.Sum(s => s.face_count)));
            using (var dbc = new SQLiteConnection(nodeFile))
                Assert.Equal(2, dbc.Table<ralveto.db.NodeData>().ToList().Single(n => n.mesh_id != null).mesh_count);
        }

        [Fact]
        public void NodeIdsComeFromTheNodeNames()
        {
            var args = Args("fbx_ids");
            var result = Load(args, WriteModel("two.fbx",
                "node Wall", "  v 0 0 0", "  v 1 0 0", "  v 0 1 0", "  f 0 1 2", "end",
                "node Door", "  v 0 0 1", "  v 1 0 1", "  v 0 1 1", "  f 0 1 2", "end"));
            Assert.True(result.IsOk, result.ToString());

            // the same names give the same ids in every import, and the two nodes differ
            ScenePart(args, out _, out _, out _, out var propsFile);
            using (var dbc = new SQLiteConnection(propsFile))
            {
                // An attribute's table_num tells which numbered EntityAttribValue table holds its
                // rows, so the next query is built with that number.
                int table = dbc.ExecuteScalar<int>("SELECT table_num FROM Attrib WHERE name = 'evvirel_id'");
                var ids = dbc.QueryScalars<long>($"SELECT e.value_id FROM EntityAttribValue{table} e JOIN Attrib a ON a.id = e.attrib_id WHERE a.name = 'evvirel_id'");
                // Each expected id is the hash of the node name taken as an authoring-tool id,
                // cast to long to compare with value_id. Contains accepts the ids in any order.
                Assert.Contains((long)vim.EntityPath.CreateFromAuthoringToolId("Wall").Hash, ids);
                Assert.Contains((long)vim.EntityPath.CreateFromAuthoringToolId("Door").Hash, ids);
            }
        }

        [Fact]
        public void MissingFileFails()
        {
            // The path lies in this test's fresh working folder and is never written, so the file
            // cannot exist.
            var result = Load(Args("fbx_missing"), Path.Combine(workingFolder, "none.fbx"));
            Assert.Equal(amazon.lib.Result.E_FAIL, result.res);
            Assert.Contains("doesn't exist", result.info);
        }

        [Fact]
        public void UnreadableFileAfterAnImportFails()
        {
            // A good one-triangle import runs first, so the parse failure is checked on a loader
            // that has already completed an import.
            var first = Load(Args("fbx_first"), WriteModel("tri.fbx", "node Tri", "  v 0 0 0", "  v 1 0 0", "  v 0 1 0", "  f 0 1 2", "end"));
            Assert.True(first.IsOk, first.ToString());

            var result = Load(Args("fbx_unreadable"), WriteModel("bad.fbx", "no such statement"));
            Assert.Equal(amazon.lib.Result.E_FAIL, result.res);
            // Equal demands the exact info text, not just a part of it.
            Assert.Equal("Error parsing FBX file", result.info);
        }
    }
}
