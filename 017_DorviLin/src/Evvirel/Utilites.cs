/*
 * Helpers the export path uses for sheets, section boxes, positioning and viewpoints. Sheet
 * lookups walk a SheetContainer tree depth first, checking a node's own sheets before its
 * children. UpdatedSectionsToBox rewrites a viewpoint's section planes in place into a six-plane
 * box and calls GetSuitablePlane to find each opposite face, either from an existing plane or from
 * the box bounds. GetAvailablePositionings turns the host's project location JSON into named
 * transforms, and AddViewpoints unpacks flat host arrays into viewpoints bound to the current
 * scene part.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Threading;

using vim;
using LitJson;
using ralveto;
using static vimexp.SViewpointExtensions;

namespace Evvirel
{
    class Utilites
    {
        public static void CreatePreview()
        {

        }


        /// <summary>
        /// Appends the guid of every sheet in this node and all its descendants, in depth-first
        /// order, to both the "sheets" array and sheets_for_open. The same JsonData object is
        /// passed down and returned. Example: a root with sheets A and B and one child with C gives
        /// A, B, C in both lists.
        /// </summary>
        public static LitJson.JsonData GetSheetNamesFromNode(SheetContainer node, LitJson.JsonData jArgsExport,
                                                       List<string> sheets_for_open)
        {
            foreach (SSheet sheet in node.m_sheets)
            {
                jArgsExport["sheets"].Add(sheet.guid);
                sheets_for_open.Add(sheet.guid);
            }

            if (node.m_childs != null)
            {
                foreach (SheetContainer p in node.m_childs)
                {
                    jArgsExport = GetSheetNamesFromNode(p, jArgsExport, sheets_for_open);
                }
            }

            return jArgsExport;
        }


        /// <summary>
        /// Returns the name of the first sheet, searching depth first, whose guid equals the given
        /// one under ordinal string comparison, or null when none matches. The loop stops at the
        /// first child subtree that yields a non-null name, so a matching sheet whose name is null
        /// counts as a miss there.
        /// </summary>
        public static string GetNameByGuid(SheetContainer node, string guid)
        {
            string res = null;

            foreach (SSheet sheet in node.m_sheets)
            {
                if (guid == sheet.guid) return sheet.name;
            }


            if (node.m_childs != null)
            {
                foreach (SheetContainer p in node.m_childs)
                {
                    res = GetNameByGuid(p, guid);
                    if (res != null)
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Gives the offset for the box face looking along norm2. If a vertical plane's normal is
        /// within about 8 degrees of norm2 (dot above 0.99, with normals compared as stored), the
        /// first such plane's negated dist is returned. Otherwise the bounding box supplies the
        /// offset: minX, -maxX, minZ or -maxZ for +X, -X, +Z or -Z. Callers negate the result, so
        /// +X ends up at -minX, matching the axis planes built when there are no verticals.
        /// </summary>
        public static void GetSuitablePlane(List<SPlane5> verticals, Vector3d norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
        {
            dist2 = 0.0;
            Vector3d norm1 = new Vector3d();

            foreach (SPlane5 plane in verticals)
            {
                norm1 = new Vector3d(plane.normal.x, plane.normal.y, plane.normal.z);
                if (norm1.Dot(norm2) > 0 && 1 - norm1.Dot(norm2) < 0.01)
                {
                    dist2 = -plane.dist; // negated like the box offsets below, as every caller negates dist2
                    return;
                }
            }
            // Fallback axis choice. proj starts at 0 and every test uses a strict >, so ties keep
            // the earlier axis, and a norm2 with no positive X or Z part leaves dist2 at 0.
            // Example: for norm2 = (0.6, 0, -0.8), +X is picked first with 0.6, then -Z wins with
            // 0.8, giving -maxZ.
            double proj = 0.0;
            double newD = 0.0;
            //~eX
            norm1 = new Vector3d(1, 0, 0);
            if (norm1.Dot(norm2) > proj)
            {
                proj = norm1.Dot(norm2);
                newD = minX;
            }
            //~-eX
            norm1 = new Vector3d(-1, 0, 0);
            if (norm1.Dot(norm2) > proj)
            {
                proj = norm1.Dot(norm2);
                newD = -maxX;
            }
            //~eZ
            norm1 = new Vector3d(0, 0, 1);
            if (norm1.Dot(norm2) > proj)
            {
                proj = norm1.Dot(norm2);
                newD = minZ;
            }
            //~-eZ
            norm1 = new Vector3d(0, 0, -1);
            if (norm1.Dot(norm2) > proj)
            {
                proj = norm1.Dot(norm2);
                newD = -maxZ;
            }
            dist2 = newD;

            return;
        }

        /// <summary>
        /// Turns 2 to 5 section planes into a box of six: two horizontal planes, two opposite
        /// vertical planes along a main direction, and two along the horizontal perpendicular to
        /// it. Missing faces come from the min and max corners. The list is cleared only after
        /// every new plane is built, so an exception, which is logged and not rethrown, leaves the
        /// list unchanged.
        /// </summary>
        public static void UpdatedSectionsToBox(List<SPlane5> svp_sections, Vector3d max, Vector3d min)
        {
            try
            {
                if (svp_sections.Count > 1 && svp_sections.Count < 6)
                {
                    //first collect horizontals
                    List<SPlane5> horizontals = new List<SPlane5>();
                    List<SPlane5> verticals = new List<SPlane5>();
                    List<SPlane5> pair1 = new List<SPlane5>();
                    List<SPlane5> pair2 = new List<SPlane5>();
                    Vector3d horNorm = new Vector3d(0, 1, 0);
                    Vector3d norm1 = new Vector3d();
                    foreach (SPlane5 plane in svp_sections)
                    {
                        norm1 = new Vector3d(plane.normal.x, plane.normal.y, plane.normal.z);
                        // A plane counts as horizontal when the absolute dot of its normal with +Y
                        // is within 0.001 of 1. Only the first two horizontals are kept; later
                        // ones are dropped and never reach verticals.
                        if (1 - Math.Abs(norm1.Dot(horNorm)) < 0.001)
                        {
                            if (horizontals.Count < 2)
                            {
                                horizontals.Add(plane);
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                            verticals.Add(plane);
                    }

                    //append horizontals if not exist
                    if (horizontals.Count == 0)
                    {
                        // With no horizontal, both come from the box: a +Y normal plane at min.y
                        // and a -Y normal plane at max.y.
                        SPlane5 horPlane1 = new SPlane5(new Vector3 { x = 0, y = 1, z = 0 }, min.y);
                        SPlane5 horPlane2 = new SPlane5(new Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        horizontals.Add(horPlane1);
                        horizontals.Add(horPlane2);
                    }
                    else if (horizontals.Count == 1)
                    {
                        SPlane5 horPlane1;
                        // With one horizontal, the added plane faces the other way: a downward
                        // normal gets a +Y partner at min.y, and any other normal gets a -Y
                        // partner at max.y.
                        if (horizontals[0].normal.y < 0)
                        {
                            horPlane1 = new SPlane5(new Vector3 { x = 0, y = 1, z = 0 }, min.y);
                        }
                        else
                        {
                            horPlane1 = new SPlane5(new Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        }
                        horizontals.Add(horPlane1);
                    }

                    //verticals collect
                    if (verticals.Count == 0)
                    {
                        //all X and Z
                        SPlane5 verPlane = new SPlane5(new Vector3 { x = -1, y = 0, z = 0 }, max.x);
                        pair1.Add(verPlane);
                        verPlane = new SPlane5(new Vector3 { x = 1, y = 0, z = 0 }, -min.x);
                        pair1.Add(verPlane);
                        verPlane = new SPlane5(new Vector3 { x = 0, y = 0, z = -1 }, max.z);
                        pair2.Add(verPlane);
                        verPlane = new SPlane5(new Vector3 { x = 0, y = 0, z = 1 }, -min.z);
                        pair2.Add(verPlane);
                    }
                    else
                    {
                        {
                            //first pair
                            Vector3d norm2 = new Vector3d();
                            double proj = 0;
                            double distPlane = 0;
                            SPlane5 plane;
                            // Picks the vertical whose normal has the largest absolute x or z
                            // component. Both tests share proj and use a strict >, so the first
                            // plane wins a tie. Example: for normals (0.8, 0, 0.6) and then (0, 0,
                            // 1), proj becomes 0.8 and then 1, so the second plane and its dist
                            // are chosen.
                            foreach (SPlane5 ver in verticals)
                            {
                                Vector3d norm = new Vector3d();
                                norm.x = ver.normal.x;
                                norm.y = ver.normal.y;
                                norm.z = ver.normal.z;
                                Vector3d ex = new Vector3d { x = 1, y = 0, z = 0 };
                                Vector3d ez = new Vector3d { x = 0, y = 0, z = 1 };
                                if (Math.Abs(norm.Dot(ex)) > proj)
                                {
                                    proj = Math.Abs(norm.Dot(ex));
                                    norm2 = norm;
                                    distPlane = ver.dist;
                                }

                                if (Math.Abs(norm.Dot(ez)) > proj)
                                {
                                    proj = Math.Abs(norm.Dot(ez));
                                    norm2 = norm;
                                    distPlane = ver.dist;
                                }
                            }
                            //to horison
                            norm2 = new Vector3d { x = norm2.x, y = 0, z = norm2.z };
                            // Dropping y and normalising makes the chosen direction horizontal and
                            // of unit length, while the plane keeps its original dist even if its
                            // normal was tilted.
                            norm2 = norm2.Normalise();
                            plane = new SPlane5(new Vector3 { x = (float)norm2.x, y = (float)norm2.y, z = (float)norm2.z }, distPlane);
                            pair1.Add(plane);
                            norm2 *= -1;
                            GetSuitablePlane(verticals, norm2, max.x, min.x, max.z, min.z, out distPlane);
                            plane = new SPlane5(new Vector3 { x = (float)norm2.x, y = (float)norm2.y, z = (float)norm2.z }, -distPlane);
                            pair1.Add(plane);

                            //второе направление
                            System.Windows.Media.Media3D.Vector3D dir = System.Windows.Media.Media3D.Vector3D.CrossProduct(
                                new System.Windows.Media.Media3D.Vector3D { X = norm2.x, Y = norm2.y, Z = norm2.z }, new System.Windows.Media.Media3D.Vector3D { X = 0, Y = 1, Z = 0 });
                            // Crossing the reversed direction with +Y gives the horizontal
                            // perpendicular: (a, 0, c) becomes (-c, 0, a), so (-1, 0, 0) becomes
                            // (0, 0, -1). The result stays unit length because both inputs are
                            // unit and at right angles.
                            norm2 = new Vector3d { x = dir.X, y = dir.Y, z = dir.Z };
                            GetSuitablePlane(verticals, norm2, max.x, min.x, max.z, min.z, out distPlane);
                            // Offsets for the second pair are negated, like the first pair's
                            // second plane. The sign rule from GetSuitablePlane is therefore
                            // applied the same way here.
                            plane = new SPlane5(new Vector3 { x = (float)norm2.x, y = (float)norm2.y, z = (float)norm2.z }, -distPlane);
                            pair2.Add(plane);

                            norm2 *= -1;
                            GetSuitablePlane(verticals, norm2, max.x, min.x, max.z, min.z, out distPlane);
                            plane = new SPlane5(new Vector3 { x = (float)norm2.x, y = (float)norm2.y, z = (float)norm2.z }, -distPlane);
                            pair2.Add(plane);
                        }
                    }
                    // Output order is horizontals, then pair1, then pair2. Input verticals survive
                    // only as dist values on rebuilt, flattened normals.
                    svp_sections.Clear();
                    foreach (SPlane5 plane in horizontals)
                    {
                        svp_sections.Add(plane);
                    }
                    foreach (SPlane5 plane in pair1)
                    {
                        svp_sections.Add(plane);
                    }
                    foreach (SPlane5 plane in pair2)
                    {
                        svp_sections.Add(plane);
                    }
                }

            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("UpdatedSectionsToBox: ", e);
            }
        }



        /// <summary>
        /// Builds positioning choices from the host's project location. A "SurveyPoint" entry comes
        /// first when the JSON gives a matrix or a non-trivial X, Y, Z and ANGLE. The list ends
        /// with "Origin", which has an identity basis moved to the OFFSET_X, OFFSET_Y site point,
        /// so the result holds one or two items.
        /// </summary>
        public static IEnumerable<Positioning> GetAvailablePositionings()
        {
            List<Positioning> pos = new List<Positioning>();

            // Settings options
            Transform_d transform = Transform_d.CreateIdentity();

            double ex = 0;
            double ey = 0;
            double ez = 0;
            double angle = 0;
            double[] src = new double[12];

            // Stays empty if the host call throws; the exception is logged and parsing still goes
            // ahead with this value.
            string res = "";
            try
            {
                BridgeVIM5.Instance.exportProgress.SetInfo("Looking for Survey Point...");
                // res is read straight after this call, so GetProjectLocation must have finished
                // by the time InvokeOnHost returns.
                MarkersApp.Instance.dispatcher.InvokeOnHost(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    res = BridgeVIM5.GetProjectLocation();
                }));
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("Exception in BridgeVIM5.GetProjectLocation: {0} ", e);
            }

            LitJson.JsonData psjObject = LitJson.JsonMapper.ToObject(res);
            Vector3d sitePoint = new Vector3d();
            sitePoint.x = psjObject["OFFSET_X"].GetDouble();
            sitePoint.y = psjObject["OFFSET_Y"].GetDouble();

            bool mtrx = psjObject["USE_MATRIX"].GetBoolean();
            if (mtrx)
            {
                // Basis vectors come from m0-m2, m4-m6 and m8-m10, with m1 and m4 negated. m3, m7
                // and m11 are used below as the translation.
                transform.BasisX = new Vector3d { x = psjObject["m0"].GetDouble(), y = -psjObject["m1"].GetDouble(), z = psjObject["m2"].GetDouble() };
                transform.BasisY = new Vector3d { x = -psjObject["m4"].GetDouble(), y = psjObject["m5"].GetDouble(), z = psjObject["m6"].GetDouble() };
                transform.BasisZ = new Vector3d { x = psjObject["m8"].GetDouble(), y = psjObject["m9"].GetDouble(), z = psjObject["m10"].GetDouble() };

                Vector3d orig = new Vector3d(sitePoint.x, sitePoint.y, 0);
                // The site point is mapped by the basis alone, since the origin is still the
                // identity one, and then m3 and m7 are added. z takes m11 alone. Example: with an
                // identity basis, offsets (5, 2), m3 = 1, m7 = 1 and m11 = 3, the origin is (6, 3,
                // 3).
                orig = transform.TransformPoint(orig);

                transform.Orig = new Vector3d
                {
                    x = orig.x + psjObject["m3"].GetDouble(),
                    y = orig.y + psjObject["m7"].GetDouble(),
                    z = psjObject["m11"].GetDouble()
                };
                Positioning point = new Positioning { Name = "SurveyPoint", Transform = transform };
                pos.Add(point);
            }
            else
            {
                ex = psjObject["X"].GetDouble();
                ey = psjObject["Y"].GetDouble();
                ez = psjObject["Z"].GetDouble();
                angle = psjObject["ANGLE"].GetDouble();
                amazon.lib.Log.Write("SurvivePoint : x = {0}, y= {1}, z = {2}, angle = {3} ", ex, ey, ez, angle);
                // Skipped when X, Y, Z and ANGLE are all equal, as when all four are zero.
                if (ex != ey || ex != ez || ex != angle)
                {
                    Transform_d.CreateIdentity();
                    ralveto.Matrix4 MoveToPivotPoint = new ralveto.Matrix4(false);
                    MoveToPivotPoint._14 = -(ex);
                    MoveToPivotPoint._24 = -(ey);
                    MoveToPivotPoint._34 = -(ez);

                    ralveto.Matrix4 RotateAboutZ = new ralveto.Matrix4(false);
                    RotateAboutZ.SetBasisX(Math.Cos(angle), Math.Sin(angle), 0.0);
                    RotateAboutZ.SetBasisY(-Math.Sin(angle), Math.Cos(angle), 0.0);
                    RotateAboutZ.SetBasisZ(0.0, 0.0, 1.0);

                    // Translates first and then rotates about Z. Angle is in radians, as Math.Cos
                    // and Math.Sin expect. The product is in column-vector order with the translation
                    // in the fourth column; Transform_d reads the row-vector layout, so it takes the transpose.
                    transform = new Transform_d((RotateAboutZ * MoveToPivotPoint).transpose(), true, false);
                    Positioning point = new Positioning { Name = "SurveyPoint", Transform = transform };
                    pos.Add(point);
                }
            }


            //Origin
            Transform_d transform2 = Transform_d.CreateIdentity();
            transform2.Orig = sitePoint;
            Positioning point2 = new Positioning { Name = "Origin", Transform = transform2 };
            pos.Add(point2);

            return pos;
        }


        /// <summary>
        /// Returns fixed values whatever the project: latitude 45, longitude 0, an empty place name
        /// and angle 0.
        /// </summary>
        public static SiteLocation GetProjectLocation()
        {
            SiteLocation sl = new SiteLocation();
            sl.Latitude = 45;
            sl.Longitude = 0;
            sl.PlaceName = "";
            sl.Angle = 0.0;
            return sl;
        }       

    }

    class ViewPoints
    {
        /// <summary>
        /// obj_viewpoints holds 14 boxed doubles per viewpoint: position at 0-2, forward at 3-5, up
        /// at 6-8, section flag at 9, section dist at 10 and section normal at 11-13. obj_names
        /// holds a name and then a guid per viewpoint. Example: viewpoint 2 reads values from index
        /// 28 and names from 4 and 5. Both arguments must be arrays; otherwise as Array gives null
        /// and Length throws.
        /// </summary>
        public static void AddViewpoints(object obj_viewpoints, object obj_names, VSHEETS vsheets)
        {
            vimexp.BindingData scene_bind = Export.CurrentScenePart.BindData;

            Array ob_viewpoints = obj_viewpoints as Array;
            Array ob_names = obj_names as Array;

            // The count comes from the names array alone. An odd length drops the last entry, and
            // the value array must hold 14 entries per counted viewpoint.
            int num = ob_names.Length / 2;
            for (int i = 0; i < num; i++)
            {
                // Each element is unboxed with (double), so it must be a boxed double; a boxed
                // float or int throws InvalidCastException. Direction values are then narrowed to
                // float.
                Vector3d cam_pos = new Vector3d
                {
                    x = ((double)ob_viewpoints.GetValue(i * 14 + 0)),
                    y = ((double)ob_viewpoints.GetValue(i * 14 + 1)),
                    z = ((double)ob_viewpoints.GetValue(i * 14 + 2))
                };

                Vector3 cam_fwrd = new Vector3
                {
                    x = (float)((double)ob_viewpoints.GetValue(i * 14 + 3)),
                    y = (float)((double)ob_viewpoints.GetValue(i * 14 + 4)),
                    z = (float)((double)ob_viewpoints.GetValue(i * 14 + 5))
                };

                Vector3 cam_up = new Vector3
                {
                    x = (float)((double)ob_viewpoints.GetValue(i * 14 + 6)),
                    y = (float)((double)ob_viewpoints.GetValue(i * 14 + 7)),
                    z = (float)((double)ob_viewpoints.GetValue(i * 14 + 8))
                };

                bool use_sec = (double)ob_viewpoints.GetValue(i * 14 + 9) == 1.0;

                // The camera is always perspective with fov 45 and scale 1, since the host arrays
                // carry no such values.
                CameraTransform5 cam_trns = new CameraTransform5
                {
                    position = cam_pos,
                    forward = cam_fwrd,
                    up = cam_up,
                    type = CameraTransform5.CameraType.Perspective,
                    fov = 45.0f,
                    viewToWorldScale = 1.0f
                };

                SViewPoint5Import cam = new SViewPoint5Import
                {
                    name = ob_names.GetValue(i * 2 + 0) as string,
                    guid = ob_names.GetValue(i * 2 + 1) as string
                };
                ((SViewPoint5)cam).camera = cam_trns;

                cam.owningSourceId = Path.GetFileNameWithoutExtension(BridgeVIM5.m_scene_name);
                SViewPoint5 viewOut = (SViewPoint5)cam;

                viewOut.SetBindingData(scene_bind);
                // The first viewpoint becomes the home view.
                if (i == 0)
                {
                    vsheets.Viewpoints5.homeGuid = cam.guid;
                }
                if (use_sec == true)
                {
                    viewOut.sections = new List<SPlane5>();
                    viewOut.sections.Add(new SPlane5
                    {
                        dist = (double)ob_viewpoints.GetValue(i * 14 + 10),
                        normal = new Vector3
                        {
                            x = (float)((double)ob_viewpoints.GetValue(i * 14 + 11)),
                            y = (float)((double)ob_viewpoints.GetValue(i * 14 + 12)),
                            z = (float)((double)ob_viewpoints.GetValue(i * 14 + 13))
                        }
                    });
                }

                vsheets.Add(cam);
            }
        }


    }





}
