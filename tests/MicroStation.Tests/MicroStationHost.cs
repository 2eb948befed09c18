using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;

namespace MicroStation.Tests
{
    // MicroStation's part: the add-in is loaded once (MDL LOAD) on a thread whose dispatcher then runs, as
    // MicroStation's UI thread does; the service's requests reach the plug-in through its own master client
    // (AppMicroStationMaster), which hands them to that dispatcher.
    public sealed class MicroStationHost : IDisposable
    {
        public readonly string WorkingFolder = Path.Combine(Path.GetTempPath(), "microstation_tests_" + Guid.NewGuid().ToString("N"));
        readonly string oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        readonly Dispatcher dispatcher;

        public MicroStationHost()
        {
            Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;
            Dispatcher d = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                AddIn.Load(typeof(Evvirel.MarkersApp).Assembly, new string[0]);
                d = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            dispatcher = d;
        }

        public DorviLin.AppMicroStationMaster Master => Evvirel.MarkersApp.Instance.appMaster;

        public void Dispose()
        {
            dispatcher.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(WorkingFolder, true); } catch (IOException) { }
        }

        // A 1 m square of two triangles at (x, y) in a model of 10000 UORs per metre.
        public static DisplayableElement Square(MSElementType type, double x, double y, LevelId level)
        {
            var e = new DisplayableElement(type) { LevelId = level };
            foreach (var p in new[] { new DPoint3d(x, y, 0), new DPoint3d(x + 1, y, 0), new DPoint3d(x + 1, y + 1, 0), new DPoint3d(x, y + 1, 0) })
                e.Points.Add(p * 10000);
            e.Triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            return e;
        }

        public static ECInstance Property(string className, string name, string value)
        {
            var instance = new ECInstance(className);
            instance.Values[name] = value;
            return instance;
        }
    }
}
