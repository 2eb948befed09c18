// Host example for the Rhino plug-in (012_Evvirel): does Rhino's part and no more, against the
// RhinoCommon stand-in. It opens a document with two layers, a material, a box with a user text and a
// mesh with the material, and two views; loads the plug-in assembly as Rhino does (its PlugIn class and
// commands, then OnLoad); runs the command named on the command line; and closes Rhino.
//   RhinoExample.exe <path of RhinoEvvirelExport5.dll> [command, default EvvirelExport5]
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RhinoExample.exe <plug-in assembly> [command]");
                return 2;
            }

            var doc = RhinoDoc.Create(Path.Combine(Path.GetTempPath(), "Example.3dm"));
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
            Console.WriteLine($"Document {doc.Name}: {doc.Objects.Count} objects on {doc.Layers.Count} layers");

            if (!PlugIn.LoadPlugIn(args[0], out _, out var error))
            {
                Console.WriteLine($"Loading {args[0]} failed: {error}");
                return 1;
            }
            Console.WriteLine($"Loaded {Path.GetFileName(args[0])}");

            var command = args.Length > 1 ? args[1] : "EvvirelExport5";
            var result = RhinoApp.ExecuteCommand(doc, command);
            Console.WriteLine($"{command}: {result}; open panels: {string.Join(", ", Panels.GetOpenPanelIds())}");

            // Rhino runs on: a moment for the plug-in's attempt to reach the local service
            System.Threading.Thread.Sleep(1000);
            RhinoApp.Exit();
            return result == Rhino.Commands.Result.Success ? 0 : 1;
        }
    }
}
