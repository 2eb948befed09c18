/*
 * Each test hands the add-in a request through the shared InventorHost fixture, whose Request
 * calls the master client's method by name and blocks until the answer arrives. The export tests
 * then open the written project, read the scene file for meshes and materials, and query the node
 * and properties databases with SQLite. All tests share one application, assembly and active
 * document. A test that opens a document, adds a view or changes the active document puts that
 * state back in a finally block, so later tests still see the fixture's assembly as it was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Inventor.Tests
{
    /// <summary>
    /// The service's requests to the Inventor add-in, handed to its master client (AppInventorMaster) with the
    /// add-in running on its dispatcher, on the assembly that InventorHost opened.
    /// </summary>
    public class InventorAddInTests : IClassFixture<InventorHost>
    {
        readonly InventorHost host;
        /// <summary>
        /// xUnit creates the fixture once and passes the same instance to every test in this class.
        /// </summary>
        public InventorAddInTests(InventorHost host) { this.host = host; }

        /// <summary>
        /// The property names match the column aliases in the SQL queries, which is how SQLite-net
        /// fills these rows.
        /// </summary>
        class Prop { public int entity { get; set; } public string category { get; set; } public string name { get; set; } public string value { get; set; } }
        class PathValue { public int entity { get; set; } public byte[] value { get; set; } }

        /// <summary>The element properties (Attrib table 1, text values) of the scene part's entities.</summary>
        static List<Prop> Props(SQLiteConnection dbc) => dbc.Query<Prop>(
            "SELECT e.entity_id AS entity, a.category_display_name AS category, a.display_name AS name, v.value AS value " +
            "FROM Attrib a JOIN EntityAttribValue1 e ON e.attrib_id = a.id JOIN Value1 v ON v.id = e.value_id WHERE a.table_num = 1");

        [Fact]
        public void ExportWritesTheAssemblyIntoTheProject()
        {
            var args = host.Args;
            args.export_params = new vim.ExportParams { model3d = true };

            // The arguments go in serialized and the answer comes back as ExportArgs; a res of 0
            // is what a successful export returns here.
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            Assert.Equal(0, answer.res);

            // The branch folder is read while the project is open, because the exported files are
            // looked up under it after the project is closed.
            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.Single(prj.Prj5_GetCadParts(args.document_cad_id));
                Assert.NotNull(prj.GetViewPoint("Station.iam")); // the home view
            }

            // Geometry: a mesh per body in Inventor's centimetres, the block's appearance as a material.
            var sceneDef = ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out var meshes);
            Assert.Equal(vimexp.Units.CENTIMETERS, sceneDef.scene_desc.units);
            // One mesh for each box body, the plate and the block; a box has six sides of two
            // triangles each, giving 12 faces per mesh.
            Assert.Equal(2, meshes.Count);
            Assert.All(meshes, m => Assert.Equal(12, m.surfaces.Sum(s => s.face_count)));
            var red = Assert.Single(sceneDef.materials, m => m.name == "Red Paint");
            // The appearance colour (204, 51, 0) is divided by 255: 204/255 = 0.8 and 51/255 =
            // 0.2, compared to three decimal places.
            Assert.Equal(0.8f, red.diffuse_color.x, 3);
            Assert.Equal(0.2f, red.diffuse_color.y, 3);

            // Each body's node turns the Z-up model to Y-up (Z to Y, Y to -Z).
            var nodeFile = Directory.GetFiles(branchFolder, "*.db_vimexp", SearchOption.AllDirectories).Single();
            using (var dbc = new SQLiteConnection(nodeFile))
            {
                var nodes = dbc.Table<ralveto.db.NodeData>().ToList();
                Assert.Equal(2, nodes.Count);
                // The basis vectors are compared with the Near comparer, which allows a difference
                // of 1e-9, rather than by exact equality.
                foreach (var t in nodes.Select(n => ReadTransform(n.transform)))
                {
                    Assert.Equal(new[] { 1.0, 0, 0 }, new[] { t.BasisX.x, t.BasisX.y, t.BasisX.z }, new Near());
                    Assert.Equal(new[] { 0.0, 0, 1 }, new[] { t.BasisY.x, t.BasisY.y, t.BasisY.z }, new Near());
                    Assert.Equal(new[] { 0.0, -1, 0 }, new[] { t.BasisZ.x, t.BasisZ.y, t.BasisZ.z }, new Near());
                }
            }

            // Hierarchy and properties: each occurrence holds its body; the plate's iProperty, the block's appearance.
            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var props = Props(dbc);
                // Occurrences are named after their part file plus an instance number, so each of
                // these names matches exactly one entity.
                int plate = props.Single(p => p.name == "Name" && p.value == "Plate.ipt:1").entity;
                int block = props.Single(p => p.name == "Name" && p.value == "Block.ipt:1").entity;
                Assert.Contains(props, p => p.entity == plate && p.category == "Design Tracking Properties" && p.name == "Material" && p.value == "Steel S235");
                Assert.Contains(props, p => p.entity == block && p.category == "Appearance" && p.name == "Appearance Name" && p.value == "Red Paint");
                var bodies = props.Where(p => p.name == "Type" && p.value == "SurfaceBody").Select(p => p.entity).ToList();
                Assert.Equal(2, bodies.Count);

                var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                // The parents are sorted before the comparison, so the assertion does not depend
                // on the order in which the bodies were listed.
                Assert.Equal(new[] { plate, block }, bodies.Select(b => hierarchy.Single(h => h.id == b).parent).OrderBy(x => x));

                // Ids: an occurrence's path is its reference key; its body's path adds the body type.
                var paths = dbc.Query<PathValue>("SELECT e.entity_id AS entity, v.value AS value FROM Attrib a JOIN EntityAttribValue3 e " +
                    "ON e.attrib_id = a.id JOIN Value3 v ON v.id = e.value_id WHERE a.name = 'evvirel_entity_path'")
                    .ToDictionary(p => p.entity, p => vim.EntityPath.Deserialize(p.value).path);
                // Each occurrence's path holds a single key, and the two keys differ, so the
                // occurrences can be told apart.
                Assert.Single(paths[plate]);
                Assert.Single(paths[block]);
                Assert.NotEqual(paths[plate][0], paths[block][0]);
                foreach (var body in bodies)
                {
                    var owner = paths[hierarchy.Single(h => h.id == body).parent];
                    // A body's path is its owner occurrence's path with one more element,
                    // "kSurfaceBodyProxyObject", added at the end.
                    Assert.Equal(owner.Concat(new[] { "kSurfaceBodyProxyObject" }), paths[body]);
                }
            }
        }

        [Fact]
        public void ExportOfAPartWritesItsBodiesAndWorkSurfaces()
        {
            // The plate gets a work surface holding one triangle and becomes the active document,
            // so this export covers a part instead of the assembly.
            var part = (PartDocument)host.App.Documents.Open(host.Plate.FullDocumentName, false);
            var surface = new WorkSurface();
            surface.SurfaceBodies.Add(new SurfaceBody { Name = "Srf1" });
            surface.SurfaceBodies[0].AddFace(new double[] { 0, 0, 0, 10, 0, 0, 10, 10, 0 }, new[] { 1, 2, 3 }, new double[] { 0, 0, 1, 0, 1, 1 });
            part.ComponentDefinition.WorkSurfaces.Add(surface);
            host.App.ActiveDocument = part;
            try
            {
                // A separate project, "plate", receives this export, which keeps the fixture's
                // "station" project unchanged for the other tests.
                ExportedProject.Create("plate", out int revisionId, out int documentId);
                var args = new vim.ExportArgs { project_folder_name = "plate", project_revision_id = revisionId, document_cad_id = documentId,
                    export_params = new vim.ExportParams { model3d = true } };
                Assert.Equal(0, vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args))).res);

                string branchFolder;
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("plate")))
                {
                    prj.Prj4_SelectRevisonById(revisionId);
                    branchFolder = prj.CurrentBranchFolderPath();
                }
                ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out var meshes);
                // The counts are 1 for the work-surface triangle and 12 for the box body; sorting
                // them removes any dependence on the order of the meshes.
                Assert.Equal(new[] { 1, 12 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)).OrderBy(n => n));
            }
            finally
            {
                // Removing the work surface and making the assembly active again restores the
                // fixture state that the other tests rely on.
                part.ComponentDefinition.WorkSurfaces.Clear();
                host.App.ActiveDocument = host.Assembly;
            }
        }

        [Fact]
        public void MalformedExportRequestIsAnsweredWithTheError()
        {
            // a project name that claims 100 bytes and carries one
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", new byte[] { 0x0A, 0x64, 0x41 }));
            // A request body that cannot be parsed still gets an answer, with res -3 and a message
            // that is not empty.
            Assert.Equal(-3, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }

        [Fact]
        public void GetViewsListsTheActiveDocumentsViews()
        {
            // GetViews takes no data. With the fixture's single view, that view is listed under
            // the name "Current View".
            var views = vim.ExportNightViewsAndWorksets.Deserialize(host.Request("rpcRequestGetViews", null)).views;
            Assert.Equal(new[] { "Current View" }, views.Select(v => v.name));

            host.Assembly.Views.Add(new View());
            try
            {
                views = vim.ExportNightViewsAndWorksets.Deserialize(host.Request("rpcRequestGetViews", null)).views;
                // With two views in the document, both are listed under the name "kViewObject".
                Assert.Equal(new[] { "kViewObject", "kViewObject" }, views.Select(v => v.name));
            }
            finally { host.Assembly.Views.RemoveAt(1); }
        }

        [Fact]
        public void RequestsInventorDoesNotServeAreAnsweredEmpty()
        {
            // each must answer, or the master stays busy and refuses every later request
            Assert.Null(host.Request("rpcRequestIsSelected", null));
            // These requests are answered with null; GetViews below is the contrast, since it
            // answers with data.
            Assert.Null(host.Request("rpcRequestGetMergeData", null));
            Assert.Null(host.Request("rpcRequestMarker", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OpNewMarker })));
            Assert.NotNull(host.Request("rpcRequestGetViews", null));
        }

        [Fact]
        public void ActivatingAndClosingADocumentTellsTheService()
        {
            var drawing = (DrawingDocument)host.App.Documents.Open(host.Drawing.FullDocumentName, false);
            try
            {
                host.App.ActiveDocument = drawing;
                // Making a document active sets the master's documentActive to that document's
                // full name.
                Assert.Equal(drawing.FullDocumentName, host.Master.documentActive);
                drawing.Close();
                // Closing the active document clears documentActive to null.
                Assert.Null(host.Master.documentActive);
            }
            finally { host.App.ActiveDocument = host.Assembly; }
        }

        /// <summary>A node transform as the node database holds it (Transform_d.SerializeToBytes).</summary>
        static vim.Transform_d ReadTransform(byte[] bytes)
        {
            var ms = new MemoryStream();
            // The node database stores the message without a length prefix. WriteBytes adds one,
            // so that DeserializeLengthDelimited can read the message back from the start of the
            // stream.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(ms, bytes);
            ms.Position = 0;
            return vim.Transform_d.DeserializeLengthDelimited(ms);
        }

        class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
            /// <summary>
            /// Every value gets the same hash, so Equals alone decides; this comparer serves only
            /// the element-by-element comparisons above.
            /// </summary>
            public int GetHashCode(double d) => 0;
        }
    }
}
