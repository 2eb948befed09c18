/*
 * Turns each view of the active Rhino document into a viewpoint and adds it to a sheets exporter.
 * The view whose viewport name equals viewName becomes the home viewpoint and sets the static
 * m_display_mode, which RhinoScene reads when choosing materials. So the mode only affects a scene
 * export run after Export.
 */
using System.Collections.Generic;
using amazon.lib;
using vim;
using vimexp;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Evvirel
{
    public class ViewPoints
    {
        /// <summary>
        /// Null until a viewport named viewName is exported; when several views share that name,
        /// the last one wins.
        /// </summary>
        static public Rhino.Display.DisplayModeDescription m_display_mode = null;

        static public VSHEETS Export(VSHEETS vsheets, ProgressBar pb, string viewName, double scale)
        {

            foreach (Rhino.Display.RhinoView view in Rhino.RhinoDoc.ActiveDoc.Views)
            {

                // Each call may change vsheets and return it, so the result is threaded through
                // the loop.
                vsheets = ExportViewPort(vsheets, view.ActiveViewport, viewName, scale);

            }


            return vsheets;
        }

        static public System.Collections.Generic.List<string> GetViewListOfPoints()
        {

            System.Collections.Generic.List<string> vlist = new System.Collections.Generic.List<string>();

            foreach (Rhino.Display.RhinoView view in Rhino.RhinoDoc.ActiveDoc.Views)
            {
                vlist.Add(view.ActiveViewport.Name);
            }

            return vlist;
        }
        static VSHEETS ExportViewPort(VSHEETS vsheets, RhinoViewport vport, string viewName, double scale)
        {

            SViewPoint5Import viewpoint = new SViewPoint5Import()
            {
                guid = vport.Id.ToString(),
                name = vport.Name,
                camera = toCamera(vport, scale)
            };

            viewpoint.sections = new List<SPlane5>();

            if (vport.Name == viewName)
            {
                m_display_mode = vport.DisplayMode;
                Log.Write("View mode is : {0}", m_display_mode.EnglishName);

                vsheets.Viewpoints5.homeGuid = viewpoint.guid;

            }

            // Binds the viewpoint to the scene currently being exported, so that scene must exist
            // when views are exported.
            viewpoint.SetBindingData(Evvirel.Export.GetScene().BindData);

            vsheets.Add(viewpoint);

            return vsheets;
        }


        static CameraTransform5 toCamera(RhinoViewport vport, double scale)
        {
            vim.Vector3d pos = new vim.Vector3d();

            // Rhino (x, y, z) becomes (-x, z, -y) divided by scale. For example, camera (10, 20,
            // 5) with scale 2 gives (-5, 2.5, -10).
            pos.x = -vport.CameraLocation.X / scale;
            pos.y = vport.CameraLocation.Z / scale;
            pos.z = -vport.CameraLocation.Y / scale;

            Vector3 forward = new Vector3();

            // Forward maps (x, y, z) to (x, -z, y) without scaling; up below maps to (-x, z, -y),
            // like the position.
            forward.x = (float)vport.CameraZ.X;
            forward.y = (float)-vport.CameraZ.Z;
            forward.z = (float)vport.CameraZ.Y;

            Vector3 up = new Vector3();

            up.x = -(float)vport.CameraY.X;
            up.y = (float)vport.CameraY.Z;
            up.z = -(float)vport.CameraY.Y;

            // The field of view is always 45 and the scale 1, whatever the viewport's lens or
            // zoom.
            return new CameraTransform5()
            {
                type = (vport.IsPerspectiveProjection) ? CameraTransform5.CameraType.Perspective : CameraTransform5.CameraType.Orthogonal,
                position = pos,
                forward = forward,
                up = up,
                fov = 45.0f,
                viewToWorldScale = 1.0f
            };
        }

    }
}
