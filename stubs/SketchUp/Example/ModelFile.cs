// Host example (stand-in for SketchUp's extension, which is not in the repo): what the extension
// does when the add-in raises OnExport5Event. It walks a model and hands it over with the add-in's
// dll_* calls. Here the model is a small text file, one call per line:
//   material <name> <texture|-> <r> <g> <b> <alpha> <transparency>   (colours 0-255)
//   use <material name>
//   component <entity id> <name> <16 numbers: the transformation, column by column>
//   face <definition guid|-> <x y z u v> for each corner of each triangle
//   pop
//   image <file name> <width> <height> <r> <g> <b> <16 numbers>
//   viewpoint <name> <perspective|ortho> <eye x y z> <direction x y z> <up x y z> <fov>
//   preview <width> <height>
// Lengths are in inches, as SketchUp gives them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SketchUp.Example
{
    public class ModelFile
    {
        readonly string[] lines;
        public bool Cancelled;

        public ModelFile(string path)
        {
            lines = File.ReadAllLines(path);
        }

        /// <summary>
        /// The triangles in the file (what SketchUp reports as the model's face count).
        /// </summary>
        public int FaceCount => lines.Select(Split).Where(t => t.Length > 0 && t[0] == "face").Sum(t => (t.Length - 2) / 15);

        static string[] Split(string line) =>
            line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).TakeWhile(t => !t.StartsWith("#")).ToArray();

        static double[] Numbers(string[] t, int from, int count) =>
            t.Skip(from).Take(count).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Hands the model to the add-in; stops when the add-in raises OnCancel5Event.
        /// </summary>
        public void Push(Beldelin.skAddin5 addin)
        {
            var viewpoints = new List<object>();
            string preview = null;
            foreach (var t in lines.Select(Split).Where(t => t.Length > 0))
            {
                if (Cancelled)
                    return;
                switch (t[0])
                {
                    case "material":
                        addin.dll_AddMaterial(new object[] { t[1], t[2] == "-" ? null : t[2],
                            int.Parse(t[3]), int.Parse(t[4]), int.Parse(t[5]), int.Parse(t[6]), Numbers(t, 7, 1)[0] });
                        break;
                    case "use":
                        addin.dll_AddMaterial(new object[] { t[1] });
                        break;
                    case "component":
                        addin.dll_CreatePositionComponent(Numbers(t, 3, 16), t[2], int.Parse(t[1]));
                        break;
                    case "face":
                        addin.dll_AddFace((t.Length - 2) / 15, Numbers(t, 2, t.Length - 2), t[1] == "-" ? null : t[1]);
                        break;
                    case "pop":
                        addin.dll_PopTransform();
                        break;
                    case "image":
                        addin.dll_CreateImage(t[1], Numbers(t, 2, 5), Numbers(t, 7, 16));
                        break;
                    case "viewpoint":
                        viewpoints.AddRange(Numbers(t, 3, 10).Cast<object>());
                        viewpoints.Add(t[2] == "perspective");
                        viewpoints.Add(t[1]);
                        break;
                    case "preview":
                        // SketchUp writes the current view into a picture file, which the add-in takes over.
                        preview = Path.Combine(Path.GetTempPath(), "sketchup_preview_" + Guid.NewGuid().ToString("N") + ".jpg");
                        using (var bitmap = new System.Drawing.Bitmap(int.Parse(t[1]), int.Parse(t[2])))
                            bitmap.Save(preview, System.Drawing.Imaging.ImageFormat.Jpeg);
                        break;
                }
            }
            addin.dll_CreateViewpoints(viewpoints.ToArray());
            if (preview != null)
                addin.dll_CreatePreview(preview);
            addin.dll_Finish();
        }
    }
}
