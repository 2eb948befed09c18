/*
 * Runs the RVM importer end to end: export args are serialized, passed to
 * DorviLin.AppMaster.rpcExport, and the answer bytes and the importer's exit code are captured
 * through callbacks. The model file mixes JSON message lines, which open and close groups and
 * carry file and model info, with "mesh" lines for the primitives of a group marked with geometry.
 * The main test reads back meshes, materials, node rows, the group hierarchy with each group's
 * path hash and attributes, and the file comments on the document.
 */
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace Import.FbxRvm.Tests
{
    // ImportRVM: the service's export request reaches Importer.OnExport through the shared DorviLin.AppMaster;
    // the loader feeds the parser's messages and primitives into the scene part.
    public class RvmImporterTests : ImporterTestBase
    {
        /// <summary>
        /// Set by the answer callback; Export deserializes it right after rpcExport returns.
        /// </summary>
        byte[] answer;
        /// <summary>
        /// Starts at 1 so a test can see whether the importer reported a code: 0 after success, -1
        /// after a failure.
        /// </summary>
        int exitCode = 1;

        vim.ExportArgs Export(vim.ExportArgs args, string file)
        {
            // The dispatcher delegate runs each action at once, so the work is done before
            // rpcExport returns.
            var importer = new ImportRVM.Importer(new[] { file }, action => action(), code => exitCode = code);
            new DorviLin.AppMaster(importer).rpcExport(null, vim.ExportArgs.SerializeToBytes(args), a => answer = a, new ralveto.ProgressAsyncBase());
            return vim.ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void ModelIsImported()
        {
            var args = Args("rvm_test");
            // The groups nest /SITE > /ZONE > (/PUMP-1, /PIPE-1); each group with geometry is
            // followed by its mesh line, whose first three numbers match the red and blue
            // materials checked below.
            var file = WriteModel("PLANT_A1.rvm",
                "[{\"FileInfo\":{\"FInfo\":\"AVEVA PDMS\",\"Fnote\":\"note\",\"Fdate\":\"2024-05-01\",\"Fuser\":\"designer\"}}]",
                "[{\"beginModel\":{\"Model project\":\"PLANT\",\"Model Name\":\"MDB-1\"}}]",
                "[{\"beginGroup\":{\"GroupName\":\"/SITE\",\"Attributes\":[{\"name\":\"TYPE\",\"value\":\"SITE\"}]}}]",
                "[{\"beginGroup\":{\"GroupName\":\"/ZONE\",\"Attributes\":[{\"name\":\"TYPE\",\"value\":\"ZONE\"}]}}]",
                "[{\"beginGroup\":{\"GroupName\":\"/PUMP-1\",\"Attributes\":[{\"name\":\"TYPE\",\"value\":\"EQUI\"}]},\"Geometry\":\"true\"}]",
                "mesh 1 0 0  12 0 0 0 1 0 0 1 1 0 0 1 0  6 0 1 2 0 2 3  0",
                "[{\"EndGroup\":{}}]",
                "[{\"beginGroup\":{\"GroupName\":\"/PIPE-1\",\"Attributes\":[{\"name\":\"TYPE\",\"value\":\"PIPE\"}]},\"Geometry\":\"true\"}]",
                "mesh 0 0 1  0  0  6 0 0 0 0 0 2",
                "[{\"EndGroup\":{}}]",
                "[{\"EndGroup\":{}}]",
                "[{\"EndGroup\":{}}]");

            var answered = Export(args, file);
            Assert.True(answered.res == 0, answered.error_message);
            Assert.Equal(0, exitCode);

            ScenePart(args, out var scene, out var meshes, out var nodeFile, out var propsFile);
            // one mesh of two triangles, one of tubes around the line: 0.01 wide, 6 faces a segment
            Assert.Equal(2, meshes.Count);
            Assert.Contains(meshes, m => m.surfaces.Sum(s => s.face_count) == 2);
            Assert.Contains(meshes, m => m.surfaces.Sum(s => s.face_count) == 6);
            Assert.Contains(scene.materials, m => m.diffuse_color.x == 1 && m.diffuse_color.z == 0);
            Assert.Contains(scene.materials, m => m.diffuse_color.x == 0 && m.diffuse_color.z == 1);

            using (var dbc = new SQLiteConnection(nodeFile))
                Assert.Equal(2, dbc.Table<ralveto.db.NodeData>().ToList().Count(n => n.mesh_id != null));

            using (var dbc = new SQLiteConnection(propsFile))
            {
                // the groups nest as the messages did, each with its name, its path id and its PDMS attributes
                var names = Values(dbc, "LcOaSceneBaseUserName").ToDictionary(v => v.Value, v => v.Key);
                var parents = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy").ToDictionary(h => h.id, h => h.parent);
                Assert.Equal(names["/SITE"], parents[names["/ZONE"]]);
                Assert.Equal(names["/ZONE"], parents[names["/PUMP-1"]]);
                Assert.Equal(names["/ZONE"], parents[names["/PIPE-1"]]);
                // The value is parsed as a long and cast to ulong, which keeps all 64 bits, so it
                // can equal the unsigned Hash.
                var ids = dbc.Query<EntityValue>("SELECT e.entity_id AS Key, e.value_id AS Value FROM EntityAttribValue2 e JOIN Attrib a ON a.id = e.attrib_id WHERE a.name = 'evvirel_id'")
                    .ToDictionary(v => v.Key, v => (ulong)long.Parse(v.Value));
                // The zone's id hashes its full path "/SITE/ZONE", while the pump's hashes
                // "/PUMP-1" alone.
                Assert.Equal(vim.EntityPath.CreateFromAuthoringToolId("/SITE/ZONE").Hash, ids[names["/ZONE"]]);
                Assert.Equal(vim.EntityPath.CreateFromAuthoringToolId("/PUMP-1").Hash, ids[names["/PUMP-1"]]);
                Assert.Contains(Values(dbc, "TYPE"), v => v.Key == names["/PIPE-1"] && v.Value == "PIPE");
            }

            // the file's comments on the document
            using (var dbc = new SQLiteConnection(Directory.GetFiles(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(nodeFile))), "*.db", SearchOption.AllDirectories)
                .Single(f => Path.GetFileName(Path.GetDirectoryName(f)) == ".cad")))
            {
                // This database was found three folders above the node file, in a folder named
                // ".cad"; its Attrib rows carry the file info and model messages as file comments.
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib");
                Assert.Contains(attribs, a => a.display_name == "Banner" && a.category_display_name == "PDMS File Comments");
                Assert.Contains(attribs, a => a.display_name == "MDB" && a.category_display_name == "PDMS File Comments");
            }
        }

        [Fact]
        public void MissingFileFails()
        {
            var answered = Export(Args("rvm_missing"), Path.Combine(workingFolder, "none.rvm"));
            // Any nonzero result counts as failure.
            Assert.NotEqual(0, answered.res);
            Assert.Equal(-1, exitCode);
        }

        /// <summary>
        /// Receives the query's Key and Value columns by their aliases.
        /// </summary>
        class EntityValue
        {
            public int Key { get; set; }
            public string Value { get; set; }
        }

        // entity id and text value of an attribute stored one value a row (Attrib.table_num 1)
        static System.Collections.Generic.List<EntityValue> Values(SQLiteConnection dbc, string attribName)
        {
            // "? IN (a.name, a.display_name)" matches either name, and CAST to TEXT gives numbers
            // back as strings.
            return dbc.Query<EntityValue>("SELECT e.entity_id AS Key, CAST(v.value AS TEXT) AS Value FROM EntityAttribValue1 e JOIN Attrib a ON a.id = e.attrib_id JOIN Value1 v ON v.id = e.value_id WHERE ? IN (a.name, a.display_name)", attribName);
        }
    }
}
