using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DorviLin;
using Evvirel;
using Tests.Shared;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCAD.Tests
{
    /// <summary>
    /// AutoCAD's part, once for the test run: a drawing in millimetres with two solids (a wall box on the layer
    /// "Walls", a brick box with the material "Brick Red", an insert of a block, a line) and a point cloud, the plug-in loaded as AutoCAD loads it (its
    /// IExtensionApplication created and initialized on AutoCAD's UI thread, whose dispatcher then runs the
    /// plug-in's work), and a project that the service GUI prepared for the export.
    /// </summary>
    public sealed class AutoCADHost : IDisposable
    {
        public readonly Document Doc;
        public readonly ObjectId Wall, Brick, Column;
        public readonly vim.ExportArgs Args;
        public readonly AppCadMasterClient Master;
        Dispatcher dispatcher;
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public AutoCADHost()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "autocad_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;

            var db = new Database(true, false) { Insunits = UnitsValue.Millimeters };
            using (var t = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var walls = layers.Add(new LayerTableRecord { Name = "Walls", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) });
                var brick = new Material
                {
                    Name = "Brick Red",
                    Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1, new EntityColor(204, 51, 0)), null),
                };
                db.AddDBObject(brick);

                var blocks = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)t.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var wall = new Solid3d { LayerId = walls };
                wall.CreateBox(4000, 200, 3000);
                wall.TransformBy(Matrix3d.Displacement(new Vector3d(2000, 100, 1500)));
                Wall = modelSpace.AppendEntity(wall);
                var box = new Solid3d { MaterialId = brick.Id, Color = Color.FromColorIndex(ColorMethod.ByAci, 3) };
                box.CreateBox(500, 500, 500);
                box.TransformBy(Matrix3d.Displacement(new Vector3d(1000, 1000, 250)));
                Brick = modelSpace.AppendEntity(box);
                modelSpace.AppendEntity(new Line(new Point3d(0, 2000, 0), new Point3d(4000, 2000, 0)) { LayerId = walls });
                // a block "Column" (a 600 x 200 x 3000 box about its origin) inserted turned a quarter round Z at (5000, 0, 1500)
                var column = new BlockTableRecord { Name = "Column" };
                blocks.Add(column);
                var columnBox = new Solid3d();
                columnBox.CreateBox(600, 200, 3000);
                column.AppendEntity(columnBox);
                var insert = new BlockReference(new Point3d(5000, 0, 1500), column.Id);
                insert.TransformBy(Matrix3d.Rotation(System.Math.PI / 2, Vector3d.ZAxis, new Point3d(5000, 0, 1500)));
                Column = modelSpace.AppendEntity(insert);
                var scan = new PointCloudDefEx { ActiveFileName = Path.Combine(workingFolder, "scan.rcs"), totalPointsCount = 5000 };
                db.AddDBObject(scan);
                modelSpace.AppendEntity(new PointCloudEx { ActiveFileName = scan.ActiveFileName, PointCloudDefExId = scan.Id });
                t.Commit();
            }
            Doc = Application.DocumentManager.Add(new Document(Path.Combine(workingFolder, "Plan.dwg"), db));

            ExportedProject.Create("plan", out int revisionId, out int documentId);
            Args = new vim.ExportArgs { project_folder_name = "plan", project_revision_id = revisionId, document_cad_id = documentId };

            // AutoCAD loads the plug-in on its UI thread: it creates the IExtensionApplication and initializes it.
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var app = (Autodesk.AutoCAD.Runtime.IExtensionApplication)Activator.CreateInstance(
                    Assembly.Load("EvvirelAddin_v5").GetType("Evvirel.AutocadToBeldelin"));
                app.Initialize();
                dispatcher = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(started.Wait(10000));
            Master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
        }

        /// <summary>
        /// Hands a request to the plug-in's master client as the RPC layer does for the service GUI's request
        /// (method called by name with the sender, the data, the answer and the task's progress) and waits for the answer.
        /// </summary>
        public byte[] Request(string method, byte[] data, RPC.ProgressAsync progress = null)
        {
            var gui = new AppShareMirrorClient(2, new AppConfig { type = AppType.ShareGUI });
            var answered = new ManualResetEventSlim();
            byte[] answer = null;
            Action<byte[]> onAnswer = b => { answer = b; answered.Set(); };
            var m = Master.GetType().GetMethod(method);
            m.Invoke(Master, m.GetParameters().Length == 4
                ? new object[] { gui, data, onAnswer, progress ?? new RPC.ProgressAsync(null, false) }
                : new object[] { gui, data, onAnswer });
            Assert.True(answered.Wait(60000), method + " was not answered");
            return answer;
        }

        public void Dispose()
        {
            dispatcher?.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>One AutoCAD (and one plug-in) for every test class.</summary>
    [CollectionDefinition("AutoCAD")]
    public class AutoCADCollection : ICollectionFixture<AutoCADHost> { }
}
