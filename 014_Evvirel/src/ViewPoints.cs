// New in the build: written from its callers (Export.ExportModel, TeklaPlugin.OnGetViews), after the
// other plug-ins' ViewPoints: Tekla's open model views become the project's viewpoints.
using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.UI;
using vim;
using vimexp;

namespace Evvirel
{
    class ViewPoints
    {
        /// <summary>
        /// The view whose work area and representation the export takes (SetRepresentation).
        /// </summary>
        static string representationView;

        /// <summary>
        /// The names of the model views open in Tekla.
        /// </summary>
        public static List<string> GetViewListOfViewPoints()
        {
            var names = new List<string>();
            var views = ViewHandler.GetVisibleViews();
            while (views.MoveNext())
                names.Add(views.Current.Name);
            return names;
        }

        public static void SetRepresentation(string viewName)
        {
            representationView = viewName;
        }

        /// <summary>
        /// The open view of that name (else the one SetRepresentation named), or the first open view.
        /// </summary>
        public static View GetView(string viewName)
        {
            View first = null;
            var views = ViewHandler.GetVisibleViews();
            while (views.MoveNext())
            {
                if (first == null) first = views.Current;
                if (views.Current.Name == (string.IsNullOrEmpty(viewName) ? representationView : viewName))
                    return views.Current;
            }
            return first;
        }

        /// <summary>
        /// With views asked for, each open view becomes a viewpoint of the scene; the current view is
        /// the home view.
        /// </summary>
        public static VSHEETS ExportViewPoints(string viewName, ulong sceneUniqueId, vimexp.Project project, bool views, View currentView)
        {
            var vsheets = project.planesExp as VSHEETS ?? new VSHEETS(project);
            if (!views)
                return vsheets;

            var scale = SceneDesc.GetScale();
            var all = ViewHandler.GetVisibleViews();
            while (all.MoveNext())
            {
                var view = all.Current;
                var viewpoint = new SViewPoint5Import()
                {
                    guid = string.Format("{0}:{1}", sceneUniqueId, view.Name),
                    name = view.Name,
                    camera = ToCamera(view, scale),
                    sections = new List<SPlane5>()
                };
                if (view == currentView)
                    vsheets.Viewpoints5.homeGuid = viewpoint.guid;
                viewpoint.SetBindingData(Export.GetScene().BindData);
                vsheets.Add(viewpoint);
            }
            return vsheets;
        }

        /// <summary>
        /// The view looks at the centre of its work area along -(AxisX x AxisY), from as far as the
        /// area's diagonal. Tekla is Z-up in millimetres; the scene is Y-up in scene units, as the
        /// grids are written: (X, Y, Z) becomes (-X, Z, -Y) / scale.
        /// </summary>
        static CameraTransform5 ToCamera(View view, double scale)
        {
            var area = view.WorkArea;
            var centre = new Point((area.MinPoint.X + area.MaxPoint.X) / 2, (area.MinPoint.Y + area.MaxPoint.Y) / 2, (area.MinPoint.Z + area.MaxPoint.Z) / 2);
            var distance = new Vector(area.MaxPoint - area.MinPoint).GetLength();
            var up = new Vector(view.ViewCoordinateSystem.AxisY).GetNormal();
            var forward = up.Cross(new Vector(view.ViewCoordinateSystem.AxisX)).GetNormal();
            var eye = centre - forward * distance;

            return new CameraTransform5()
            {
                type = CameraTransform5.CameraType.Perspective,
                position = new vim.Vector3d() { x = -eye.X / scale, y = eye.Z / scale, z = -eye.Y / scale },
                forward = new vim.Vector3() { x = (float)-forward.X, y = (float)forward.Z, z = (float)-forward.Y },
                up = new vim.Vector3() { x = (float)-up.X, y = (float)up.Z, z = (float)-up.Y },
                fov = 45.0f,
                viewToWorldScale = 1.0f
            };
        }
    }
}
