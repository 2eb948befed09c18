// Host example for the AutoCAD plug-in (029), standing in for AutoCAD's part and no more: it NETLOADs the plug-in
// assembly, creates and initializes its IExtensionApplication, registers its [CommandMethod]s, opens a drawing of two
// solids in the AutoCAD stand-in and runs the command named on the command line (with a pick-first selection).
//   AutoCADExample <path of EvvirelAddin_v5.dll> [EvvirelExport5|ProjectLink5|CreateIssue5|SHOWISSUESTRACKER5|NightSchedule5]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: AutoCADExample <EvvirelAddin_v5.dll> [command]");
                return 2;
            }
            var doc = Application.DocumentManager.Add(OpenExampleDrawing());

            // NETLOAD: the assembly's IExtensionApplication is created and initialized, its commands registered
            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            var types = LoadableTypes(assembly);
            var appType = types.Single(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);
            app.Initialize();
            Console.WriteLine("Loaded {0} from {1}", appType.FullName, Path.GetFileName(args[0]));
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in types.SelectMany(t => t.GetMethods()))
                if (m.GetCustomAttribute<CommandMethodAttribute>() is CommandMethodAttribute c)
                {
                    commands[c.GlobalName] = m;
                    Console.WriteLine("Command {0} ({1})", c.GlobalName, c.Flags);
                }
            Application.RaiseIdle();

            if (args.Length > 1)
            {
                if (!commands.TryGetValue(args[1], out var command))
                {
                    Console.WriteLine("Unknown command: {0}", args[1]);
                    return 1;
                }
                // the user selected the solids before starting the command (pick-first)
                doc.Editor.PickFirst = ModelSpace(doc.Database).ToArray();
                Console.WriteLine("Command: {0}", command.GetCustomAttribute<CommandMethodAttribute>().GlobalName);
                command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
                // the plug-in asks the local service; without the service it ends there (see its log)
                var frame = new DispatcherFrame();
                new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
                Dispatcher.PushFrame(frame);
            }
            app.Terminate();
            return 0;
        }

        /// <summary>The assembly's types; the plug-in's WPF window does not load (no WPF under Mono), the others do.</summary>
        static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        static IEnumerable<ObjectId> ModelSpace(Database db)
        {
            using (var t = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                return ((BlockTableRecord)t.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead)).ToList();
            }
        }

        /// <summary>A drawing in millimetres: a wall on the layer "Walls" and a box of the material "Brick Red".</summary>
        static Document OpenExampleDrawing()
        {
            var db = new Database(true, false) { Insunits = UnitsValue.Millimeters };
            using (var t = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var walls = layers.Add(new LayerTableRecord { Name = "Walls", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) });
                var brick = new Material { Name = "Brick Red", Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1, new EntityColor(204, 51, 0)), null) };
                db.AddDBObject(brick);
                var blocks = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)t.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var wall = new Solid3d { LayerId = walls };
                wall.CreateBox(4000, 200, 3000);
                wall.TransformBy(Matrix3d.Displacement(new Vector3d(2000, 100, 1500)));
                modelSpace.AppendEntity(wall);
                var box = new Solid3d { MaterialId = brick.Id };
                box.CreateBox(500, 500, 500);
                box.TransformBy(Matrix3d.Displacement(new Vector3d(1000, 1000, 250)));
                modelSpace.AppendEntity(box);
                t.Commit();
            }
            return new Document(Path.Combine(Path.GetTempPath(), "AutoCADExample", "Plan.dwg"), db);
        }
    }
}
