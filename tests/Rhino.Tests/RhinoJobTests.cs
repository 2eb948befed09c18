/*
 * Drives the Rhino plug-in end to end. Each test builds the House document with RhinoHost and
 * sends requests to the plug-in's peer through Gui.Instance.Call. It then reads back what the
 * export wrote, using helpers such as Args, Scene, Properties, Nodes, BranchFolder and File.
 * Export fills default arguments for a project folder, names the Perspective view, lets a test
 * adjust them and returns the deserialized answer. The remaining tests check start-up, view and
 * selection queries, document broadcasts and how scene units follow the model.
 */
using System;
using System.IO;
using System.Linq;
using DorviLin;
using Evvirel;
using Import.Obj12d.Tests;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace RhinoPlugin.Tests
{
    /// <summary>
    /// The Rhino plug-in's jobs: its start as Rhino loads it, and the service GUI's requests handed on by
    /// the local service to its master client, on a document the test fills.
    /// </summary>
    public class RhinoJobTests : ImportJob
    {
        /// <summary>
        /// The view set here becomes the project's home viewpoint. change runs after the defaults,
        /// so a test can override any of them, including the view.
        /// </summary>
        vim.ExportArgs Export(string projectFolder, Action<vim.ExportArgs> change = null)
        {
            var args = Args(projectFolder);
            args.export_params.view = "Perspective";
            change?.Invoke(args);
            return vim.ExportArgs.Deserialize(Gui.Instance.Call(RhinoHost.PeerID, "rpcExport", vim.ExportArgs.SerializeToBytes(args), true));
        }

        [Fact]
        public void StartRegistersThePanelAndCommandAndStartsTheServiceClient()
        {
            var doc = RhinoHost.House(workingFolder);

            // The export command is run first; the assertions then check the panel, the master
            // client and the service client left after it.
            Assert.Equal(Rhino.Commands.Result.Success, RhinoApp.ExecuteCommand(doc, "EvvirelExport5"));
            Assert.True(Panels.IsPanelVisible(BeldelinPanelHost.PanelId));
            // appMaster must be the Rhino master, configured as Rhino, with the plug-in instance
            // as its exporter. The service client must hold that same object as its master.
            var master = Assert.IsType<AppRhinoMaster>(RhinoToBeldelin.Instance.appMaster);
            Assert.Equal(AppType.Rhino, master.config.type);
            Assert.Same(RhinoToBeldelin.Instance, master.CadExporter);
            Assert.Same(master, ServiceClient.Singleton.appMaster);
            Assert.True(ServiceClient.Singleton.IsConnected);
        }

        [Fact]
        public void ExportWritesLayersObjectsMaterialsPropertiesAndViews()
        {
            RhinoHost.House(workingFolder);

            var answer = Export("rhino_export");

            Assert.Equal(0, answer.res);
            // The box's six faces give 12 triangles, the pane's quad 2; millimetres stay millimetres.
            var scene = Scene("rhino_export", out var meshes);
            Assert.Equal(vimexp.Units.MILLIMETERS, scene.scene_desc.units);
            // Meshes come in export order, box then pane; each count sums face_count over the
            // mesh's surfaces.
            Assert.Equal(new[] { 12, 2 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)));
            var glass = scene.materials.Single(m => m.name == "Blue glass");
            // Blue glass is pure blue with transparency 0.5; a material named for the Walls layer
            // colour is written as well.
            Assert.Equal(new[] { 0f, 0f, 1f, 0.5f }, new[] { glass.diffuse_color.x, glass.diffuse_color.y, glass.diffuse_color.z, glass.transparency });
            Assert.Contains(scene.materials, m => m.name == "Color of layer Walls");

            // Layers are the parents of their objects; the objects carry their properties.
            var props = Properties("rhino_export", ".scene");
            // Property sets come in layer, object, layer, object order and are told apart by their
            // Item/Name entry.
            Assert.Equal(new[] { "Walls", "Wall", "Glass", "Pane" }, props.Values.Select(p => p["Item/Name"]));
            var wall = props.Values.Single(p => (string)p["Item/Name"] == "Wall");
            Assert.Equal("EI 60", wall["User Attributes/Fire rating"]);
            Assert.Equal("Walls", wall["Item/Layer"]);
            Assert.Equal("Brep", wall["Item/Type"]);
            // The authoring tool id is the Rhino object's Guid as a string, here that of the first
            // object, the wall.
            Assert.Equal(RhinoDoc.ActiveDoc.Objects.First().Id.ToString(), wall["Evvirel/Authoring Tool Id"]);
            var nodes = Nodes("rhino_export");
            // Two nodes for the two geometric objects, with different skin_id values.
            Assert.Equal(2, nodes.Count);
            Assert.NotEqual(nodes[0].skin_id, nodes[1].skin_id);

            // Each view is a viewpoint; the one named in the request is the home view.
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("rhino_export")))
            {
                // The revision is selected by revisionId before the viewpoints are read.
                prj.Prj4_SelectRevisonById(revisionId);
                var views = prj.GetViewPoints();
                // path.Last() is the viewpoint's own name; Perspective is first and is the home
                // view because Export named it.
                Assert.Equal(new[] { "Perspective", "Top" }, views.Select(v => v.path.Last()));
                Assert.Equal(views[0].UUID, prj.HomeViewPointUUID);
            }
            // Exactly one JPEG thumbnail is written under the branch's .thumb folder.
            Assert.Single(Directory.GetFiles(Path.Combine(BranchFolder("rhino_export"), ".thumb"), "*.jpg"));
        }

        [Fact]
        public void RenderedHomeViewTakesRenderMaterialsAndTextureMappings()
        {
            var doc = RhinoHost.House(workingFolder);
            doc.Views.First().ActiveViewport.DisplayMode = new Rhino.Display.DisplayModeDescription("Rendered");
            var pane = doc.Objects.Single(o => o.Name == "Pane");
            // Clearing the material index leaves the render material as the pane's material
            // source.
            pane.Attributes.MaterialIndex = -1;
            pane.RenderMaterial = new Rhino.Render.RenderMaterial { Name = "Red glass" };
            pane.RenderMaterial.Fields.Set("diffuse", System.Drawing.Color.Red);
            // The wall's own material has a brick texture, mapped turned a quarter, 3 times as large, shifted.
            var wall = doc.Objects.Single(o => o.Name == "Wall");
            var brick = new Material { Name = "Brick" };
            brick.SetBitmapTexture(File("brick.jpg", "jpeg bytes"));
            wall.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            wall.Attributes.MaterialIndex = doc.Materials.Add(brick);
            wall.SetTextureMapping(1, new Rhino.Render.TextureMapping
            {
                UvwTransform = Transform.Translation(new Vector3d(0.5, 0.25, 0)) * Transform.Rotation(Math.PI / 2, new Vector3d(0, 0, 1), new Point3d(0, 0, 0)) * Transform.Scale(new Point3d(0, 0, 0), 3)
            });

            Assert.Equal(0, Export("rendered").res);

            var scene = Scene("rendered", out _);
            var red = scene.materials.Single(m => m.name == "Red glass");
            Assert.Equal(new[] { 1f, 0f, 0f }, new[] { red.diffuse_color.x, red.diffuse_color.y, red.diffuse_color.z });
            var textured = scene.materials.Single(m => m.name == "Brick");
            // The only texture written is the brick bitmap, and the material's diffuse map points
            // at it by id.
            Assert.Equal(Assert.Single(scene.textures).id, textured.diffuse_map_id);
            // Scale 3 on both axes and offset (0.5, 0.25) are read from the mapping's transform.
            // Values are rounded to 5 places because the quarter turn leaves tiny floating-point
            // residue.
            Assert.Equal(new[] { 3f, 3f, 0.5f, 0.25f }, new[] { textured.scale.x, textured.scale.y, textured.offset.x, textured.offset.y }.Select(v => (float)Math.Round(v, 5)));
        }

        [Fact]
        public void BumpTextureIsExportedWithItsMaterial()
        {
            var doc = RhinoHost.House(workingFolder);
            var wall = doc.Objects.Single(o => o.Name == "Wall");
            var stone = new Material { Name = "Stone" };
            stone.SetBumpTexture(File("stone_bump.jpg", "jpeg bytes"));
            wall.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            wall.Attributes.MaterialIndex = doc.Materials.Add(stone);

            Assert.Equal(0, Export("bump").res);

            var scene = Scene("bump", out _);
            // The bump texture is the only texture, and the Stone material points at it through
            // bump_map_id.
            Assert.Equal(Assert.Single(scene.textures).id, scene.materials.Single(m => m.name == "Stone").bump_map_id);
        }

        [Fact]
        public void OnlySelectedExportsTheSelectionAndEverythingWhenNothingIsSelected()
        {
            var doc = RhinoHost.House(workingFolder);

            // A request for the selection with nothing selected exports every layer.
            Assert.Equal(0, Export("nothing_selected", a => a.only_selected = true).res);
            // Four property sets: two layers and their two objects, the same as a full export.
            Assert.Equal(4, Properties("nothing_selected", ".scene").Count);

            var pane = doc.Objects.Single(o => o.Name == "Pane");
            // With only the pane selected, the export holds just it: no layer entries and one mesh
            // of 2 triangles.
            doc.Objects.Select(pane.Id, true);
            Assert.Equal(0, Export("pane_selected", a => a.only_selected = true).res);
            Assert.Equal(new[] { "Pane" }, Properties("pane_selected", ".scene").Values.Select(p => p["Item/Name"]));
            Scene("pane_selected", out var meshes);
            Assert.Equal(2, Assert.Single(meshes).surfaces.Sum(s => s.face_count));
        }

        [Fact]
        public void ExportOfAnUnreadableRequestAnswersTheError()
        {
            RhinoHost.House(workingFolder);

            // These bytes can't be read as ExportArgs; the answer still comes back as ExportArgs
            // carrying the error.
            var answer = vim.ExportArgs.Deserialize(Gui.Instance.Call(RhinoHost.PeerID, "rpcExport", new byte[] { 0x0a, 0x05, 0x41 }, true));

            Assert.Equal((int)amazon.lib.Result.Error, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
            // exportProgress must be null afterwards, so a request that fails to read leaves no
            // export running.
            Assert.Null(MarkersApp.exportProgress);
        }

        [Fact]
        public void BlockInstancesKeepTheirTransformAndShareTheDefinitionMesh()
        {
            var doc = RhinoHost.House(workingFolder);
            var pane = doc.Objects.Single(o => o.Name == "Pane");
            // The definition holds the pane's geometry, named Window pane, on layer index 1.
            int window = doc.InstanceDefinitions.Add("Window", "", new Point3d(0, 0, 0),
                new[] { pane.Geometry }, new[] { new ObjectAttributes { Name = "Window pane", LayerIndex = 1 } });
            // Turned a quarter about Z, then moved 5 m along X.
            var xform = Transform.Translation(new Vector3d(5000, 0, 0)) * Transform.Rotation(Math.PI / 2, new Vector3d(0, 0, 1), new Point3d(0, 0, 0));
            // Two instances of the same definition: one moved and turned, one at the identity.
            doc.Objects.AddInstanceObject(window, xform, new ObjectAttributes { LayerIndex = 1 });
            doc.Objects.AddInstanceObject(window, Transform.Identity, new ObjectAttributes { LayerIndex = 1 });

            Assert.Equal(0, Export("blocks").res);

            var props = Properties("blocks", ".scene");
            // Each instance becomes a Window item with its own Window pane child, two of each.
            Assert.Equal(2, props.Values.Count(p => (string)p["Item/Name"] == "Window"));
            var windowPanes = props.Where(p => (string)p.Value["Item/Name"] == "Window pane").Select(p => p.Key).ToList();
            Assert.Equal(2, windowPanes.Count);
            var nodes = Nodes("blocks");
            // Both pane nodes point at one mesh_id, so the definition's mesh is written once and
            // shared.
            Assert.Single(nodes.Where(n => windowPanes.Contains(n.id)).Select(n => n.mesh_id).Distinct());
            // the stored transform message, read back with its length in front
            var moved = nodes.Select(n => vim.Transform_d.DeserializeLengthDelimited(new MemoryStream(new[] { (byte)n.transform.Length }.Concat(n.transform).ToArray())))
                .Single(t => t.Orig.x == 5000);
            // A quarter turn about Z sends X to (0, 1, 0) and Y to (-1, 0, 0). The moved
            // instance's basis must match after rounding to 9 places, and its origin x is the 5000
            // mm shift.
            Assert.Equal(new[] { 0.0, 1.0, 0.0 }, new[] { moved.BasisX.x, moved.BasisX.y, moved.BasisX.z }.Select(v => Math.Round(v, 9)));
            Assert.Equal(new[] { -1.0, 0.0, 0.0 }, new[] { moved.BasisY.x, moved.BasisY.y, moved.BasisY.z }.Select(v => Math.Round(v, 9)));
        }

        [Fact]
        public void PanelExportBroadcastsTheDocumentPathToTheServiceButNoBlankName()
        {
            var doc = RhinoHost.House(workingFolder);
            var master = RhinoToBeldelin.Instance.appMaster;

            RhinoToBeldelin.Instance.DocumentOpened(" ");
            // A blank name is ignored: the master still has no active document.
            Assert.Null(master.documentActive);
            RhinoToBeldelin.Instance.DocumentOpened(doc.Path);
            Assert.Equal(doc.Path, master.documentActive);
            // DocumentOf shows the service received the same path for this peer.
            Assert.Equal(doc.Path, Gui.Instance.DocumentOf(RhinoHost.PeerID, doc.Path));
        }

        [Fact]
        public void GetViewsAnswersTheViewNames()
        {
            RhinoHost.House(workingFolder);

            var views = vim.ExportNightViewsAndWorksets.Deserialize(Gui.Instance.Call(RhinoHost.PeerID, "rpcRequestGetViews", null));

            // The House document's two views, in this order.
            Assert.Equal(new[] { "Perspective", "Top" }, views.views.Select(v => v.name));
        }

        [Fact]
        public void IsSelectedAnswersWhetherAnObjectIsSelected()
        {
            var doc = RhinoHost.House(workingFolder);

            // Nothing is selected in a fresh House document, so the first answer is false.
            Assert.False(MsgArg.Deserialize(Gui.Instance.Call(RhinoHost.PeerID, "rpcRequestIsSelected", null)).asBool.val);
            doc.Objects.Select(doc.Objects.First().Id, true);
            Assert.True(MsgArg.Deserialize(Gui.Instance.Call(RhinoHost.PeerID, "rpcRequestIsSelected", null)).asBool.val);
        }

        /// <summary>
        /// unitsPerFoot is the number of model units in one foot: 12 inches, 0.3047999902464003
        /// metres, 1 foot, 12,000,000 microinches.
        /// </summary>
        [Theory]
        [InlineData(UnitSystem.Inches, vimexp.Units.INCHES, 12.0)]
        [InlineData(UnitSystem.Meters, vimexp.Units.METERS, 0.3047999902464003)]
        [InlineData(UnitSystem.Feet, vimexp.Units.FEET, 1.0)]
        [InlineData(UnitSystem.Microinches, vimexp.Units.MICROINCHES, 12000000.0)]
        public void SceneUnitsFollowTheModelUnits(UnitSystem units, vimexp.Units expected, double unitsPerFoot)
        {
            // SceneDesc is built after the unit change and takes its units from the document.
            RhinoHost.House(workingFolder).ModelUnitSystem = units;

            var desc = new SceneDesc();

            Assert.Equal(expected, desc.data.units);
            // m_scale is compared exactly, so it must equal the listed double bit for bit.
            Assert.Equal(unitsPerFoot, desc.m_scale);
        }
    }
}
