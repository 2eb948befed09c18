using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using CyteTra;
using DorviLin;
using Inventor;
using Tests.Shared;
using Xunit;

namespace Inventor.Tests
{
    /// <summary>
    /// Inventor's part, once for the test run: an application with an assembly of two placed parts (a plate with an
    /// iProperty, a block with an appearance) and a drawing of it, the add-in started through
    /// StandardAddInServer.Activate on a thread that runs its dispatcher (Inventor's UI thread), and a project that
    /// the service GUI prepared for the export.
    /// </summary>
    public sealed class InventorHost : IDisposable
    {
        public readonly Application App = new Application();
        public readonly PartDocument Plate;
        public readonly AssemblyDocument Assembly;
        public readonly DrawingDocument Drawing;
        public readonly vim.ExportArgs Args;
        public readonly AppCadMasterClient Master;
        Dispatcher dispatcher;
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public InventorHost()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "inventor_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;

            var plate = Plate = Part("Plate.ipt", 100, 50, 2);
            plate.PropertySets.Add("Design Tracking Properties").Add("Steel S235", "Material");
            var block = Part("Block.ipt", 20, 20, 20);
            var red = new Asset { Name = "Red", DisplayName = "Red Paint", CategoryName = "Paint" };
            red.Add(new ColorAssetValue { Name = "generic_diffuse", Value = new Color(204, 51, 0) });
            block.ComponentDefinition.SurfaceBodies[0].Appearance = red;

            Assembly = App.Documents.Add(new AssemblyDocument { FullFileName = Path.Combine(workingFolder, "Station.iam"), DisplayName = "Station.iam" });
            // a Z-up view: the export turns the model to the viewer's Y-up
            Assembly.Views.Add(new View { Camera = new Camera { Eye = new Point(0, -100, 50), Target = new Point(0, 0, 0), UpVector = new Vector(0, 0, 1) } });
            Assembly.ComponentDefinition.Occurrences.AddByComponentDefinition(plate.ComponentDefinition, App.TransientGeometry.CreateMatrix());
            var onTop = App.TransientGeometry.CreateMatrix();
            onTop.SetTranslation(App.TransientGeometry.CreateVector(40, 15, 2));
            Assembly.ComponentDefinition.Occurrences.AddByComponentDefinition(block.ComponentDefinition, onTop);

            Drawing = App.Documents.Add(new DrawingDocument { FullFileName = Path.Combine(workingFolder, "Station.idw"), DisplayName = "Station.idw" });
            Drawing.Sheets.Add(new Sheet { _DisplayName = "Sheet:1", Width = 42, Height = 29.7 });
            var plan = Drawing.Sheets.Add(new Sheet { _DisplayName = "Sheet:2", Width = 42, Height = 29.7, Revision = "B" });
            plan.DrawingViews.Add(new DrawingView { Name = "Top", Center = new Point2d(21, 15), Width = 20, Height = 10, Scale = 0.5,
                Camera = new Camera { Eye = new Point(0, 0, 100), Target = new Point(0, 0, 0), UpVector = new Vector(0, 1, 0) } });
            plan.DrawingViews.Add(new DrawingView { Name = "Iso", Center = new Point2d(30, 8), Width = 8, Height = 8, Scale = 0.25,
                Camera = new Camera { Eye = new Point(100, 100, 100), Target = new Point(0, 0, 0), UpVector = new Vector(0, 0, 1) } });
            Drawing.Close();

            App.ActiveDocument = Assembly;

            ExportedProject.Create("station", out int revisionId, out int documentId);
            Args = new vim.ExportArgs { project_folder_name = "station", project_revision_id = revisionId, document_cad_id = documentId };

            // Inventor loads the add-in on its UI thread, whose dispatcher then runs the add-in's work.
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                new StandardAddInServer().Activate(new ApplicationAddInSite(App), true);
                dispatcher = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(started.Wait(10000));
            Master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
        }

        /// <summary>A part of one box body (centimetres, from the origin), two triangles a side.</summary>
        PartDocument Part(string name, double dx, double dy, double dz)
        {
            var part = App.Documents.Add(new PartDocument { FullFileName = Path.Combine(workingFolder, name), DisplayName = name });
            var body = new SurfaceBody { Name = "Solid1" };
            double[][] corners = Enumerable.Range(0, 8).Select(i => new[] { (i & 1) * dx, (i >> 1 & 1) * dy, (i >> 2 & 1) * dz }).ToArray();
            int[][] sides = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var s in sides)
                body.AddFace(s.SelectMany(c => corners[c]).ToArray(), new[] { 1, 2, 3, 1, 3, 4 }, new double[] { 0, 0, 1, 0, 1, 1, 0, 1 });
            part.ComponentDefinition.SurfaceBodies.Add(body);
            part.Close();
            return part;
        }

        /// <summary>
        /// Hands a request to the add-in's master client as the RPC layer does for the service GUI's request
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
}
