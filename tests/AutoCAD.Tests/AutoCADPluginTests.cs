/*
 * Each test asks the AutoCAD plug-in for an export through the shared AutoCADHost's Request and
 * checks that the answer's res is 0, or not 0 when no drawing is open. Most tests then open the
 * revision that ExportedProject.Create made and read what the export wrote into the project: the
 * .vimexp scene with its meshes and materials, and the SQLite property store under a ".scene"
 * folder. Props and Bounds read those two outputs. The host is shared by every class in the
 * "AutoCAD" collection, so tests that add a drawing or change global state undo it in a finally
 * block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.Geometry;
using SQLite;
using Tests.Shared;
using Xunit;

namespace AutoCAD.Tests
{
    /// <summary>The service's requests to the AutoCAD plug-in, handed to its master client (AppAutocadMaster).</summary>
    [Collection("AutoCAD")]
    public class AutoCADPluginTests
    {
        readonly AutoCADHost host;
        public AutoCADPluginTests(AutoCADHost host) { this.host = host; }

        /// <summary>
        /// The property names match the column aliases in Props' query, so SQLite-net fills each
        /// row by name.
        /// </summary>
        class Prop { public int entity { get; set; } public string category { get; set; } public string name { get; set; } public string value { get; set; } }

        /// <summary>The text properties of the scene part's entities (each text attribute's values are in the tables of its table_num; table 2 holds numbers).</summary>
        static List<Prop> Props(SQLiteConnection dbc) => new[] { 1, 3, 4, 5 }.SelectMany(n => dbc.Query<Prop>(
            "SELECT e.entity_id AS entity, a.category_display_name AS category, a.display_name AS name, v.value AS value " +
            $"FROM Attrib a JOIN EntityAttribValue{n} e ON e.attrib_id = a.id JOIN Value{n} v ON v.id = e.value_id WHERE a.table_num = {n} AND a.value_type = 5")).ToList();

        /// <summary>A mesh's extents (min x, y, z, max x, y, z) from its positions, stored after its indexes at its storage offset.</summary>
        static float[] Bounds(string sceneFile, vimexp.MeshDesc mesh)
        {
            // Bounds reads the mesh's own bytes straight from the scene file, not through
            // ExportedProject.
            using (var reader = new BinaryReader(File.OpenRead(sceneFile)))
            {
                reader.BaseStream.Seek(mesh.storage.offset, SeekOrigin.Begin);
                // A count of 32-bit indexes comes first, and the indexes are skipped: 36 indexes
                // skip 144 bytes.
                reader.ReadBytes(reader.ReadInt32() * 4);
                // The next count is of floats, not of points, so p holds x, y, z triples end to
                // end.
                var p = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadSingle()).ToArray();
                // Splits p into one array per axis by i % 3: indexes 0, 3, 6… are x, 1, 4, 7… are
                // y.
                var axes = Enumerable.Range(0, 3).Select(a => p.Where((v, i) => i % 3 == a).ToArray()).ToArray();
                // Returns the minimums, then the maximums: for the wall, { 0, 0, 0, 4000, 200,
                // 3000 }.
                return axes.Select(a => a.Min()).Concat(axes.Select(a => a.Max())).ToArray();
            }
        }

        [Fact]
        public void ExportWritesTheDrawingIntoTheProject()
        {
            var args = host.Args;
            // Lines and the point cloud are asked for too, so the line and the scan each become a
            // mesh.
            args.export_params = new vim.ExportParams { model3d = true, lines = true, point_cloud = true };
            // The request goes in as serialized ExportArgs and the answer comes back as
            // ExportArgs; its res is 0 on success.
            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            Assert.Equal(0, answer.res);

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                // The revision has to be selected before CurrentBranchFolderPath can name its
                // branch folder.
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
                // The export records exactly one CAD part for the document.
                Assert.Single(prj.Prj5_GetCadParts(args.document_cad_id));
            }

            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            var sceneDef = ExportedProject.ReadScene(sceneFile, out var meshes);
            // The units come from the drawing's Insunits, set to millimetres by the host.
            Assert.Equal(vimexp.Units.MILLIMETERS, sceneDef.scene_desc.units);
            // Five meshes: the wall, the brick, the column, the line and the point cloud.
            Assert.Equal(5, meshes.Count);
            // A box is 6 faces of 2 triangles, so 12: the wall, the brick and the column.
            Assert.Equal(3, meshes.Count(m => m.surfaces.Sum(s => s.face_count) == 12));
            // the point cloud as its source file, which the scene processor reads
            var cloud = Assert.Single(meshes, m => m.sourceFile != null);
            Assert.Equal("scan.rcs", Path.GetFileName(cloud.sourceFile));
            // The cloud keeps only its source file for the scene processor to read.
            Assert.Equal(vimexp.MeshDesc.PointCloudSource.UseSourceAndVoxels, cloud.pointCloudSource);
            // the drawing's coordinates: the wall and brick where they were moved, the column under its insert's transform
            var bounds = meshes.Select(m => Bounds(sceneFile, m)).ToList();
            // The wall's 4000 x 200 x 3000 box is centred on the origin, so moving it by (2000,
            // 100, 1500) gives 0..4000, 0..200, 0..3000.
            Assert.Contains(bounds, b => b.SequenceEqual(new float[] { 0, 0, 0, 4000, 200, 3000 }));
            // The brick's 500 cube is moved by (1000, 1000, 250): 750..1250 in x and y, 0..500 in
            // z.
            Assert.Contains(bounds, b => b.SequenceEqual(new float[] { 750, 750, 0, 1250, 1250, 500 }));
            // The line from (0, 2000) to (4000, 2000) becomes a thin tube, so its y range is
            // checked only to within 1 mm.
            Assert.Contains(bounds, b => b[0] == 0 && b[3] == 4000 && System.Math.Abs(b[1] - 2000) < 1 && System.Math.Abs(b[4] - 2000) < 1); // the line, as a thin tube
            // The column's 600 x 200 box, turned a quarter round Z at (5000, 0, 1500), spans 200
            // in x and 600 in y: 4900..5100 and -300..300. Its z range of -1500..1500, raised by
            // 1500, gives 0..3000. The tolerance absorbs the rotation's rounding.
            Assert.Contains(bounds, b => b.Zip(new float[] { 4900, -300, 0, 5100, 300, 3000 }, (x, y) => System.Math.Abs(x - y) < 1e-3).All(ok => ok));
            var brick = Assert.Single(sceneDef.materials, m => m.name == "Brick Red");
            // The diffuse colour (204, 51, 0) is stored divided by 255: 204/255 = 0.8 and 51/255 =
            // 0.2.
            Assert.Equal(0.8f, brick.diffuse_color.x, 3);
            Assert.Equal(0.2f, brick.diffuse_color.y, 3);

            // Only the property store under the ".scene" folder is wanted; Single fails if there
            // are none or several.
            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var props = Props(dbc);
                // Layers are entities of their own, found by their Name property.
                int wallsLayer = props.Single(p => p.name == "Name" && p.value == "Walls").entity;
                int zeroLayer = props.Single(p => p.name == "Name" && p.value == "0").entity;
                // Two Solid3d entities are expected, and the handles below show they are the wall
                // and the brick.
                var solids = props.Where(p => p.name == "Type" && p.value == "Solid3d").Select(p => p.entity).ToList();
                Assert.Equal(2, solids.Count);
                Assert.Contains(props, p => solids.Contains(p.entity) && p.category == "3D Visualization" && p.name == "Material" && p.value == "Brick Red");
                // each solid's authoring tool id is its handle, as switchback looks entities up
                var toolIds = props.Where(p => p.name == "Authoring Tool Id").ToDictionary(p => p.entity, p => p.value);
                // Both lists are sorted, so the order the export wrote them in does not matter.
                Assert.Equal(new[] { host.Wall.Handle.ToString(), host.Brick.Handle.ToString() }.OrderBy(x => x), solids.Select(e => toolIds[e]).OrderBy(x => x));

                var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                // Each solid's parent in the hierarchy is its layer: the wall under "Walls", the
                // brick under "0" since no layer was set on it.
                Assert.Equal(new[] { zeroLayer, wallsLayer }.OrderBy(x => x), solids.Select(s => hierarchy.Single(h => h.id == s).parent).OrderBy(x => x));
            }
        }
        [Fact]
        public void ExportWithNoDrawingOpenIsAnsweredAsFailed()
        {
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var args = host.Args;
            args.export_params = new vim.ExportParams { model3d = true };
            // With no active document there is nothing to export, and the answer must carry a
            // failure code.
            docs.MdiActiveDocument = null;
            // The fixture's drawing is made active again in the finally block, even if the
            // assertion fails.
            try { Assert.NotEqual(0, vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args))).res); }
            finally { docs.MdiActiveDocument = host.Doc; }
        }
        [Fact]
        public void AllSheetsArePlottedToPdfTheSheetSetsThePlantProjectsAndTheActiveDrawings()
        {
            // a sheet set open in the Sheet Set Manager: sheet "A101" on the layout "Layout1" of the drawing A101.dwg
            var sheetDwg = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "A101.dwg");
            // An empty file is written at the path that the sheet's layout names.
            File.WriteAllText(sheetDwg, "");
            var sheetSet = new ACSMCOMPONENTS23Lib.AcSmDatabase { FileName = "Plans.dst" };
            sheetSet.SheetSet.Name = "Plans";
            sheetSet.SheetSet.Components.Add(new ACSMCOMPONENTS23Lib.AcSmSheet { Name = "A101", Number = "1", Handle = "1F", Layout = { FileName = sheetDwg, Name = "Layout1" } });
            // Registering the sheet set in the manager's open list makes it visible to the export.
            ACSMCOMPONENTS23Lib.AcSmSheetSetMgr.Open.Add(sheetSet);
            // AutoCAD Plant 3D with its current project: one drawing, P-101.dwg
            File.WriteAllText(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "P-101.dwg"), "");
            var plant = new Autodesk.ProcessPower.ProjectManager.PlantProject { Name = "Refinery", ProjectFolderPath = ralveto.Utils.GlobalConfig.WorkingFolder };
            plant.ProjectParts.Add(new Autodesk.ProcessPower.ProjectManager.Project());
            // The Plant drawing's Guid "9b1c" is the key its sheet is later looked up by.
            plant.ProjectParts[0].Drawings.Add(new Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing { Id = 42, Guid = "9b1c", Name = "P-101", RelativeFileName = "P-101.dwg" });
            Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject(plant);
            // This roaming folder names AutoCAD Plant 3D; it is reset to "AutoCAD" in the finally
            // block.
            Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.RoamableRootFolder = @"Autodesk\AutoCAD Plant 3D 2025\enu";
            // A project of its own keeps these sheets apart from the other tests' exports.
            ExportedProject.Create("plan_sheets", out int revisionId, out int documentId);
            var args = new vim.ExportArgs { project_folder_name = "plan_sheets", project_revision_id = revisionId, document_cad_id = documentId,
                export_params = new vim.ExportParams { sheets = true, all_sheets = true } };
            string sheetFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // The printed sheets go to this folder, which SheetPreviews is given in place of
                // the service's preview generator.
                sheetFolder = prj.GetSheetFolderPath();
            }
            // The service's preview generator makes each printed sheet's thumbnail; it isn't running here.
            var previews = new global::Tests.Shared.SheetPreviews(sheetFolder, makeFolder: false);
            try
            {
                var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
                Assert.Equal(0, answer.res);
            }
            finally
            {
                // The global state set up above is undone whether or not the export succeeded.
                previews.Dispose();
                ACSMCOMPONENTS23Lib.AcSmSheetSetMgr.Open.Remove(sheetSet);
                Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject(null);
                Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.RoamableRootFolder = "AutoCAD";
            }

            // each plotted on its layout's paper (A3 landscape, in points); the sheets' drawings closed again
            Assert.Equal(3, previews.Printed.Count);
            // Three PDFs are expected: A101, P-101 and the active Plan. A3 landscape is 420 x 297
            // mm, which at 72 points per 25.4 mm is 1190.55 x 841.89 points.
            Assert.All(previews.Printed.Select(File.ReadAllText), pdf => { Assert.StartsWith("%PDF-", pdf); Assert.Contains("/MediaBox [0 0 1190.55 841.89]", pdf); });
            // Drawings opened only for plotting must be closed again afterwards.
            Assert.DoesNotContain(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, d => d.Name == sheetDwg || d.Name.EndsWith("P-101.dwg"));
            Assert.Same(host.Doc, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // Sheets are keyed differently by source: the sheet-set sheet by its handle "1F",
                // the Plant drawing by its Guid, and the active drawing by its name.
                Assert.Equal("A101", prj.GetSheet("1F").body.sheet.number);
                Assert.Equal("P-101", prj.GetSheet("9b1c").body.sheet.number);
                Assert.Equal("Plan", prj.GetSheet("Plan").body.sheet.number);
            }
        }
        [Fact]
        public void ColourSurfaceStartsTheSurfaceListOfAMeshThatHasNone()
        {
            var mesh = new Evvirel.Cmesh();
            mesh.data.surfaces = null;
            // The mesh starts with a null surface list, so the constructor must create the list
            // before adding itself to it.
            var surface = new Evvirel.ColorSurface(new Vector3d(1, 0, 0), mesh);
            Assert.Same(surface, Assert.Single(mesh.data.surfaces));
        }

        [Fact]
        public void ArcsAndCirclesAreDrawnWhereTheyAre()
        {
            // an arc from 315 degrees round through 0 to 135 (the half above the line x = -y through its centre) and a circle of no thickness
            var db = new Autodesk.AutoCAD.DatabaseServices.Database(true, false);
            using (var t = db.TransactionManager.StartTransaction())
            {
                var blocks = (Autodesk.AutoCAD.DatabaseServices.BlockTable)t.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)t.GetObject(blocks[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                // Running counterclockwise from 1.75π to 0.75π, the arc passes through angle 0 (x
                // = 1000) and π/2 (y = 1000).
                modelSpace.AppendEntity(new Autodesk.AutoCAD.DatabaseServices.Arc(Point3d.Origin, Vector3d.ZAxis, 1000, 1.75 * System.Math.PI, 0.75 * System.Math.PI));
                // The circle spans x 2500..3500, so it does not overlap the arc's bounds.
                modelSpace.AppendEntity(new Autodesk.AutoCAD.DatabaseServices.Circle(new Point3d(3000, 0, 0), Vector3d.ZAxis, 500));
                t.Commit();
            }
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var doc = docs.Add(new Autodesk.AutoCAD.ApplicationServices.Document(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "Curves.dwg"), db));
            ExportedProject.Create("curves", out int revisionId, out int documentId);
            var args = new vim.ExportArgs { project_folder_name = "curves", project_revision_id = revisionId, document_cad_id = documentId, export_params = new vim.ExportParams { model3d = true, lines = true } };
            try { Assert.Equal(0, vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args))).res); }
            finally
            {
                // The finally block closes the extra drawing and makes the fixture's drawing
                // active again for the tests that follow.
                doc.CloseAndDiscard();
                docs.MdiActiveDocument = host.Doc;
            }

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
            }
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            ExportedProject.ReadScene(sceneFile, out var meshes);
            var bounds = meshes.Select(m => Bounds(sceneFile, m)).ToList();
            // One mesh each for the arc and the circle.
            Assert.Equal(2, bounds.Count);
            // the arc as a thin tube, reaching its radius in x and y
            var arc = Assert.Single(bounds, b => b[3] < 2000);
            // The arc must reach near its radius of 1000 on both axes; the bound is 900 to leave
            // room for the tube.
            Assert.True(arc[3] > 900 && arc[4] > 900, string.Join(", ", arc));
            // the circle as a band, a tenth of its radius high
            var circle = Assert.Single(bounds, b => b[0] >= 2000);
            // Circle height = max z - min z = 500 / 10 = 50.
            Assert.True(System.Math.Abs(circle[5] - circle[2] - 50) < 1e-3, string.Join(", ", circle));
        }

        [Fact]
        public void VerticalsAreExportedArchitecturePropertySetsPlant3dPartSizesCivil3dPartDataAndSurfaceElevations()
        {
            // AutoCAD Architecture (its roaming folder names it) with a drawing of a wall holding a property set, a Plant 3D pipe, a Civil 3D pipe and surface
            var db = new Autodesk.AutoCAD.DatabaseServices.Database(true, false);
            using (var t = db.TransactionManager.StartTransaction())
            {
                var blocks = (Autodesk.AutoCAD.DatabaseServices.BlockTable)t.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)t.GetObject(blocks[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                var wall = new Autodesk.AutoCAD.DatabaseServices.Solid3d();
                wall.CreateBox(4000, 200, 3000);
                modelSpace.AppendEntity(wall);
                var wallData = new Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition { Name = "Wall Data" };
                wallData.Definitions.Add(new Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition { Name = "FireRating" });
                db.AddDBObject(wallData);
                var values = new Autodesk.Aec.PropertyData.DatabaseServices.PropertySet { PropertySetDefinition = wallData.Id };
                values.Values["FireRating"] = "2h";
                db.AddDBObject(values);
                // Attaching the property set to the wall should give the wall a "Wall Data"
                // category holding FireRating = 2h.
                Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.AddPropertySet(wall, values);
                var pipe = new Autodesk.ProcessPower.PnP3dObjects.Part();
                // The Plant part's size properties are expected under the category "Plant 3D".
                pipe.PartSizeProperties.Values["Size"] = "4\"";
                pipe.PartSizeProperties.Values["Spec"] = "CS300";
                modelSpace.AppendEntity(pipe);
                var sewer = new Autodesk.Civil.DatabaseServices.Part { PartDescription = "300 mm Concrete Pipe" };
                // The field is expected under its Description "Pipe Material", not its Name.
                sewer.PartData.Fields.Add(new Autodesk.Civil.DatabaseServices.PartDataField { Name = "PipeMaterial", Description = "Pipe Material", DataType = Autodesk.Civil.DatabaseServices.PartCatalogDataType.String, Value = "Concrete" });
                modelSpace.AppendEntity(sewer);
                // a Civil 3D TIN surface of a low and a high triangle
                var ground = new Autodesk.Civil.DatabaseServices.TinSurface();
                // The low triangle lies at z = 0.
                ground.AddFace(new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(0, 1000, 0));
                // The high triangle lies at z = 900..1000.
                ground.AddFace(new Point3d(1000, 0, 900), new Point3d(1000, 1000, 1000), new Point3d(0, 1000, 1000));
                modelSpace.AppendEntity(ground);
                t.Commit();
            }
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var doc = docs.Add(new Autodesk.AutoCAD.ApplicationServices.Document(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "Site.dwg"), db));
            var services = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current;
            // The roaming folder names AutoCAD Architecture, and is reset to "AutoCAD" in the
            // finally block.
            services.RoamableRootFolder = @"Autodesk\ACA 2025\enu";
            ExportedProject.Create("site", out int revisionId, out int documentId);
            var args = new vim.ExportArgs { project_folder_name = "site", project_revision_id = revisionId, document_cad_id = documentId, export_params = new vim.ExportParams { model3d = true } };
            try { Assert.Equal(0, vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args))).res); }
            finally
            {
                services.RoamableRootFolder = "AutoCAD";
                doc.CloseAndDiscard();
                docs.MdiActiveDocument = host.Doc;
            }

            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
            }
            // the surface coloured by elevation: its low triangle blue, its high one red
            var materials = ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out _).materials;
            // Blue for the low triangle: no red, full blue.
            Assert.Contains(materials, m => m.diffuse_color.x == 0 && m.diffuse_color.z == 1);
            // Red for the high triangle: full red, no blue.
            Assert.Contains(materials, m => m.diffuse_color.x == 1 && m.diffuse_color.z == 0);
            var propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => f.Contains(Path.DirectorySeparatorChar + ".scene" + Path.DirectorySeparatorChar));
            using (var dbc = new SQLiteConnection(propsFile))
            {
                // Reducing each row to a tuple lets Contains compare whole triples of category,
                // name and value.
                var props = Props(dbc).Select(p => (p.category, p.name, p.value)).ToList();
                Assert.Contains(("Wall Data", "FireRating", "2h"), props);
                Assert.Contains(("Plant 3D", "Size", "4\""), props);
                Assert.Contains(("Plant 3D", "Spec", "CS300"), props);
                // A Civil part's description is expected under "Part Data" alongside its fields.
                Assert.Contains(("Part Data", "Part Description", "300 mm Concrete Pipe"), props);
                Assert.Contains(("Part Data", "Pipe Material", "Concrete"), props);
            }
        }
    }
}
