// Host example for the Inventor add-in (006), standing in for Inventor's part and no more: it reads the add-in's
// .addin manifest, loads the assembly it names, creates the class whose Guid is the manifest's ClassId, opens an
// assembly of two parts in the Inventor stand-in, calls Activate and clicks the button named on the command line.
//   InventorExample <path of EvvirelAddInInventor.addin> [export]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Inventor;

namespace InventorExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: InventorExample <EvvirelAddInInventor.addin> [export]");
                return 2;
            }
            var manifest = XDocument.Load(args[0]).Root;
            var classId = new Guid(manifest.Element("ClassId").Value);
            var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), manifest.Element("Assembly").Value);
            var serverType = LoadableTypes(Assembly.LoadFrom(assemblyPath))
                .Single(t => t.GetCustomAttribute<GuidAttribute>() is GuidAttribute g && new Guid(g.Value) == classId);
            var server = (ApplicationAddInServer)Activator.CreateInstance(serverType);
            Console.WriteLine("Loaded {0} from {1}", serverType.FullName, Path.GetFileName(assemblyPath));

            var app = new Application();
            app.ActiveDocument = OpenExampleAssembly(app);
            server.Activate(new ApplicationAddInSite(app), true);

            foreach (var ribbon in new[] { "Part", "Assembly", "Drawing" })
                foreach (var panel in app.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_AddInsTab"].RibbonPanels)
                    Console.WriteLine("Ribbon {0}, Add-Ins tab: panel \"{1}\" with {2}", ribbon, panel.DisplayName,
                        string.Join(", ", panel.CommandControls.Select(c => c.ControlDefinition.InternalName)));

            if (args.Length > 1 && args[1] == "export")
            {
                var button = app.CommandManager.ControlDefinitions["Autodesk:CyteTra:ExportButton"];
                Console.WriteLine("Click: {0}", button.DisplayName);
                button.Execute();
                // the add-in asks the local service for an export; without the service it ends there (see its log)
                System.Threading.Thread.Sleep(2000);
            }
            server.Deactivate();
            return 0;
        }

        /// <summary>The assembly's types; here the add-in's WPF window does not load (no WPF under Mono), the others do.</summary>
        static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        /// <summary>An assembly holding two placed parts: a plate (with an iProperty) and a red block (with an appearance).</summary>
        static AssemblyDocument OpenExampleAssembly(Application app)
        {
            var folder = Path.Combine(Path.GetTempPath(), "InventorExample");
            var plate = Part(app, Path.Combine(folder, "Plate.ipt"), 0, 0, 0, 100, 50, 2);
            plate.PropertySets.Add("Design Tracking Properties").Add("Steel S235", "Material");
            var block = Part(app, Path.Combine(folder, "Block.ipt"), 0, 0, 0, 20, 20, 20);
            block.ComponentDefinition.SurfaceBodies[0].Appearance = new Asset { Name = "Red", DisplayName = "Red", CategoryName = "Paint" };
            block.ComponentDefinition.SurfaceBodies[0].Appearance.Add(new ColorAssetValue { Name = "generic_diffuse", Value = new Color(200, 30, 30) });

            var asm = app.Documents.Add(new AssemblyDocument { FullFileName = Path.Combine(folder, "Station.iam"), DisplayName = "Station.iam" });
            asm.Views.Add(new View());
            asm.ComponentDefinition.Occurrences.AddByComponentDefinition(plate.ComponentDefinition, app.TransientGeometry.CreateMatrix());
            var onTop = app.TransientGeometry.CreateMatrix();
            onTop.SetTranslation(app.TransientGeometry.CreateVector(40, 15, 2));
            asm.ComponentDefinition.Occurrences.AddByComponentDefinition(block.ComponentDefinition, onTop);
            return asm;
        }

        /// <summary>A part whose one body is the box from (x, y, z) of the given size (centimetres), two triangles a side.</summary>
        static PartDocument Part(Application app, string path, double x, double y, double z, double dx, double dy, double dz)
        {
            var part = app.Documents.Add(new PartDocument { FullFileName = path, DisplayName = Path.GetFileName(path) });
            var body = new SurfaceBody { Name = "Solid1" };
            double[][] corners = Enumerable.Range(0, 8).Select(i => new[] { x + (i & 1) * dx, y + (i >> 1 & 1) * dy, z + (i >> 2 & 1) * dz }).ToArray();
            int[][] sides = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var s in sides)
                body.AddFace(s.SelectMany(c => corners[c]).ToArray(), new[] { 1, 2, 3, 1, 3, 4 }, new double[] { 0, 0, 1, 0, 1, 1, 0, 1 });
            part.ComponentDefinition.SurfaceBodies.Add(body);
            part.Close();
            return part;
        }
    }
}
