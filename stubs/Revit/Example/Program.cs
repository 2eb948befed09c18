// Host example for the Revit plug-in (001), standing in for Revit's part and no more: it reads the add-in manifest,
// loads the assembly it names and creates its IExternalApplication (FullClassName), opens a model in the Revit
// stand-in (ExampleModel), calls OnStartup, lists the ribbon it built, raises Revit's idle (which runs the plug-in's
// pending external events) and presses the ribbon button named on the command line.
//   RevitExample <path of Evvirel5.addin> [EvvirelExport|EvvirelNightExport|EvvirelProjectLink|EvvirelNewIssue|EvvirelIssueTracker]
// As the service launches Revit for a scheduled export (BELDELIN_EXPORT_FILE set): the model file is there to open, the
// plug-in is loaded (the model with two sheets) and Revit idles until it is closed; with --stuck Revit hangs opening it
// (no view, no idle); with --hung it opens the model and its view, idles once and then hangs (no idle: no external event
// of the plug-in runs).
//   RevitExample <path of Evvirel5.addin> --night|--stuck|--hung <model path>
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RevitExample <Evvirel5.addin> [button]");
                return 2;
            }
            // Revit's session, with the model open and its 3D view active
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var uiApp = new UIApplication(app);
            bool night = args.Length > 2 && (args[1] == "--night" || args[1] == "--stuck" || args[1] == "--hung");
            var doc = ExampleModel.Open(app, night ? args[2] : Path.Combine(Path.GetTempPath(), "Example.rvt"));
            if (night)
            {
                // the model of a scheduled export also has two sheets
                doc.AddElement(new Autodesk.Revit.DB.ViewSheet { Name = "Ground Floor", SheetNumber = "A101", Outline = new Autodesk.Revit.DB.BoundingBoxUV(0, 0, 2, 1) });
                doc.AddElement(new Autodesk.Revit.DB.ViewSheet { Name = "First Floor", SheetNumber = "A102", Outline = new Autodesk.Revit.DB.BoundingBoxUV(0, 0, 2, 1) });
            }
            uiApp.ActiveUIDocument = new UIDocument(doc);
            var uiControlled = new UIControlledApplication(uiApp);

            // the manifest names the assembly (beside the manifest) and the application class
            var manifest = Path.GetFullPath(args[0]);
            var addIn = XDocument.Load(manifest).Root.Elements("AddIn").Single(a => (string)a.Attribute("Type") == "Application");
            var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly")));
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));
            uiApp.LoadedApplications.Add(application);
            var started = application.OnStartup(uiControlled);
            Console.WriteLine("Loaded {0} ({1}) from {2}: OnStartup {3}", addIn.Element("Name")?.Value, application.GetType().FullName,
                Path.GetFileName(assembly.Location), started);
            foreach (var panel in uiControlled.Panels)
                foreach (var item in panel.Items.OfType<PushButton>())
                    Console.WriteLine("Ribbon {0} / {1}: {2} '{3}' -> {4}", panel.Tab, panel.Name, item.Name, item.ItemText, item.ClassName);

            if (night && args[1] == "--stuck")
            {
                Dispatcher.Run();
            }
            // Revit opens the model's view and idles
            uiControlled.ControlledApplication.RaiseDocumentOpened(doc);
            uiControlled.RaiseViewActivated(null, doc.ActiveView);
            uiControlled.RaiseIdling();
            if (night && args[1] == "--hung")
            {
                Dispatcher.Run();
            }

            int rc = 0;
            if (args.Length > 1 && !night)
            {
                var button = uiControlled.Panels.SelectMany(p => p.Items).OfType<PushButton>().FirstOrDefault(b => b.Name == args[1]);
                if (button == null)
                {
                    Console.WriteLine("Unknown button: {0}", args[1]);
                    rc = 1;
                }
                else
                {
                    // Revit creates the button's command class from its assembly and runs it
                    var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true));
                    string message = null;
                    var result = command.Execute(new ExternalCommandData { Application = uiApp, View = doc.ActiveView }, ref message, new ElementSet());
                    Console.WriteLine("Button {0}: {1} {2}", button.Name, result, message);
                }
            }
            // Revit idles a while; the plug-in's request goes to the local service (without it, see the plug-in's log)
            var frame = new DispatcherFrame();
            var idle = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, (s, e) => uiControlled.RaiseIdling(), Dispatcher.CurrentDispatcher);
            idle.Start();
            new DispatcherTimer(TimeSpan.FromSeconds(night ? 600 : 2), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
            Dispatcher.PushFrame(frame);
            idle.Stop();
            application.OnShutdown(uiControlled);
            return rc;
        }
    }
}
