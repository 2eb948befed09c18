// Host example for the Navisworks plug-in (015), standing in for Navisworks' part and no more: it opens a model of
// two elements in the Navisworks stand-in, loads the plug-in assembly from the Plugins folder the way Navisworks does
// (the [Plugin] classes: event watchers are loaded, the command handler's [Command] buttons make its ribbon) and
// presses the ribbon button named on the command line.
//   NavisworksExample <path of NavisExport.dll> [export|issuetracker|newissue|clashes|searchsets|scheduler|link]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksExample
{
    static class Program
    {
        static readonly string[] Buttons = { "export", "issuetracker", "newissue", "clashes", "searchsets", "scheduler", "link" };

        static int Main(string[] args)
        {
            if (args.Length < 1 || (args.Length > 1 && Array.IndexOf(Buttons, args[1].ToLowerInvariant()) < 0))
            {
                Console.WriteLine("usage: NavisworksExample <NavisExport.dll> [{0}]", string.Join("|", Buttons));
                return 2;
            }
            Application.Open(OpenExampleModel());

            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            var plugins = LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null && !t.IsAbstract).ToList();
            foreach (var t in plugins)
            {
                var attr = t.GetCustomAttribute<PluginAttribute>();
                Application.Plugins.PluginRecords.Add(new PluginRecord(attr.Name + "." + attr.DeveloperId, attr.DisplayName ?? attr.Name));
            }
            var watcherType = plugins.Single(t => typeof(EventWatcherPlugin).IsAssignableFrom(t) && t.BaseType == typeof(EventWatcherPlugin));
            var watcher = (EventWatcherPlugin)Activator.CreateInstance(watcherType);
            watcher.OnLoaded();
            Console.WriteLine("Loaded {0} from {1}", watcherType.FullName, Path.GetFileName(args[0]));

            var handlerType = plugins.Single(t => typeof(CommandHandlerPlugin).IsAssignableFrom(t));
            var handler = (CommandHandlerPlugin)Activator.CreateInstance(handlerType);
            var ribbon = handlerType.GetCustomAttribute<RibbonLayoutAttribute>();
            var commands = handlerType.GetCustomAttributes<CommandAttribute>().Select(c => c.Id).ToList();
            foreach (var id in commands)
            {
                var state = handler.CanExecuteCommand(id);
                Console.WriteLine("Ribbon {0}: {1} {2}", ribbon?.Name, id, state.IsEnabled ? "enabled" : "disabled");
            }

            if (args.Length > 1)
            {
                var id = commands[Array.IndexOf(Buttons, args[1].ToLowerInvariant())];
                Console.WriteLine("Button: {0} ({1})", args[1], id);
                handler.ExecuteCommand(id);
                // the plug-in asks the local service; without the service it ends there (see its log)
                var frame = new DispatcherFrame();
                new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
                Dispatcher.PushFrame(frame);
            }
            watcher.OnUnloading();
            return 0;
        }

        /// <summary>The assembly's types; the plug-in's WPF window does not load (no WPF under Mono), the others do.</summary>
        static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        /// <summary>A unit cube's triangles, scaled and moved.</summary>
        static ModelItem Box(string name, double sx, double sy, double sz, double x, double y, double z, Color color)
        {
            var item = new ModelItem(name) { ClassDisplayName = "Solid", LocalTransform = new Transform3D(new Rotation3D(), new Vector3D(x, y, z)) };
            var p = new double[] { 0, 0, 0, sx, 0, 0, sx, sy, 0, 0, sy, 0, 0, 0, sz, sx, 0, sz, sx, sy, sz, 0, sy, sz };
            var t = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            item.SetGeometry(p, t, color);
            return item;
        }

        /// <summary>A saved model in metres: a wall with an element property, and a column of the material "Concrete".</summary>
        static Document OpenExampleModel()
        {
            var doc = new Document { FileName = Path.Combine(Path.GetTempPath(), "NavisworksExample", "Plant.nwd"), Units = Units.Meters };
            var root = new ModelItem("Plant.nwc") { ClassDisplayName = "File" };
            var level = root.AddChild(new ModelItem("Level 1") { ClassDisplayName = "Layer", IsLayer = true });
            var wall = level.AddChild(Box("Wall", 4, 0.2, 3, 0, 0, 0, new Color(0.8, 0.8, 0.7)));
            wall.PropertyCategories.Add("LcRevitData_Element", "Element", "LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString("Walls"));
            wall.PropertyCategories.Add("LcRevitId", "Element ID", "LcOaNat64AttributeValue", "Value", VariantData.FromInt32(1001));
            var column = level.AddChild(Box("Column", 0.4, 0.4, 3, 1, 1, 0, new Color(0.6, 0.6, 0.6)));
            column.PropertyCategories.Add("LcOaExMaterial", "Material", "LcOaMaterialName", "Name", VariantData.FromDisplayString("Concrete"));
            doc.Models.Add(new Model(Path.Combine(Path.GetDirectoryName(doc.FileName), "Plant.nwc"), root));
            doc.SavedViewpoints.RootItem.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(10, -10, 5) }) { DisplayName = "Overview" });
            return doc;
        }
    }
}
