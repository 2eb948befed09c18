/*
 * Runs the Navisworks plug-in's export request end to end against the shared host fixture. A
 * serialized request goes through host.Request, the answer's result code is checked, and then the
 * files the export wrote into the project's current branch folder are read back. The scene file
 * gives units, meshes and materials. The entity storage under a .scene folder is queried with
 * SQLite for text properties and the item hierarchy. A second test sends a truncated request body
 * and expects an error answer with a message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>The service's export request to the Navisworks plug-in, handed to its master client (AppNavisMaster).</summary>
    [Collection("Navisworks")]
    public class NavisworksExportTests
    {
        /// <summary>
        /// Supplied by xUnit from the Navisworks collection fixture, so every test in the
        /// collection talks to the same host and document.
        /// </summary>
        readonly NavisworksHost host;
        public NavisworksExportTests(NavisworksHost host) { this.host = host; }

        /// <summary>
        /// Row shape for Props: the property names match the column aliases in its query, which is
        /// how SQLite-net maps result columns to members.
        /// </summary>
        class Prop { public int entity { get; set; } public string category { get; set; } public string name { get; set; } public string value { get; set; } }

        /// <summary>
        /// For each n in 1, 3, 4 and 5, joins Attrib with EntityAttribValue{n} and Value{n} and
        /// keeps attributes whose table_num is n and value_type is 5. All four pairs of tables must
        /// exist in the storage, or the query for the missing one throws.
        /// </summary>
        static List<Prop> Props(SQLiteConnection dbc) => new[] { 1, 3, 4, 5 }.SelectMany(n => dbc.Query<Prop>(
            "SELECT e.entity_id AS entity, a.category_display_name AS category, a.display_name AS name, v.value AS value " +
            $"FROM Attrib a JOIN EntityAttribValue{n} e ON e.attrib_id = a.id JOIN Value{n} v ON v.id = e.value_id WHERE a.table_num = {n} AND a.value_type = 5")).ToList();

        [Fact]
        public void ExportWritesTheModelIntoTheProject()
        {
            var args = host.Args;
            // Both the model and the views are requested, so the export writes the scene and the
            // properties checked below.
            args.export_params = new vim.ExportParams { model3d = true, views = true };
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            // res 0 is success; any other code fails the test here, before any files are looked
            // for.
            Assert.Equal(0, answer.res);

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                // The request's revision is selected first, so CurrentBranchFolderPath names that
                // revision's branch.
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
            }

            // Single makes the test fail if the export wrote no scene file or more than one.
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            var sceneDef = ExportedProject.ReadScene(sceneFile, out var meshes);
            Assert.Equal(vimexp.Units.METERS, sceneDef.scene_desc.units);
            Assert.Equal(2, meshes.Count);
            // Each of the two meshes must total 12 faces across all its surfaces, however the
            // faces are split between surfaces.
            Assert.All(meshes, m => Assert.Equal(12, m.surfaces.Sum(s => s.face_count)));
            // Allows 1e-3 of error on the red and blue channels only; green is not compared.
            Assert.Contains(sceneDef.materials, m => System.Math.Abs(m.diffuse_color.x - 0.5f) < 1e-3 && System.Math.Abs(m.diffuse_color.z - 0.5f) < 1e-3);

            // Only the entity storage file inside a .scene directory is wanted; Single fails if
            // there is none there or more than one.
            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var props = Props(dbc);
                // Single requires each name to belong to exactly one item entity, so a duplicate
                // name fails the test.
                int wall = props.Single(p => p.category == "Item" && p.name == "Name" && p.value == "Wall").entity;
                int column = props.Single(p => p.category == "Item" && p.name == "Name" && p.value == "Column").entity;
                int level = props.Single(p => p.category == "Item" && p.name == "Name" && p.value == "Level 1").entity;
                Assert.Contains(props, p => p.entity == wall && p.category == "Element" && p.name == "Category" && p.value == "Walls");
                Assert.Contains(props, p => p.entity == column && p.category == "Material" && p.name == "Name" && p.value == "Concrete");
                // each item's authoring tool id is its Revit element id, as switchback and clashes look items up
                Assert.Contains(props, p => p.entity == wall && p.name == "Authoring Tool Id" && p.value == "1001");
                // Hierarhy is the table name as the storage spells it; parent holds the entity id
                // of the item's parent node.
                var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                Assert.Equal(level, hierarchy.Single(h => h.id == wall).parent);
                Assert.Equal(level, hierarchy.Single(h => h.id == column).parent);
            }
        }

        [Fact]
        public void MalformedExportRequestIsAnsweredWithTheError()
        {
            // a project name that claims 100 bytes and carries one
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", new byte[] { 0x0A, 0x64, 0x41 }));
            // -3 is the result code the plug-in answers this malformed request with, and the error
            // message must be filled as well.
            Assert.Equal(-3, (int)answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }
    }
}
