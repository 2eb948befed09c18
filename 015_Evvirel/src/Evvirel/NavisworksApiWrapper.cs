using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;
using Switchback = vim.Switchback;

namespace Evvirel
{
    /// <summary>
    /// The document operations of the clash export and the switchback requests: visibility, selection, the 3D
    /// sheet, the camera, the tool, section boxes of clash markers and the clash status of a marker.
    /// </summary>
    internal static class NavisworksApiWrapper
    {
        public static void UnhideAllItems()
        {
            Application.ActiveDocument.Models.ResetAllHidden();
        }

        /// <summary>
        /// New and active clashes are open issues, reviewed ones in progress, approved ones solved and resolved
        /// ones closed.
        /// </summary>
        public static SMarker.StatusEnum toMarkerStatus(nwETestResultStatus status)
        {
            switch (status)
            {
                case nwETestResultStatus.eTestResultStatus_REVIEWED: return SMarker.StatusEnum.InProgress;
                case nwETestResultStatus.eTestResultStatus_APPROVED: return SMarker.StatusEnum.Solved;
                case nwETestResultStatus.eTestResultStatus_RESOLVED: return SMarker.StatusEnum.Closed;
                default: return SMarker.StatusEnum.Open;
            }
        }

        /// <summary>
        /// Six section planes around the box, normals pointing out, in the exported axes ((x, y, z) becomes
        /// (-x, z, -y), divided by the unit scale); a plane keeps the points p with normal·p + dist &lt;= 0.
        /// </summary>
        public static void addSectionBox(SMarker marker, Vector3D min, Vector3D max, double unitScale)
        {
            Vector3 Exported(double x, double y, double z) => new Vector3 { x = -(float)x, y = (float)z, z = -(float)y };
            var lo = Exported(min.X / unitScale, min.Y / unitScale, min.Z / unitScale);
            var hi = Exported(max.X / unitScale, max.Y / unitScale, max.Z / unitScale);
            var low = new Vector3 { x = Math.Min(lo.x, hi.x), y = Math.Min(lo.y, hi.y), z = Math.Min(lo.z, hi.z) };
            var high = new Vector3 { x = Math.Max(lo.x, hi.x), y = Math.Max(lo.y, hi.y), z = Math.Max(lo.z, hi.z) };
            marker.sectioncuts = new List<SMarker.Plane>
            {
                new SMarker.Plane { normal = new Vector3 { x = 1 }, dist = -high.x },
                new SMarker.Plane { normal = new Vector3 { x = -1 }, dist = low.x },
                new SMarker.Plane { normal = new Vector3 { y = 1 }, dist = -high.y },
                new SMarker.Plane { normal = new Vector3 { y = -1 }, dist = low.y },
                new SMarker.Plane { normal = new Vector3 { z = 1 }, dist = -high.z },
                new SMarker.Plane { normal = new Vector3 { z = -1 }, dist = low.z },
            };
        }

        /// <summary>
        /// Switchback works with the selection tool.
        /// </summary>
        public static void ResetTool(Tool tool)
        {
            if (tool != Tool.Select)
                Application.ActiveDocument.Tool = Tool.Select;
        }

        /// <summary>
        /// Makes a 3D sheet the active one; false when the document has none.
        /// </summary>
        public static bool Select3dSheet(CancellationToken cancellationToken)
        {
            var doc = Application.ActiveDocument;
            if (doc.ActiveSheet.SheetType == SheetType.Sheet3d)
                return true;
            foreach (var item in doc.DocumentInfo.Children)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;
                if (item is Autodesk.Navisworks.Api.SheetInfo sheet && sheet.SheetType == SheetType.Sheet3d)
                {
                    doc.SetActiveSheet(sheet.Id);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts the viewer's camera into the viewpoint: the exported axes back to Navisworks' ((x, y, z) from
        /// (-x, -z, y)), times the unit scale; the camera looks along its -Z with +Y up.
        /// </summary>
        public static void ApplyCamera(Viewpoint viewpoint, Switchback.CameraSwitchback camera)
        {
            vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
            double scale = Utils.GetScale();
            var position = new Point3D(-camera.Position.x * scale, -camera.Position.z * scale, camera.Position.y * scale);
            var forward = new Vector3D(-camera.Forward.x, -camera.Forward.z, camera.Forward.y).Normalize();
            var up = new Vector3D(-camera.Up.x, -camera.Up.z, camera.Up.y);
            var right = forward.Cross(up).Normalize();
            var trueUp = right.Cross(forward).Normalize();

            viewpoint.Position = position;
            viewpoint.Rotation = RotationFromAxes(right, trueUp, new Vector3D(-forward.X, -forward.Y, -forward.Z));
            if (camera.Type == CameraTransform5.CameraType.Orthogonal)
            {
                viewpoint.Projection = ViewpointProjection.Orthographic;
                viewpoint.HeightField = camera.ViewToWorldScale * 2 * scale;
            }
            else
            {
                viewpoint.Projection = ViewpointProjection.Perspective;
                viewpoint.HeightField = camera.FieldOfView * Math.PI / 180;
            }
        }

        /// <summary>
        /// The rotation whose matrix has the columns x, y, z.
        /// </summary>
        static Rotation3D RotationFromAxes(Vector3D x, Vector3D y, Vector3D z)
        {
            double m00 = x.X, m01 = y.X, m02 = z.X, m10 = x.Y, m11 = y.Y, m12 = z.Y, m20 = x.Z, m21 = y.Z, m22 = z.Z;
            double trace = m00 + m11 + m22;
            double a, b, c, d;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2;
                d = 0.25 * s; a = (m21 - m12) / s; b = (m02 - m20) / s; c = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
                d = (m21 - m12) / s; a = 0.25 * s; b = (m01 + m10) / s; c = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
                d = (m02 - m20) / s; a = (m01 + m10) / s; b = 0.25 * s; c = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
                d = (m10 - m01) / s; a = (m02 + m20) / s; b = (m12 + m21) / s; c = 0.25 * s;
            }
            return new Rotation3D(a, b, c, d).Normalize();
        }

        /// <summary>
        /// The document's items whose authoring tool id (as the export finds it) is one of the entities'.
        /// </summary>
        static List<ModelItem> FindItems(List<Switchback.Entity> entities, CancellationToken cancellationToken)
        {
            var ids = new HashSet<string>(entities?.Where(e => !string.IsNullOrEmpty(e.AuthoringToolId)).Select(e => e.AuthoringToolId) ?? Enumerable.Empty<string>());
            var found = new List<ModelItem>();
            if (ids.Count == 0)
                return found;
            foreach (Model model in Application.ActiveDocument.Models)
            {
                var type = ClashUtils.GetModelType(model);
                var stack = new Stack<ModelItem>(model.RootItem.Children);
                while (stack.Count > 0 && !cancellationToken.IsCancellationRequested)
                {
                    var item = stack.Pop();
                    var id = ClashUtils.TryFindAT_ID(type, item, false);
                    if (id != null && ids.Contains(id))
                    {
                        found.Add(item);
                        continue;
                    }
                    foreach (var child in item.Children)
                        stack.Push(child);
                }
            }
            return found;
        }

        /// <summary>
        /// Applies the operation to the entities' items and selects them: ShowExceptThis hides them; the others
        /// show them only (every item that is neither one of them, nor above or below one, is hidden). Answers
        /// whether any of them is left visible.
        /// </summary>
        public static bool ApplyVisualOperation(List<Switchback.Entity> entities, Switchback.VisualOperation operation, CancellationToken cancellationToken)
        {
            var doc = Application.ActiveDocument;
            var items = FindItems(entities, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
                return false;

            if (operation == Switchback.VisualOperation.ShowExceptThis)
            {
                doc.Models.SetHidden(items, true);
                return false;
            }

            var keep = new HashSet<ModelItem>();
            foreach (var item in items)
            {
                foreach (var i in item.AncestorsAndSelf) keep.Add(i);
                foreach (var i in item.Descendants) keep.Add(i);
            }
            var hide = new List<ModelItem>();
            foreach (Model model in doc.Models)
            {
                var stack = new Stack<ModelItem>(model.RootItem.Children);
                while (stack.Count > 0)
                {
                    var item = stack.Pop();
                    if (!keep.Contains(item)) { hide.Add(item); continue; }
                    foreach (var child in item.Children)
                        stack.Push(child);
                }
            }
            doc.Models.SetHidden(hide, true);
            doc.CurrentSelection.CopyFrom(items);
            return items.Count > 0;
        }
    }
}
