// Host example for the MicroStation plug-in (021), standing in for MicroStation's part and no more: it opens a
// design file in the MicroStation stand-in (a 3D model with two elements, one with an EC property, one with a
// fill colour, a view group and a sheet model), loads the add-in as MDL LOAD does (creates its AddIn class,
// registers the key-ins of its command table, calls Run) and sends the key-in named on its command line.
//   MicroStationExample <path of EvvirelMicroStation.dll> ["EVVIREL EXPORT"|"EVVIREL ISSUES"|"EVVIREL NEWISSUE"]
using System;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;

namespace MicroStationExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: MicroStationExample <EvvirelMicroStation.dll> [key-in]");
                return 2;
            }
            OpenExampleDesignFile();

            // MDL LOAD: the add-in's class is created, its key-ins registered, and Run called
            var addin = AddIn.Load(Assembly.LoadFrom(Path.GetFullPath(args[0])), new string[0]);
            Console.WriteLine("Loaded {0} from {1}", addin.GetType().FullName, Path.GetFileName(args[0]));
            foreach (var keyin in Session.Instance.Keyins)
                Console.WriteLine("Key-in {0}", keyin);

            if (args.Length > 1)
            {
                if (!Session.Instance.IsKeyin(args[1]))
                {
                    Console.WriteLine("Unknown key-in: {0}", args[1]);
                    return 1;
                }
                Console.WriteLine("Key-in: {0}", args[1]);
                Session.Instance.Keyin(args[1]);
                // the plug-in asks the local service; without the service it ends there (see its log)
                var frame = new DispatcherFrame();
                new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
                Dispatcher.PushFrame(frame);
            }
            return 0;
        }

        /// <summary>plant.dgn in metres: a pipe cross-section (ellipse) with the EC property Pipe.Diameter, and
        /// a coloured curve, on the level "Pipes"; view group "Views"; sheet model "Sheet 1".</summary>
        static void OpenExampleDesignFile()
        {
            var file = new DgnFile(Path.Combine(Path.GetTempPath(), "plant.dgn"));
            var model = file.AddModel(new DgnModel("Default"));
            var level = file.LevelCache.CreateLevel("Pipes");
            var ellipse = Square(MSElementType.Ellipse, 0, level.LevelId);
            var pipe = new ECInstance("Pipe");
            pipe.Values["Diameter"] = "0.5";
            ellipse.Properties.Add(pipe);
            ellipse.AddToModel(model);
            var curve = Square(MSElementType.Curve, 2, level.LevelId);
            curve.FillColor = 0xFF2040C0; // RGBA bytes 0xC0 0x40 0x20 0xFF
            curve.AddToModel(model);
            file.ViewGroups.Add(new ViewGroup("Views", model));
            file.AddModel(new DgnModel("Sheet 1", DgnModelType.Sheet, false));
            Session.Instance.SetActive(file, model);
        }

        /// <summary>A 1 m square of two triangles at x (m), in UORs (10000 per metre).</summary>
        static DisplayableElement Square(MSElementType type, double x, LevelId level)
        {
            var e = new DisplayableElement(type) { LevelId = level };
            foreach (var p in new[] { new DPoint3d(x, 0, 0), new DPoint3d(x + 1, 0, 0), new DPoint3d(x + 1, 1, 0), new DPoint3d(x, 1, 0) })
                e.Points.Add(p * 10000);
            e.Triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            return e;
        }
    }
}
