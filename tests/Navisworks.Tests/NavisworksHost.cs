using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using DorviLin;
using Tests.Shared;
using Xunit;

namespace Navisworks.Tests
{
    /// <summary>
    /// Navisworks' part, once for the test run: a saved document in metres with one model (a level "Level 1" holding a
    /// wall with Revit element properties and a column of concrete grey with a material property), a grid system
    /// with two levels, a saved viewpoint and a Clash Detective test of the wall against the column; the plug-in loaded
    /// as Navisworks loads it (its event watcher created and loaded on Navisworks' UI thread, whose dispatcher then runs
    /// the plug-in's work); and a project that the service GUI prepared for the export.
    /// </summary>
    public sealed class NavisworksHost : IDisposable
    {
        public readonly Document Doc;
        public readonly ModelItem Wall, Column;
        public readonly ClashTest Test;
        public readonly vim.ExportArgs Args;
        public readonly AppCadMasterClient Master;
        public readonly string GuiLog;
        Dispatcher dispatcher;
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        /// <summary>A box of the given size with its corner at the item's origin, as triangles.</summary>
        public static ModelItem Box(string name, double sx, double sy, double sz, Vector3D at, Color color)
        {
            var item = new ModelItem(name) { ClassDisplayName = "Solid", LocalTransform = new Transform3D(new Rotation3D(), at) };
            var p = new double[] { 0, 0, 0, sx, 0, 0, sx, sy, 0, 0, sy, 0, 0, 0, sz, sx, 0, sz, sx, sy, sz, 0, sy, sz };
            var t = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            item.SetGeometry(p, t, color);
            return item;
        }

        public NavisworksHost()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "navisworks_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;

            Doc = new Document { FileName = Path.Combine(workingFolder, "Plant.nwd"), Units = Units.Meters };
            var root = new ModelItem("Plant.nwc") { ClassDisplayName = "File" };
            var level = root.AddChild(new ModelItem("Level 1") { ClassDisplayName = "Layer", IsLayer = true });
            Wall = level.AddChild(Box("Wall", 4, 0.2, 3, new Vector3D(0, 0, 0), new Color(0.8, 0.8, 0.7)));
            Wall.PropertyCategories.Add("LcRevitData_Element", "Element", "LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString("Walls"));
            Wall.PropertyCategories.Add("LcRevitId", "Element ID", "LcOaNat64AttributeValue", "Value", VariantData.FromInt32(1001));
            Column = level.AddChild(Box("Column", 0.4, 0.4, 3, new Vector3D(1, 0, 0), new Color(0.5, 0.5, 0.5)));
            Column.PropertyCategories.Add("LcOaExMaterial", "Material", "LcOaMaterialName", "Name", VariantData.FromDisplayString("Concrete"));
            Column.PropertyCategories.Add("LcRevitId", "Element ID", "LcOaNat64AttributeValue", "Value", VariantData.FromInt32(1002));
            Doc.Models.Add(new Model(Path.Combine(workingFolder, "Plant.nwc"), root) { Creator = "LcNwcLoaderPlugin:lcldrevit" });
            var grid = new GridSystem("Grid");
            grid.Levels.Add(new GridLevel("Level 1", 0));
            grid.Levels.Add(new GridLevel("Level 2", 3.5));
            Doc.Grids.Systems.Add(grid);
            Doc.SavedViewpoints.RootItem.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(10, -10, 5) }) { DisplayName = "Overview" });
            Test = new ClashTest { DisplayName = "Walls vs Columns" };
            Test.SelectionA.Selection.Add(Wall);
            Test.SelectionB.Selection.Add(Column);
            Doc.GetClash().TestsData.Tests.Add(Test);

            // the local service (024) runs beside Navisworks, in its own application domain as in a process of its
            // own; the GUI it launches for a CAD's request is the test helper NavisworksGui
            string registry = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".mono", "registry");
            if (registry.StartsWith("/tmp/beldelin-navis-tests/") && Directory.Exists(registry))
                Directory.Delete(registry, true);
            GuiLog = Path.Combine(workingFolder, "gui.log");
            Environment.SetEnvironmentVariable("NAVISWORKS_GUI_LOG", GuiLog);
            var service = (Service)AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation)
                .CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);
            Assert.True(service.Begin(Path.Combine(workingFolder, "service"), Path.Combine(Path.GetDirectoryName(typeof(NavisworksHost).Assembly.Location), "NavisworksGui.exe")));

            ExportedProject.Create("plant", out int revisionId, out int documentId);
            Args = new vim.ExportArgs { project_folder_name = "plant", project_revision_id = revisionId, document_cad_id = documentId };

            // Navisworks loads the plug-in on its UI thread: it creates the event watcher and calls OnLoaded.
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var plugin = (Autodesk.Navisworks.Api.Plugins.EventWatcherPlugin)Activator.CreateInstance(
                    Assembly.Load("NavisExport").GetType("Evvirel.NavisToEvvirel"));
                plugin.OnLoaded();
                dispatcher = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(started.Wait(10000));
            Master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            Assert.True(SpinWait.SpinUntil(() => ServiceClient.Singleton.IsConnected, 20000), "the plug-in did not join the service");
            // then the model is opened in Navisworks
            OnUiThread(() => Application.Open(Doc));
        }

        /// <summary>The service in an application domain of its own, its GUI program registered where it looks for it.</summary>
        public class Service : MarshalByRefObject
        {
            public bool Begin(string dir, string gui)
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = dir;
                Directory.CreateDirectory(dir);
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Daltalia LLC\Beldelin\Service"))
                    key.SetValue("LocationGUI", gui);
                return ServiceServer.Singleton.Begin();
            }
        }

        /// <summary>
        /// The requests the service GUI got, as its helper program wrote them: (method, data); waits for at least
        /// <paramref name="count"/> of them.
        /// </summary>
        public System.Collections.Generic.List<Tuple<string, byte[]>> GuiRequests(int count)
        {
            Func<string[]> lines = () => File.Exists(GuiLog) ? File.ReadAllLines(GuiLog) : new string[0];
            Assert.True(SpinWait.SpinUntil(() => lines().Length >= count, 30000), "the service GUI got no request");
            var list = new System.Collections.Generic.List<Tuple<string, byte[]>>();
            foreach (var line in lines())
            {
                var parts = line.Split(' ');
                list.Add(Tuple.Create(parts[0], Convert.FromBase64String(parts[1])));
            }
            return list;
        }

        public void ClearGuiRequests() => File.Delete(GuiLog);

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

        /// <summary>Runs an action on Navisworks' UI thread.</summary>
        public void OnUiThread(Action action)
        {
            var done = new ManualResetEventSlim();
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { try { action(); } finally { done.Set(); } }));
            Assert.True(done.Wait(10000));
        }

        public void Dispose()
        {
            dispatcher?.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>One Navisworks (and one plug-in) for every test class.</summary>
    [CollectionDefinition("Navisworks")]
    public class NavisworksCollection : ICollectionFixture<NavisworksHost> { }
}
