/*
 * Drives a SketchUp export in process and checks what it leaves behind. Export loads a model file
 * into Host, opens it and presses Export on SketchUp's UI thread, then sends rpcExport to the
 * plug-in's master client as the ShareGUI would, and waits for the serialized ExportArgs answer.
 * The checks then read the scene file's meshes and UVs, the hierarchy and transforms kept in the
 * SQLite stores, the properties, the viewpoints of the revision and the thumbnail. Cancelling and
 * an export without the 3D model are both checked through the answer's res code 4.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DorviLin;
using Import.Obj12d.Tests;
using SketchUp.Example;
using vim;
using Xunit;

namespace SketchUp.Tests
{
    /// <summary>
    /// The export as SketchUp and the service join the plug-in: the user presses Export, the service's
    /// GUI asks the plug-in's master client for it (rpcExport), the plug-in raises OnExport5Event on
    /// SketchUp's UI thread and the extension hands the model over.
    /// </summary>
    public class ExportTests : ImportJob
    {
        ExportArgs Export(ExportArgs args, string modelFile, Action<RPC.ProgressAsync> beforeExport = null)
        {
            // Host.Model has to be set before Host.Do, because the add-in's OnExport5Event handler
            // pushes whatever Host.Model holds at that moment.
            Host.Model = new ModelFile(modelFile);
            Host.Do(() =>
            {
                // The open document is named after the text model with a .skp extension, e.g.
                // house.txt becomes house.skp.
                Host.Addin.OnOpen5(Path.ChangeExtension(modelFile, ".skp"));
                // 86400 is the shadow time in seconds, which the preview test later reads back as
                // the model's date, 2 January 1970.
                Host.Addin.OnButtonExport5(Host.Model.FaceCount, 86400, 45, 0, 0);
            });
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            var progress = new RPC.ProgressAsync(null, false);
            // This runs before rpcExport is sent, so a cancel requested here is already set when
            // the plug-in starts handing the model over.
            beforeExport?.Invoke(progress);
            byte[] answer = null;
            var answered = new ManualResetEventSlim();
            master.rpcExport(new AppClient(2, new AppConfig { type = AppType.ShareGUI }), ExportArgs.SerializeToBytes(args),
                bytes => { answer = bytes; answered.Set(); }, progress);
            // The callback may come on another thread; if no answer arrives within 60 s the assert
            // fails rather than deserializing null.
            Assert.True(answered.Wait(60000));
            return ExportArgs.Deserialize(answer);
        }

        /// <summary>
        /// The sample model is read from the test run's base directory.
        /// </summary>
        static string House => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "house.txt");

        static Transform_d ReadTransform(byte[] bytes)
        {
            // The stored transform has no length prefix; WriteBytes adds one, so rewinding the
            // stream lets DeserializeLengthDelimited read the bytes back as one message.
            var stream = new MemoryStream();
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, bytes);
            stream.Position = 0;
            return Transform_d.DeserializeLengthDelimited(stream);
        }

        // Each entity of the scene part with its parent entity and its node's transform.
        (int parent, Transform_d transform, int? mesh)[] Entities(string projectFolder)
        {
            var folder = BranchFolder(projectFolder);
            // Single makes the test fail unless the export left exactly one entity store under
            // .scene and one node database.
            var props = Directory.GetFiles(Path.Combine(folder, ".scene"), "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories).Single();
            var nodes = Directory.GetFiles(folder, "*.db_vimexp", SearchOption.AllDirectories).Single();
            using (var pdb = new SQLite.SQLiteConnection(props))
            using (var ndb = new SQLite.SQLiteConnection(nodes))
            {
                var parents = pdb.Table<ralveto.db.Hierarhy>().ToDictionary(h => h.id, h => h.parent);
                var data = ndb.Table<ralveto.db.NodeData>().ToDictionary(n => n.id);
                // Ordering by entity_id makes the array index follow entity ids, and each instance
                // reads its transform and mesh from the node data with the same id.
                return ndb.Table<ralveto.db.NodeInstance>().OrderBy(i => i.entity_id).Select(i =>
                    (parents[i.entity_id], ReadTransform(data[i.id].transform), data[i.id].mesh_id)).ToArray();
            }
        }

        // The image mesh's points (x, y, u, v): its indexes, positions and colours come before its UVs at its storage offset.
        string[] ImageCorners(vimexp.MeshDesc mesh)
        {
            var sceneFile = Directory.GetFiles(BranchFolder("house"), "*.vimexp", SearchOption.AllDirectories).Single();
            using (var reader = new BinaryReader(System.IO.File.OpenRead(sceneFile)))
            {
                reader.BaseStream.Seek(mesh.storage.offset, SeekOrigin.Begin);
                // The index count is followed by 4 bytes per index, which are skipped.
                reader.ReadBytes(reader.ReadInt32() * 4);
                // Positions come as three floats per point, so point i starts at p[3 * i].
                var p = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadSingle()).ToArray();
                // The colours are skipped the same way as the indexes.
                reader.ReadBytes(reader.ReadInt32() * 4);
                var uv = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadSingle()).ToArray();
                // Each corner joins position and UV into one string, so equal strings mean equal
                // place and equal texture coordinates; 12 UV floats, for example, give 6 corners.
                return Enumerable.Range(0, uv.Length / 2).Select(i => $"{p[3 * i]} {p[3 * i + 1]} {uv[2 * i]} {uv[2 * i + 1]}").ToArray();
            }
        }

        [Fact]
        public void ModelIsExportedWithItsHierarchyMaterialsViewsAndPreview()
        {
            var res = Export(Args("house"), House);

            Assert.Equal(0, res.res);
            var scene = Scene("house", out var meshes);
            Assert.Equal(vimexp.Units.INCHES, scene.scene_desc.units);
            // Wall: a quad of two triangles; Window: one; the image: both sides of a rectangle.
            Assert.Equal(new[] { 2, 1, 4 }, meshes.Select(m => m.surfaces.Sum(s => s.face_count)));
            // Each side's two triangles give their shared corners the same texture coordinates.
            var corners = ImageCorners(meshes[2]);
            Assert.Equal(corners[0], corners[5]);
            Assert.Equal(corners[2], corners[3]);
            var brick = scene.materials.Single(m => m.name == "Brick");
            // The colour channel is stored as a fraction of 255 and compared to four decimals.
            Assert.Equal(178 / 255f, brick.diffuse_color.x, 4);
            Assert.Equal((int)vim.Vimexp2.MaterialType.GENERIC, brick.material_type);
            var glass = scene.materials.Single(m => m.name == "Glass");
            Assert.Equal(0.5f, glass.transparency);
            Assert.Equal((int)vim.Vimexp2.MaterialType.GLAZING, glass.material_type);
            Assert.Contains(scene.materials, m => m.name == "image_plan.png");

            // House holds Wall and Window, each holding its mesh node; the image stands at the top.
            var props = Properties("house", ".scene");
            Assert.Equal(new[] { "House", "Wall", "mesh", "Window", "mesh", "image plan.png" }, props.OrderBy(p => p.Key).Select(p => p.Value["Item/Name"]));
            Assert.Equal("101", props[2]["Evvirel/Authoring Tool Id"]);
            var entities = Entities("house");
            // Ids start at 1: House is entity 1, so Wall and Window have parent 1, their meshes
            // parents 2 and 4, and House and the image parent 0, the top.
            Assert.Equal(new[] { 0, 1, 2, 1, 4, 0 }, entities.Select(e => e.parent));
            // entities[1] is Wall and entities[3] is Window, following the order of the names
            // above.
            Assert.Equal(120, entities[1].transform.Orig.x);
            // The Window's transformation has the homogeneous scale 2: everything is halved.
            Assert.Equal(24, entities[3].transform.Orig.x);
            Assert.Equal(12, entities[3].transform.Orig.y);
            Assert.Equal(0.5, entities[3].transform.BasisX.x);
            Assert.True(entities[2].mesh >= 0);

            // The model's own node: file name and the shadow date (86400 s after 1 January 1970).
            var model = Properties("house", ".cad").Values.Single(p => p.ContainsKey("Item/Date"));
            // The date is compared in the current culture's short date format.
            Assert.Equal(new DateTime(1970, 1, 2).ToShortDateString(), model["Item/Date"]);
            Assert.Equal("house", model["Item/Name"]);

            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("house")))
            {
                // Viewpoints are read from the revision the export wrote, which is selected first.
                prj.Prj4_SelectRevisonById(revisionId);
                var views = prj.GetViewPoints().ToDictionary(v => string.Join("/", v.path), v => SViewPoint5.Deserialize(v.body.Location.storage).camera);
                Assert.Equal(new[] { "house/Front", "house/Top" }, views.Keys.OrderBy(k => k));
                // Eye (0, -240, 60) inches: in feet, with SketchUp's z up turned into y up.
                Assert.Equal(new[] { 0.0, 5, 20 }, new[] { views["house/Front"].position.x, views["house/Front"].position.y, views["house/Front"].position.z });
                Assert.Equal(CameraTransform5.CameraType.Orthogonal, views["house/Top"].type);
                Assert.Equal("house/Front", string.Join("/", prj.HomeViewPoint.path));
            }
            // The export leaves exactly one JPEG preview in the branch's .thumb folder.
            Assert.Single(Directory.GetFiles(Path.Combine(BranchFolder("house"), ".thumb"), "*.jpg"));
        }
        [Fact]
        public void ComponentPlacedAgainSharesTheMeshOfItsDefinition()
        {
            var door = "face door 0 0 0 0 0  36 0 0 1 0  36 0 80 1 1\n";
            // The two placements' 16-number matrices differ only in the 100 that the test later
            // finds as the x origin of entities[2].
            var model = File("doors.txt", "material Wood - 120 80 40 255 0\n" +
                "component 1 Door 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\n" + door + "pop\n" +
                "component 2 Door 1 0 0 0 0 1 0 0 0 0 1 0 100 0 0 1\n" + door + door + "pop\n");

            Assert.Equal(0, Export(Args("doors"), model).res);

            Scene("doors", out var meshes);
            Assert.Single(meshes);
            var entities = Entities("doors");
            // Each placement gives a component entity and a mesh entity, in the order component,
            // mesh, component, mesh.
            Assert.Equal(4, entities.Length);
            Assert.Equal(entities[1].mesh, entities[3].mesh);
            Assert.Equal(100, entities[2].transform.Orig.x);
        }

        [Fact]
        public void CancelInTheGuiStopsTheHandOverAndAnswersCancelled()
        {
            // Host is started once for the whole run, so the count is read first and only its
            // increase is checked.
            int cancels = Host.Cancels;

            var res = Export(Args("cancelled"), House, progress => progress.CancelRequest());

            // A cancelled export answers res 4, and the add-in's cancel event has also reached the
            // model.
            Assert.Equal(4, res.res);
            Assert.Equal(cancels + 1, Host.Cancels);
            Assert.True(Host.Model.Cancelled);
        }

        [Fact]
        public void ExportWithoutTheModelAnswersNothingSelectedAndTheNextExportRuns()
        {
            var args = Args("no3d");
            // With the 3D model switched off, nothing is left to export.
            args.export_params.model3d = false;

            var res = Export(args, House);

            Assert.Equal(4, res.res);
            Assert.Equal("Nothing selected", res.error_message);
            // A fresh export right after the failed one succeeds, so the failure leaves the
            // plug-in able to export again.
            Assert.Equal(0, Export(Args("after"), House).res);
        }
    }
}
