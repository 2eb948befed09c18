using System;
using System.Collections.Generic;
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

namespace RhinoPlugin.Tests
{
    /// <summary>
    /// Rhino's part: the plug-in is loaded once, as Rhino loads it, on a UI thread whose dispatcher
    /// runs what the plug-in queues there (its exports).
    /// </summary>
    public static class RhinoHost
    {
        static readonly Lazy<bool> loaded = new Lazy<bool>(() =>
        {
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
    }

    /// <summary>
    /// The service GUI and the plug-in's master client joined as the local service joins them: the
    /// frames each posts are handed to the other. The service's pipes can't open here, so the
    /// plug-in's AppRhinoMaster is one whose Post hands its frames to the GUI.
    /// </summary>
    public class ServiceLink
    {
        class Gui : AppCommon
        {
            public readonly List<Router.Msg> posted = new List<Router.Msg>();
            public Gui() : base(new AppConfig { type = AppType.ShareGUI }) { }
            public override int PeerID => 2;
            public override bool IsConnected => true;
            public override AppCommon AppMaster => this;
            public override void Post(Router.Msg msg) { msg.peer_id = (byte)PeerID; posted.Add(msg); }
        }

        class PipedMaster : AppRhinoMaster
        {
            readonly Gui gui;
            public PipedMaster(Gui gui) : base(AppType.Rhino, "Rhino tests") { this.gui = gui; peer_id = 4; }
            public override void Post(Router.Msg msg) { msg.src_peer_id = (byte)PeerID; gui.OnInputMsg(this, msg); }
        }

        readonly Gui gui = new Gui();
        readonly PipedMaster master;

        public ServiceLink()
        {
            RhinoHost.Load();
            master = new PipedMaster(gui);
            ServiceClient.Singleton.appMaster = master;
        }

        /// <summary>
        /// The GUI's request (or, with progress, task) to the plug-in, and the plug-in's answer.
        /// </summary>
        public byte[] Call(string method, byte[] data, RPC.ProgressAsync progress = null)
        {
            var answered = new ManualResetEventSlim();
            RPC.Result result = RPC.Result.NotFound;
            byte[] answer = null;
            var plugin = new AppCadMirrorClient(master.PeerID, new AppConfig { type = AppType.Rhino });
            Action<RPC.Result, byte[]> done = (res, bytes) => { result = res; answer = bytes; answered.Set(); };
            if (progress != null)
                gui.rpc.task(plugin, method, data, done, progress);
            else
                gui.rpc.request(plugin, method, data, done);

            var frames = gui.posted.ToArray();
            gui.posted.Clear();
            foreach (var frame in frames)
            {
                var f = frame;
                f.src_peer_id = (byte)gui.PeerID;
                master.OnInputMsg(gui, f);
            }
            Assert.True(answered.Wait(10000), method + " was not answered");
            Assert.Equal(RPC.Result.Ok, result);
            return answer;
        }
    }
}
