/*
 * Captures a 694×461 picture of the model and writes it as a JPEG preview into the export project.
 */
using System;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Drawing.Imaging;
using vim;
using amazon.lib;
using vimexp;

using Environment = System.Environment;

namespace Evvirel
{
    class Preview
    {
        static public void Create()
        {
            try
            {
                System.Drawing.Bitmap myBitmap = null;
                // The first view with a perspective projection is used. The method returns right
                // after writing its image, so at most one preview is written.
                foreach (var view in RhinoDoc.ActiveDoc.Views)
                {
                    if(view.ActiveViewport.IsPerspectiveProjection)
                    {
                        myBitmap = view.CaptureToBitmap(new System.Drawing.Size(694, 461));
                        using (var mem_stream = new MemoryStream())
                        {
                            myBitmap.Save(mem_stream, ImageFormat.Jpeg);
                            Export.project.WritePreview(mem_stream);
                        }
                        return;
                    }
                }

                // Without any perspective view, the active view is captured instead.
                myBitmap = RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap(new System.Drawing.Size(694, 461));
                using (var mem_stream = new MemoryStream())
                {
                    myBitmap.Save(mem_stream, ImageFormat.Jpeg);
                    Export.project.WritePreview(mem_stream);
                }
            }
            catch(Exception e)
            {
                // A failed capture or write is only logged, and the export goes on without a
                // preview.
                Log.Write("FAILED CreatePreview : '{0}'", e.ToString());
            }
        }

    }
}
