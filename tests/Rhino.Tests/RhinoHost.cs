using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace RhinoPlugin.Tests
{
    /// <summary>
    /// Rhino's part, with the local service (024) running: the plug-in is loaded once, as Rhino loads
    /// it, on a UI thread whose dispatcher runs what the plug-in queues there (its exports); its own
    /// service client joins the service over the service's pipes.
    /// </summary>
    public static class RhinoHost
    {
        /// <summary>
        /// The service in an application domain of its own, as in a process of its own.
        /// </summary>
        public class Service : MarshalByRefObject
        {
            public bool Begin(string dir)
            {
                GlobalConfig.WorkingFolder = dir;
                Directory.CreateDirectory(dir);
                return ServiceServer.Singleton.Begin();
            }
        }

        static readonly Lazy<bool> loaded = new Lazy<bool>(() =>
        {
            var service = (Service)AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation)
                .CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);
            var serviceDir = Path.Combine(Path.GetTempPath(), "rhino-service-" + Guid.NewGuid().ToString("N"));
            Assert.True(service.Begin(serviceDir));

            var done = new ManualResetEventSlim();
            string error = null;
            bool ok = false;
            var ui = new Thread(() =>
            {
                ok = PlugIn.LoadPlugIn(typeof(Evvirel.EvvirelExport5).Assembly.Location, out _, out error);
                done.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            ui.Start();
            done.Wait();
            Assert.True(ok, error);
            Assert.True(SpinWait.SpinUntil(() => ServiceClient.Singleton.IsConnected, 20000), "the plug-in did not join the service");
            return true;
        });

        public static void Load() { _ = loaded.Value; }

        /// <summary>
        /// The document the tests export, in the given folder: layer Walls with a box that has a user
        /// text, layer Glass with a pane (one quad) of the material "Blue glass", and two views.
        /// </summary>
        public static RhinoDoc House(string folder)
        {
            Load();
            var doc = RhinoDoc.Create(Path.Combine(folder, "House.3dm"));
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            int walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.Gray });
            int glass = doc.Layers.Add(new Layer { Name = "Glass", Color = Color.LightBlue });
            int blueGlass = doc.Materials.Add(new Material { Name = "Blue glass", DiffuseColor = Color.Blue, Transparency = 0.5 });

            var wall = new ObjectAttributes { Name = "Wall", LayerIndex = walls };
            wall.SetUserString("Fire rating", "EI 60");
            doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4000, 200, 3000))), wall);

            var pane = new Mesh();
            pane.Vertices.Add(1000, 0, 1000);
            pane.Vertices.Add(2000, 0, 1000);
            pane.Vertices.Add(2000, 0, 2000);
            pane.Vertices.Add(1000, 0, 2000);
            pane.Faces.AddFace(0, 1, 2, 3);
            doc.Objects.Add(pane, new ObjectAttributes { Name = "Pane", LayerIndex = glass, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = blueGlass });

            doc.Views.Add("Perspective", true).ActiveViewport.SetCameraLocations(new Point3d(2000, 100, 1500), new Point3d(-6000, -8000, 5000));
            doc.Views.Add("Top", false).ActiveViewport.SetCameraLocations(new Point3d(2000, 100, 0), new Point3d(2000, 100, 10000));
            return doc;
        }

        /// <summary>
        /// The plug-in's peer on the service.
        /// </summary>
        public static int PeerID => Evvirel.RhinoToBeldelin.Instance.appMaster.PeerID;
    }

    /// <summary>
    /// The service GUI (009) in an application domain of its own, as a program of its own: a
    /// ShareGUI master client joined to the service, asking the plug-in through its mirror there.
    /// </summary>
    public class Gui : MarshalByRefObject
    {
        static Gui instance;

        public static Gui Instance
        {
            get
            {
                RhinoHost.Load();
                if (instance == null)
                {
                    instance = (Gui)AppDomain.CreateDomain("gui", null, AppDomain.CurrentDomain.SetupInformation)
                        .CreateInstanceAndUnwrap(typeof(Gui).Assembly.FullName, typeof(Gui).FullName);
                    instance.Connect(GlobalConfig.WorkingFolder);
                }
                return instance;
            }
        }

        public override object InitializeLifetimeService() => null;

        void Connect(string dir)
        {
            GlobalConfig.WorkingFolder = Path.Combine(dir, "gui");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ServiceClient.Singleton.Init(new AppMasterClient(new AppConfig { type = AppType.ShareGUI, custom_id = "gui" }));
            ServiceClient.Singleton.Begin(10, false);
            SpinWait.SpinUntil(() => ServiceClient.Singleton.IsConnected, 20000);
        }

        /// <summary>
        /// The document the plug-in's peer told the others it has open, as this GUI's mirror of it keeps it.
        /// </summary>
        public string DocumentOf(int peer, string expected)
        {
            Func<string> active = () => (ServiceClient.Singleton.GetApp(peer) as AppCadMirrorClient)?.documentActive;
            SpinWait.SpinUntil(() => active() == expected, 10000);
            return active();
        }

        /// <summary>
        /// The GUI's request to the plug-in's peer (a task, with progress, for an export) and the
        /// plug-in's answer; null when it did not answer Ok in a minute.
        /// </summary>
        public byte[] Call(int peer, string method, byte[] data, bool task = false)
        {
            SpinWait.SpinUntil(() => ServiceClient.Singleton.GetApp(peer) != null, 20000);
            var plugin = ServiceClient.Singleton.GetApp(peer);
            var answered = new ManualResetEventSlim();
            RPC.Result result = RPC.Result.NotFound;
            byte[] answer = null;
            Action<RPC.Result, byte[]> done = (res, bytes) => { result = res; answer = bytes; answered.Set(); };
            if (task)
                plugin.rpc.task(method, data, done, new RPC.ProgressAsync());
            else
                plugin.rpc.request(method, data, done);
            return answered.Wait(60000) && result == RPC.Result.Ok ? answer : null;
        }
    }
}
