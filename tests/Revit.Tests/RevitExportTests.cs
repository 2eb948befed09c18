/*
 * Exercises the Revit plug-in's export request through the RevitHost fixture. Each test builds
 * export arguments for its own project name with NewExportArgs and sends rpcExport. It then opens
 * the written project and its branch folder to read the scene, mesh bounds, materials, properties
 * and hierarchy. Some tests first add elements or views to the shared document on the Revit
 * thread, or change a global tree setting, and remove or restore them in finally blocks so later
 * tests see the original model. Bounds reads positions straight from the scene file, and
 * ReadTransform decodes node transforms stored in the node database.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Revit.Tests
{
    /// <summary>The service's export request to the Revit plug-in, handed to its master client (AppRevitMaster).</summary>
    [Collection("Revit")]
    public class RevitExportTests
    {
        /// <summary>
        /// Supplied from the Revit collection fixture; all tests in the collection share this host
        /// and its document.
        /// </summary>
        readonly RevitHost host;
        public RevitExportTests(RevitHost host) { this.host = host; }

        class Prop { public int entity { get; set; } public string category { get; set; } public string name { get; set; } public string value { get; set; } }

        /// <summary>The text properties of the scene part's entities (each text attribute's values are in the tables of its table_num).</summary>
        static List<Prop> Props(SQLiteConnection dbc) => new[] { 1, 3, 4, 5 }.Where(n => dbc.ExecuteScalar<int>(
            "SELECT count(*) FROM sqlite_master WHERE name = ?", "Value" + n) > 0).SelectMany(n => dbc.Query<Prop>(
            "SELECT e.entity_id AS entity, a.category_display_name AS category, a.display_name AS name, v.value AS value " +
            $"FROM Attrib a JOIN EntityAttribValue{n} e ON e.attrib_id = a.id JOIN Value{n} v ON v.id = e.value_id WHERE a.table_num = {n} AND a.value_type = 5")).ToList();

        /// <summary>A mesh's extents (min x, y, z, max x, y, z) from its positions, stored after its indexes at its storage offset.</summary>
        static float[] Bounds(string sceneFile, vimexp.MeshDesc mesh)
        {
            // The file is opened afresh for each mesh and closed when the reader is disposed.
            using (var reader = new BinaryReader(File.OpenRead(sceneFile)))
            {
                reader.BaseStream.Seek(mesh.storage.offset, SeekOrigin.Begin);
                // The first Int32 at the offset counts the indexes, 4 bytes each, which are
                // skipped; for example, a count of 36 skips 144 bytes.
                reader.ReadBytes(reader.ReadInt32() * 4);
                // The next Int32 counts the position floats, which are read as x, y, z in turn.
                var p = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadSingle()).ToArray();
                // Splits the flat array by index modulo 3; for example, [0,0,0, 10,0.5,10] gives x
                // [0,10], y [0,0.5] and z [0,10].
                var axes = Enumerable.Range(0, 3).Select(a => p.Where((v, i) => i % 3 == a).ToArray()).ToArray();
                // Returns all three minimums, then all three maximums; a mesh with no positions
                // makes Min throw.
                return axes.Select(a => a.Min()).Concat(axes.Select(a => a.Max())).ToArray();
            }
        }

        /// <summary>
        /// The stored bytes have no length prefix, so WriteBytes adds one and the length-delimited
        /// deserializer reads it back.
        /// </summary>
        static vim.Transform_d ReadTransform(byte[] bytes)
        {
            var stream = new MemoryStream();
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, bytes);
            // Rewinds the stream to the start before reading.
            stream.Position = 0;
            return vim.Transform_d.DeserializeLengthDelimited(stream);
        }

        [Fact]
        public void ASecondExportIntoTheSameRevisionIsWrittenLikeTheFirst()
        {
            // the document already has its hierarchy from the first export
            var args = host.NewExportArgs("revit_export_twice");
            args.export_params = new vim.ExportParams { model3d = true };
            // The first export must succeed before the second is sent with the same args, so both
            // go into the same project and revision.
            Assert.Equal(0, vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args))).res);
            // export_params is set anew for the second request.
            args.export_params = new vim.ExportParams { model3d = true };
            var second = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            // When res is not 0, the export's error message becomes the failure text.
            Assert.True(second.res == 0, second.error_message);
        }

        [Fact]
        public void ExportWritesTheModelIntoTheProject()
        {
            var args = host.NewExportArgs("revit_export");
            args.export_params = new vim.ExportParams { model3d = true };
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            Assert.Equal(0, answer.res);

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
                // The document's CAD parts were recorded under the request's document_cad_id.
                Assert.NotEmpty(prj.Prj5_GetCadParts(args.document_cad_id));
                // the active 3D view became the project's home viewpoint
                Assert.True(prj.HasHomeViewpoint);
            }
            // First, not Single: only the first scene file found is read.
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).First();
            var sceneDef = ExportedProject.ReadScene(sceneFile, out var meshes);
            Assert.Equal(2, meshes.Count);
            // the elements' geometry where it stands in the model (Revit's feet, Z up)
            var bounds = meshes.Select(m => Bounds(sceneFile, m)).ToList();
            // Floats are compared exactly: one mesh spans 10 by 0.5 by 10 from the origin, the
            // other 10 by 10 in plan, from z -1 to 0.
            Assert.Contains(bounds, b => b.SequenceEqual(new float[] { 0, 0, 0, 10, 0.5f, 10 }));
            Assert.Contains(bounds, b => b.SequenceEqual(new float[] { 0, 0, -1, 10, 10, 0 }));
            var brick = Assert.Single(sceneDef.materials, m => m.name == "Brick");
            // Colors are compared to 2 decimal places; blue is not checked.
            Assert.Equal(0.8f, brick.diffuse_color.x, 2);
            Assert.Equal(0.2f, brick.diffuse_color.y, 2);

            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var props = Props(dbc);
                // Exactly one Fire Rating property may exist, and it belongs to the wall.
                var fire = Assert.Single(props, p => p.name == "Fire Rating");
                Assert.Equal("2h", fire.value);
                // the hierarchy: level, category, element
                int Entity(string name) => props.Single(p => p.category == "Item" && p.name == "Name" && p.value == name).entity;
                var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                int Parent(int id) => hierarchy.Single(h => h.id == id).parent;
                Assert.Equal(fire.entity, Entity("Wall A"));
                // The chain runs Wall A under Walls and Walls under Level 1; Floor B sits under
                // Floors.
                Assert.Equal(Entity("Walls"), Parent(Entity("Wall A")));
                Assert.Equal(Entity("Level 1"), Parent(Entity("Walls")));
                Assert.Equal(Entity("Floors"), Parent(Entity("Floor B")));
                // The Element ID category holds the wall's id, 1003, as text.
                Assert.Equal("1003", props.Single(p => p.entity == fire.entity && p.category == "Element ID").value);
            }
        }
    
        [Fact]
        public void WithoutLevelGroupingTheElementsAreFiledUnderTheirCategories()
        {
            // the setting RevitTreeFlags groups by category and family only (no level nodes)
            var treeFlags = ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags;
            ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags = 6;
            try
            {
                var args = host.NewExportArgs("revit_export_no_levels");
                args.export_params = new vim.ExportParams { model3d = true };
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
                string branchFolder;
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
                {
                    prj.Prj4_SelectRevisonById(args.project_revision_id);
                    branchFolder = prj.CurrentBranchFolderPath();
                }
                ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).First(), out var meshes);
                Assert.Equal(2, meshes.Count);
                var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                    .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
                using (var dbc = new SQLiteConnection(propsFile))
                {
                    var props = Props(dbc);
                    int Entity(string name) => props.Single(p => p.category == "Item" && p.name == "Name" && p.value == name).entity;
                    var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                    // With these flags, Wall A hangs directly from Walls, and no item is named
                    // Level 1.
                    Assert.Equal(Entity("Walls"), hierarchy.Single(h => h.id == Entity("Wall A")).parent);
                    Assert.DoesNotContain(props, p => p.category == "Item" && p.name == "Name" && p.value == "Level 1");
                }
            }
            finally
            {
                ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags = treeFlags;
            }
        }
    
        [Fact]
        public void ViewsExportAddsTheModels3dViewsAsViewpoints()
        {
            // a second 3D view, cut by a section box 10 ft across round the origin
            Autodesk.Revit.DB.View3D section = null;
            // Document edits go through the Revit thread, both here and in the cleanup.
            host.OnRevitThread(() =>
            {
                section = host.Doc.AddElement(new Autodesk.Revit.DB.View3D { Name = "Section A" });
                section.SetSectionBox(new Autodesk.Revit.DB.BoundingBoxXYZ { Min = new Autodesk.Revit.DB.XYZ(-5, -5, -5), Max = new Autodesk.Revit.DB.XYZ(5, 5, 5) });
            });
            try
            {
                var args = host.NewExportArgs("revit_views");
                args.export_params = new vim.ExportParams { model3d = true, views = true };
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
                {
                    prj.Prj4_SelectRevisonById(args.project_revision_id);
                    // Keyed by the last element of each viewpoint's path, which is its name; each
                    // body is decoded as SViewPoint5.
                    var views = prj.GetViewPoints().ToDictionary(v => v.path.Last(), v => vim.SViewPoint5.Deserialize(v.body.Location.storage));
                    // Ordinal order puts "Section A" before "{3D}", since 'S' sorts below '{'.
                    Assert.Equal(new[] { "Section A", "{3D}" }, views.Keys.OrderBy(k => k, System.StringComparer.Ordinal));
                    Assert.Equal("{3D}", prj.HomeViewPoint.path.Last());
                    // The section box gives six planes; the {3D} view has none, whether its
                    // sections are null or empty.
                    Assert.Equal(6, views["Section A"].sections.Count);
                    Assert.Empty(views["{3D}"].sections ?? new System.Collections.Generic.List<vim.SPlane5>());
                }
            }
            finally
            {
                // The added view is deleted whether the assertions passed or not.
                host.OnRevitThread(() => host.Doc.Delete(section.Id));
            }
        }
    
        [Fact]
        public void FamilyInstancesAreExportedUnderTheirTransforms()
        {
            // two chairs of one family type, placed at (20, 0, 0) and turned a quarter round Z at (30, 0, 0)
            var chairs = new List<Autodesk.Revit.DB.FamilyInstance>();
            host.OnRevitThread(() =>
            {
                var symbol = host.Doc.AddElement(new Autodesk.Revit.DB.FamilySymbol { Name = "Chair", FamilyName = "Chairs" });
                // Two transforms: a translation by (20, 0, 0), and a rotation by π/2 about Z whose
                // origin is set after the loop.
                foreach (var t in new[] { Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ(20, 0, 0)),
                    Autodesk.Revit.DB.Transform.CreateRotation(Autodesk.Revit.DB.XYZ.BasisZ, System.Math.PI / 2) })
                {
                    var chair = host.Doc.AddElement(new Autodesk.Revit.DB.FamilyInstance { Name = "Chair", Symbol = symbol, TypeId = symbol.Id, Transform = t,
                        Category = new Autodesk.Revit.DB.Category(Autodesk.Revit.DB.BuiltInCategory.OST_Furniture, "Furniture") });
                    // Each chair gets the same 2 by 1 by 3 box from the origin, in family space.
                    chair.Geometry.Add(RevitExample.ExampleModel.Box(new Autodesk.Revit.DB.XYZ(0, 0, 0), new Autodesk.Revit.DB.XYZ(2, 1, 3), Autodesk.Revit.DB.ElementId.InvalidElementId));
                    chairs.Add(chair);
                }
                // The rotated chair's origin is moved to (30, 0, 0), so it is both turned and
                // placed there.
                chairs[1].Transform.Origin = new Autodesk.Revit.DB.XYZ(30, 0, 0);
            });
            try
            {
                var args = host.NewExportArgs("revit_instances");
                args.export_params = new vim.ExportParams { model3d = true };
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
                string branchFolder;
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
                {
                    prj.Prj4_SelectRevisonById(args.project_revision_id);
                    branchFolder = prj.CurrentBranchFolderPath();
                }
                var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).First();
                var sceneDef = ExportedProject.ReadScene(sceneFile, out var meshes);
                // the chair's geometry is written once, in its family's space
                Assert.Equal(3, meshes.Count);
                Assert.Contains(meshes, m => Bounds(sceneFile, m).SequenceEqual(new float[] { 0, 0, 0, 2, 1, 3 }));
                // each chair's node places it with its instance's transform
                var nodes = Directory.GetFiles(branchFolder, "*.db_vimexp", SearchOption.AllDirectories).Single();
                using (var ndb = new SQLiteConnection(nodes))
                {
                    // Only nodes that carry a transform are kept; there must be exactly two, one
                    // per chair.
                    var placed = ndb.Table<ralveto.db.NodeData>().ToList().Where(n => n.transform != null).Select(n => ReadTransform(n.transform)).ToList();
                    Assert.Equal(2, placed.Count);
                    Assert.Contains(placed, t => t.Orig.x == 20 && t.Orig.y == 0 && t.BasisX.x == 1 && t.BasisX.y == 0);
                    // A π/2 turn maps X onto Y, so BasisX becomes (≈0, 1); cos(π/2) is close to 0
                    // but not exactly 0, hence the 1e-9 tolerance.
                    Assert.Contains(placed, t => t.Orig.x == 30 && t.Orig.y == 0 && System.Math.Abs(t.BasisX.x) < 1e-9 && t.BasisX.y == 1);
                }
            }
            finally
            {
                // Deletes both chairs on the Revit thread whatever the outcome of the assertions.
                host.OnRevitThread(() => { foreach (var c in chairs) host.Doc.Delete(c.Id); });
            }
        }
    }
}
