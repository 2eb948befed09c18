using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using DorviLin;
using vim;
using ClashTest = Autodesk.Navisworks.Api.Clash.ClashTest;

namespace Evvirel
{
    /// <summary>
    /// A comment of a clash or a clash group.
    /// </summary>
    public class ClashCommentIT
    {
        public string m_body;
        public DateTime m_dateTime;
        public string m_user;
    }

    /// <summary>
    /// What the camera of a clash marker is built from: the viewpoint's rotation as axis and angle, its projection
    /// (1 orthographic), position and height field.
    /// </summary>
    public class ClashViewIT
    {
        public Vector3D m_cam_axis;
        public double m_cam_angle;
        public int m_cam_projection;
        public Point3D m_cam_pos;
        public double m_cam_HeightField;
    }

    /// <summary>
    /// One clash result of a test: its two items (file, category, discipline, authoring tool id), centre, distance,
    /// section box, level, status, assignee and comments.
    /// </summary>
    public class ClashIT : ClashViewIT
    {
        public string m_name;
        public string m_guid;
        public string m_test_guid;
        public int m_status;
        public string m_assigned;
        public Point3D m_clash_center;
        public double m_distance;
        public Vector3D m_bound_min;
        public Vector3D m_bound_max;
        public string m_source_file1, m_source_file2;
        public string m_category1, m_category2;
        public int m_discipline1, m_discipline2;
        public string m_level;
        public string m_gridLine1, m_gridLine2;
        public string m_revitElementID1, m_revitElementID2;
        public string m_clash_pic_path;
        public string m_thumb_pic_path;
        public List<ClashCommentIT> m_comments = new List<ClashCommentIT>();
    }

    /// <summary>
    /// A group of clash results of a test, with the box around them.
    /// </summary>
    public class ClashGroupIT : ClashViewIT
    {
        public string m_name;
        public string m_guid;
        public string m_test_guid;
        public int m_status;
        public string m_assigned;
        public Vector3D bb_min;
        public Vector3D bb_max;
        public string m_picture;
        public string m_thumb_picture;
        public List<ClashIT> m_claches = new List<ClashIT>();
        public List<ClashCommentIT> m_comments = new List<ClashCommentIT>();
    }

    /// <summary>
    /// A clash test with its groups and its ungrouped results.
    /// </summary>
    public class ClashTestIT
    {
        public string m_testName;
        public double m_tolerance;
        public string m_guid;
        public List<ClashGroupIT> m_groups = new List<ClashGroupIT>();
        public List<ClashIT> m_clashes = new List<ClashIT>();
    }

    /// <summary>
    /// Reads the Clash Detective tests of the main document into the clash model the service's clash requests are
    /// answered from.
    /// </summary>
    public static class ClashManager
    {
        /// <summary>
        /// A snapshot is attached for a clash the request names (full pass) that has none yet.
        /// </summary>
        public static bool IsSnapshotRequired(Dictionary<string, SMarker> setGuidClashes, string guid)
        {
            return setGuidClashes != null && guid != null && setGuidClashes.TryGetValue(guid, out var marker) && marker?.snapshot == null;
        }

        /// <summary>
        /// Every test with its groups (at most maxClashesInGroup results each) and ungrouped results; answers false
        /// (and no tests) when the document has no Clash Detective data or reading fails.
        /// </summary>
        public static void ExportClashes(NavisToEvvirel.ClashesGetPass pass, Dictionary<string, SMarker> setGuidClashes, int maxClashesInGroup,
            bool import_xml, bool box_height_as_level, float clash_box_scale, Action<bool, List<ClashTestIT>> answer)
        {
            List<ClashTestIT> tests;
            try
            {
                var clash = Application.MainDocument?.GetClash();
                if (clash == null)
                {
                    answer(false, null);
                    return;
                }

                tests = new List<ClashTestIT>();
                var view = Application.MainDocument.CurrentViewpoint.Value;
                foreach (var test in clash.TestsData.Tests.OfType<ClashTest>())
                {
                    var mtest = new ClashTestIT { m_testName = test.DisplayName, m_tolerance = test.Tolerance, m_guid = test.Guid.ToString() };
                    foreach (var child in test.Children)
                    {
                        if (child is ClashResultGroup group)
                        {
                            var mgr = new ClashGroupIT
                            {
                                m_name = group.DisplayName,
                                m_guid = group.Guid.ToString(),
                                m_test_guid = mtest.m_guid,
                                m_status = (int)group.Status,
                                m_assigned = group.AssignedTo,
                                m_comments = Comments(group.Comments),
                            };
                            var box = BoundingBox3D.Empty;
                            foreach (var result in group.Children.OfType<ClashResult>().Take(maxClashesInGroup))
                            {
                                mgr.m_claches.Add(Clash(result, mtest.m_guid, box_height_as_level, clash_box_scale, view, pass, setGuidClashes));
                                box = box.Extend(result.BoundingBox);
                            }
                            if (!box.IsEmpty)
                            {
                                mgr.bb_min = box.Min.ToVector3D();
                                mgr.bb_max = box.Max.ToVector3D();
                                SetView(mgr, box.Center, box.Size.Length, view);
                                if (pass == NavisToEvvirel.ClashesGetPass.Full && IsSnapshotRequired(setGuidClashes, mgr.m_guid))
                                    Snapshot(mgr, mgr.m_guid, out mgr.m_picture, out mgr.m_thumb_picture);
                            }
                            mtest.m_groups.Add(mgr);
                        }
                        else if (child is ClashResult result)
                        {
                            mtest.m_clashes.Add(Clash(result, mtest.m_guid, box_height_as_level, clash_box_scale, view, pass, setGuidClashes));
                        }
                    }
                    tests.Add(mtest);
                }
            }
            catch (Exception e)
            {
                SLog.Write("ExportClashes failed: {0}", e.ToString());
                answer(false, null);
                return;
            }
            answer(true, tests);
        }

        static List<ClashCommentIT> Comments(CommentCollection comments)
        {
            return comments.Select(c => new ClashCommentIT { m_body = c.Body, m_dateTime = c.CreationDate, m_user = c.Author }).ToList();
        }

        static ClashIT Clash(ClashResult result, string testGuid, bool box_height_as_level, float clash_box_scale, Viewpoint view,
            NavisToEvvirel.ClashesGetPass pass, Dictionary<string, SMarker> setGuidClashes)
        {
            var box = ClashUtils.MakeBoundingBigger(result, box_height_as_level, clash_box_scale);
            var clash = new ClashIT
            {
                m_name = result.DisplayName,
                m_guid = result.Guid.ToString(),
                m_test_guid = testGuid,
                m_status = (int)result.Status,
                m_assigned = result.AssignedTo,
                m_clash_center = result.Center,
                m_distance = result.Distance,
                m_bound_min = box.Min.ToVector3D(),
                m_bound_max = box.Max.ToVector3D(),
                m_level = Level(result.Center),
                m_comments = Comments(result.Comments),
            };
            Item(result.Item1, out clash.m_source_file1, out clash.m_category1, out clash.m_discipline1, out clash.m_revitElementID1);
            Item(result.Item2, out clash.m_source_file2, out clash.m_category2, out clash.m_discipline2, out clash.m_revitElementID2);
            SetView(clash, result.Center, result.BoundingBox.Size.Length, view);
            if (pass == NavisToEvvirel.ClashesGetPass.Full && IsSnapshotRequired(setGuidClashes, clash.m_guid))
                Snapshot(clash, clash.m_guid, out clash.m_clash_pic_path, out clash.m_thumb_pic_path);
            return clash;
        }

        /// <summary>
        /// The pictures of a clash or group: the current view moved to its view and written by Navisworks' image
        /// plug-in (Utils.GetSnapshot) into the working folder as &lt;guid&gt;.jpg and &lt;guid&gt;_thumb.jpg; the view is put
        /// back after. Null paths when no picture was made.
        /// </summary>
        static void Snapshot(ClashViewIT it, string guid, out string picture, out string thumb)
        {
            picture = thumb = null;
            var current = Application.MainDocument.CurrentViewpoint;
            var old = current.Value.CreateCopy();
            var view = old.CreateCopy();
            view.Position = it.m_cam_pos;
            view.Rotation = new Rotation3D(new UnitVector3D(it.m_cam_axis.X, it.m_cam_axis.Y, it.m_cam_axis.Z), it.m_cam_angle);
            view.Projection = it.m_cam_projection == 1 ? ViewpointProjection.Orthographic : ViewpointProjection.Perspective;
            current.CopyFrom(view);
            try
            {
                var snapshot = Utils.GetSnapshot();
                if (snapshot == null)
                    return;
                string folder = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.GetWorkingFolder(), "ClashSnapshots");
                System.IO.Directory.CreateDirectory(folder);
                picture = System.IO.Path.Combine(folder, guid + ".jpg");
                thumb = System.IO.Path.Combine(folder, guid + "_thumb.jpg");
                System.IO.File.WriteAllBytes(picture, snapshot.buffer_original);
                System.IO.File.WriteAllBytes(thumb, snapshot.buffer_small);
            }
            finally
            {
                current.CopyFrom(old);
            }
        }

        static void Item(ModelItem item, out string sourceFile, out string category, out int discipline, out string authoringToolId)
        {
            sourceFile = category = authoringToolId = null;
            discipline = 0;
            if (item == null)
                return;
            var type = ClashUtils.GetModelType(item);
            sourceFile = System.IO.Path.GetFileName(item.Model?.SourceFileName ?? item.Model?.FileName ?? "");
            category = Utils.GetItemCategory(item, type);
            discipline = Disciplines.GetDicsipline(category);
            authoringToolId = ClashUtils.TryFindAT_ID(type, item);
        }

        /// <summary>
        /// The level the point stands on: the highest level of the grid systems at or below it.
        /// </summary>
        static string Level(Point3D point)
        {
            GridLevel best = null;
            foreach (GridSystem sys in Application.MainDocument.Grids.Systems)
                foreach (GridLevel level in sys.Levels)
                    if (level.Elevation <= point.Z && (best == null || level.Elevation > best.Elevation))
                        best = level;
            return best?.DisplayName;
        }

        /// <summary>
        /// The current viewpoint's direction and projection, moved back from the target by three times the size,
        /// so that it looks at the target.
        /// </summary>
        static void SetView(ClashViewIT it, Point3D target, double size, Viewpoint view)
        {
            var r = view.Rotation.Normalize();
            double angle = 2 * Math.Acos(Math.Max(-1, Math.Min(1, r.D)));
            double s = Math.Sqrt(r.A * r.A + r.B * r.B + r.C * r.C);
            it.m_cam_axis = s < 1e-12 ? new Vector3D(0, 0, 1) : new Vector3D(r.A / s, r.B / s, r.C / s);
            it.m_cam_angle = s < 1e-12 ? 0 : angle;
            it.m_cam_projection = view.Projection == ViewpointProjection.Orthographic ? 1 : 0;

            // forward = r (0, 0, -1) r*
            double x = r.A, y = r.B, z = r.C, w = r.D;
            var forward = new Vector3D(-2 * (x * z + y * w), -2 * (y * z - x * w), -(1 - 2 * (x * x + y * y)));
            double dist = Math.Max(size, 1e-3) * 3;
            it.m_cam_pos = new Point3D(target.X - forward.X * dist, target.Y - forward.Y * dist, target.Z - forward.Z * dist);
            it.m_cam_HeightField = view.Projection == ViewpointProjection.Orthographic ? Math.Max(size, 1e-3) : view.HeightField;
        }
    }
}
