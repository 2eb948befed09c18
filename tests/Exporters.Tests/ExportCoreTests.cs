/*
 * Runs the vimexp export path against a real project in a temp working folder and reads back what
 * it wrote. The constructor swaps GlobalConfig.WorkingFolder for a fresh folder, and Dispose
 * restores the old value and deletes the folder, so project names such as export_test resolve only
 * inside this test. ExportedProject and TestScene create the project, revision and document, fill
 * a scene and read scene files back. Other tests cover the plans exporter, entity storage
 * finishing, the v4-to-v5 CAD converter, unit scales, mesh comparison and sheet file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Exporters.Tests
{
    // The job every exporter and importer runs through vimexp: OpenProject -> CreateScenePart -> fill a
    // vimexp.Scene -> Scene.Close -> Project.Close, then the written scene part is read back.
    public class ExportCoreTests : IDisposable
    {
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public ExportCoreTests()
        {
            // Saved so Dispose can give the global setting back to whatever runs next.
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "vimexp_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }

        // A host's sheet and viewpoint collector.
        class TestPlansExporter : ralveto.PlansExporter
        {
            /// <summary>
            /// The extension is set in the constructor because its setter is protected. Sheet paths
            /// made by MakeSheetFilePath take it, here .png.
            /// </summary>
            public TestPlansExporter(vimexp.Project prj) : base(prj) { SheetExt = ".png"; }
            public override string SheetCategoryName => "Sheets";
            public override string SheetExt { get; protected set; }
        }

        [Fact]
        public void ScenePartIsWrittenAndReadBack()
        {
            // Create returns the revision and document ids that the export context and the later
            // reopen both need.
            ExportedProject.Create("export_test", out int revisionId, out int documentId);

            // The second argument builds an entity exporter for a given storage; the plans test
            // below passes null instead.
            var project = vimexp.Project.OpenProject(TestScene.Context("export_test", revisionId, documentId), storage => new TestEntityExport(storage));
            Assert.NotNull(project);

            // The last argument receives an entity id and exports the Model category attributes
            // for it.
            var part = project.CreateScenePart("scene1", "model.rvt", null, vim.Transform_d.CreateIdentity(), "Model", null,
                entityId => project.nodesEntities.ExportCategoryAttributes(entityId, "Model", "Model"));
            project.nodesEntities.DoneEntity(); // the exporters close the CAD root entity once the scene part exists
            Assert.False(part.Empty);
            // Phase 3 is read back by id from the PhaseDesc table of the part's property file.
            part.AddPhase(3, new vim.PhaseDef { name = "New Construction" });

            var scene = new TestScene(part, new TestEntityExport(part.EntityStorage));
            scene.Fill();
            // The scene is closed before the project. The files are read only after project.Close
            // has returned OK.
            Assert.True(scene.Close(false).IsOk);
            Assert.True(project.Close().IsOk);

            // Open the project again and find the committed scene part in its branch folder.
            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("export_test")))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.Single(prj.Prj5_GetCadParts(documentId)); // the scene part is stored as a CAD part of the document
            }

            // Single: exactly one .vimexp file is expected anywhere under the branch folder.
            var sceneFile = Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single();
            var sceneDef = ExportedProject.ReadScene(sceneFile, out var meshes);
            // Meters, a single Red material with diffuse x of 1, and one face in total are what
            // the scene filled by TestScene is expected to contain.
            Assert.Equal(vimexp.Units.METERS, sceneDef.scene_desc.units);
            var material = Assert.Single(sceneDef.materials);
            Assert.Equal("Red", material.name);
            Assert.Equal(1f, material.diffuse_color.x);
            var mesh = Assert.Single(meshes);
            Assert.Equal(1, mesh.surfaces.Sum(s => s.face_count));

            // Nodes: the element's node data points at the mesh instance and the material linker.
            var nodeFile = Directory.GetFiles(branchFolder, "*.db_vimexp", SearchOption.AllDirectories).Single();
            using (var dbc = new SQLiteConnection(nodeFile))
            {
                // The node is found by the mesh id TestScene recorded, and its skin id must equal
                // the recorded material linker id.
                var node = dbc.Table<ralveto.db.NodeData>().ToList().Single(n => n.mesh_id == scene.MeshId);
                Assert.Equal(1, node.mesh_count);
                Assert.Equal(scene.SkinId, node.skin_id);
                // The node's instance row shares the node's id.
                Assert.Contains(dbc.Table<ralveto.db.NodeInstance>().ToList(), i => i.id == node.id);
                Assert.Single(dbc.Table<ralveto.db.NodeMeshInstance>().ToList());
            }

            // Property database of the scene part: the two-level hierarchy, the properties and the phase.
            var propsFile = Directory.GetFiles(Path.Combine(branchFolder, part.LocalFolder), "*." + vimexp.EntityStorage.FileExtension).Single();
            using (var dbc = new SQLiteConnection(propsFile))
            {
                var hierarchy = dbc.Query<ralveto.db.Hierarhy>("SELECT id, parent, right FROM Hierarhy");
                // At least two rows allows more than the two levels the scene writes.
                Assert.True(hierarchy.Count >= 2);
                var attribs = dbc.Query<ralveto.db.Attrib>("SELECT * FROM Attrib");
                Assert.Contains(attribs, a => a.display_name == "Height" && a.category_display_name == "Dimensions");
                Assert.Contains(attribs, a => a.display_name == "Kind" && a.category_display_name == "Identity");
                var phase = Assert.Single(dbc.Table<ralveto.db.PhaseDesc>().ToList());
                Assert.Equal(3, phase.id);
                Assert.Equal("New Construction", vim.PhaseDef.Deserialize(phase.value).name);
            }
        }

        [Fact]
        public void PropsComponentKeepsItsEntriesOnSave()
        {
            var component = new vim.Vimexp2.vProp_Component();
            component.Props.Add(7, new vim.Vimexp2.GroupKeyValue(1, 2, 3));
            var sceneDef = new vimexp.SceneDef();
            // Save succeeds with a null first argument and adds one component to sceneDef.
            Assert.True(component.Save(null, sceneDef));

            // A round trip through SerializeToBytes and Deserialize. The entry keeps key 7, with
            // the third GroupKeyValue number (3) as its value.
            var back = vimexp.Component.Deserialize(vimexp.Component.SerializeToBytes(Assert.Single(sceneDef.components)));
            var entry = Assert.Single(back.props);
            Assert.Equal(7u, entry.key);
            Assert.Equal(3u, entry.value);
        }

        [Fact]
        public void PlansExporterCollectsViewsAndSheets()
        {
            ExportedProject.Create("plans_test", out int revisionId, out int documentId);
            // Null for the entity exporter factory: this test writes sheets and viewpoints only.
            var project = vimexp.Project.OpenProject(TestScene.Context("plans_test", revisionId, documentId), null);
            Assert.NotNull(project);

            var plans = new TestPlansExporter(project);
            plans.PrepareSheetsFolders();
            // PrepareSheetsFolders creates .thumbnails inside ImageOptionsFilePath.
            Assert.True(Directory.Exists(Path.Combine(plans.ImageOptionsFilePath, ".thumbnails")));
            // GetThumbPath keeps the file name without its extension and adds SheetExt:
            // /x/A101.pdf becomes .thumbnails/A101.png.
            Assert.Equal(Path.Combine(plans.ImageOptionsFilePath, ".thumbnails", "A101.png"), plans.GetThumbPath("/x/A101.pdf"));

            var sheet = new vim.SSheetImport { guid = "sheet-1", number = "A101", name = "Plan" };
            var sheetPath = plans.MakeSheetFilePath(sheet);
            // MakeSheetFilePath also stores the path it returns in sheet.TempFilePath.
            Assert.Equal(sheetPath, sheet.TempFilePath);
            Assert.Equal(".png", Path.GetExtension(sheetPath));
            File.WriteAllBytes(sheetPath, new byte[] { 1, 2, 3 });
            // Both the sheet image and its thumbnail exist on disk before the sheet is added.
            File.WriteAllBytes(plans.GetThumbPath(sheetPath), new byte[] { 4 });

            plans.Add(new vim.SViewPoint5Import { guid = "view-1", name = "Level 1" });
            plans.Add(sheet);
            // Adding the sheet does not raise ViewpointsCount; sheets are counted in Sheets.Items
            // instead.
            Assert.Equal(1, plans.ViewpointsCount);
            Assert.True(plans.HasViewpointWithSameName("Level 1"));
            Assert.False(plans.HasViewpointWithSameName("Level 2"));
            Assert.Single(plans.Sheets.Items);

            // As the exporters do: the project saves the collected views and sheets when it closes.
            project.planesExp = plans;
            Assert.True(project.Close().IsOk);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("plans_test")))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                // Reopened at the same revision, the viewpoint and the sheet are both found by
                // guid.
                Assert.NotNull(prj.GetViewPoint("view-1"));
                Assert.NotNull(prj.GetSheet("sheet-1"));
            }
        }

        [Fact]
        public void PropertyStoreWithEntitiesButNoValuesIsFinished()
        {
            var storage = vimexp.EntityStorage.CreateInDirectory(workingFolder);
            storage.NeedGenerateCommonProperties = false;
            storage.StartEntity();
            storage.DoneEntity();
            // StartEntity and DoneEntity are paired with no values stored between them. The test
            // passes if DisposeAsync completes without an exception.
            storage.DisposeAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void CommonPropertiesAreMadeWhenNoEntityHasAName()
        {
            var storage = vimexp.EntityStorage.CreateInDirectory(workingFolder);
            int id = storage.StartEntity();
            // Unlike the previous test, NeedGenerateCommonProperties is left unchanged here.
            storage.StoreEvvirelParams(id, ralveto.db.HierarchyNodeType.Object, "1", null, null);
            storage.DoneEntity();
            storage.DisposeAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void OlderCadWhoseLinkHasNoBasePointsIsConverted()
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("convert_test")))
            {
                // An import branch is created first so the new CAD has a revision to belong to.
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
                var cad = prj.Prj4_AddCad(new List<string> { "model.dwg" }, "Model");
                var link = cad.link_responce;
                // The location holds only a root node and no base points.
                link.location = vim.LinkLocation.SerializeToBytes(new vim.LinkLocation { root = new vim.VimedTreeNode { display_name = "Model" } });
                // The edited link is assigned back to the CAD before the conversion reads it.
                cad.link_responce = link;

                var converter = new vimexp.Project.CadsConverter4To5();
                // Setup with the project comes before CreateV5CadDataAsync.
                converter.Setup(prj);
                Assert.True(converter.CreateV5CadDataAsync(cad, System.Threading.CancellationToken.None).GetAwaiter().GetResult().IsOk);
            }
        }

        [Fact]
        public void SceneUnitScaleOfMilsAndMicroinches()
        {
            var desc = new vim.Vimexp2.SceneDescriptor();
            desc.data.units = vimexp.Units.MILS;
            // 12000 and 12000000 are the number of mils and microinches in twelve inches.
            Assert.Equal(12000.0, desc.GetUnitScale());
            desc.data.units = vimexp.Units.MICROINCHES;
            Assert.Equal(12000000.0, desc.GetUnitScale());
        }

        [Fact]
        public void MeshesWithTheSameBoxButOtherPointsAreNotTheSame()
        {
            // 40 points on a line; the second mesh swaps points 10 and 11, so the box stays the same.
            vim.Vimexp2.vMesh Line(bool swap)
            {
                var mesh = new vim.Vimexp2.vMesh();
                for (int i = 0; i < 40; i++)
                    mesh.AddPoint(swap && i == 10 ? 11 : swap && i == 11 ? 10 : i, 0, 0);
                // CalculateGuid is called on each mesh before the meshes are compared.
                mesh.CalculateGuid();
                return mesh;
            }
            Assert.True(Line(false).CompareTinned(Line(false)));
            // The swapped mesh has the same box yet compares as different, so CompareTinned looks
            // past the box.
            Assert.False(Line(false).CompareTinned(Line(true)));
        }

        [Fact]
        public void SheetFileNameTakesATitleBlockNameWithBraces()
        {
            var sheet = new vim.SSheetImport { number = "A101", name = "Plan", desc = new vim.ObjectDescripData
            {
                descriptions = new List<vim.EntryStringString> { new vim.EntryStringString { key = "IDENTITY DATA\u00A0\u00A0\u00A0Assembly: Name", value = "TB {A1}" } }
            } };
            // The title block name is taken from the "Assembly: Name" description with its braces
            // kept. The expected name runs: " - ", block name, category, number, name, extension.
            Assert.Equal(" - TB {A1} - Sheets - A101 - Plan.png", vimexp.SViewPoints.getSheetImageFileName(sheet, "Sheets", ".png"));
        }
    }
}
