/*
 * Turns view-group views of the active CAD session into exported viewpoints and moves cameras and
 * clip volumes between the host frame and the export frame. ExportViewPoints picks one view or all
 * eight views of each 3D group and hands them to AddViewpoint, which reads the camera natively,
 * divides by the unit scale and remaps host (X, Y, Z) to (-X, Z, -Y). Clip boundaries found by
 * TryToFindClipElement become six section planes. ExportViewPoints must run before AddViewpoint,
 * which reads the sheet set and model it stores in static fields; UpdateMarker and
 * SetCameraPositio handle one camera for switchback requests.
 */
using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using vim;
using DorviLin;
using System.Linq;
using vimexp;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    class ViewPoints
    {
        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mdlView_getClipBoundaryElement
            (
            out UInt64 pElementId,
            int viewIndex
            );

        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr mdlViewInfo_getClipBoundElementId
           (
           out UInt64 pElementId,
           IntPtr vinfo
           );

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void SetCameraPosition
            (
            double pX,
            double pY,
            double pZ,
            double tX,
            double tY,
            double tZ,
            double upX,
            double upY,
            double upZ,
            double angle
            );

        /// <summary>
        /// Fills the caller's ten-slot array: slots 0-2 hold the eye point, 3-5 the point looked
        /// at, 6-8 the up vector, and 9 an angle that UpdateMarker treats as radians.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void GetCameraPosition
        (
        [In, Out] double[] pResult,
        int view_num
        );
        /// <summary>
        /// Returns an id for a named view's clip element; TryToFindClipElement compares it with the
        /// view's clip boundary id when that id is not in the active model.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern UInt64 GetNativeGlipElement
        (
        IntPtr named_view
        );
        static UInt64 m_sceneId;
        /// <summary>
        /// The sheet set and model are shared by ExportViewPoints and AddViewpoint;
        /// TryToFindClipElement also resets m_model to the active model.
        /// </summary>
        static VSHEETS m_vsheets;

        static DgnModel m_model;

        /// <summary>
        /// Lists eight entries named like "Group : 3" for each view group whose first root model is
        /// 3D, skipping groups without a root model, then reactivates the group that was active at
        /// the start. On an exception the error is logged and the result so far is returned, with
        /// views unset if the failure came before the list was created.
        /// </summary>
        public static vim.ExportNightViewsAndWorksets GetListOfView()
        {
            vim.ExportNightViewsAndWorksets views_and_worksets = new vim.ExportNightViewsAndWorksets();
            try
            {
                DgnModel model = Session.Instance.GetActiveDgnModel();
                DgnFile file = model.GetDgnFile();
                ViewGroupCollection view_groups = file.GetViewGroups();
                views_and_worksets.views = new List<vim.ExportWorkset>();
                ViewGroup active = view_groups.GetActive();

                foreach (ViewGroup vg in view_groups)
                {
                    if (vg.GetFirstRootModel() == null || !vg.GetFirstRootModel().Is3d)
                    {
                        continue;
                    }

                    for (int i = 1; i < 9; i++)
                    {
                        views_and_worksets.views.Add(new vim.ExportWorkset { name = vg.Name + " : " + i.ToString() });
                    }
                }
                view_groups.MakeActive(active, false);
            }
            catch (Exception E)
            {
                SLog.Write("During Getting list of view the Exception occurred: {0}", E.ToString());
            }

            return views_and_worksets;
        }
        /// <summary>
        /// Reads exp_params.view as "group : number" with a 1-based number and returns the
        /// ViewInformation of the view to render, which becomes the home view. Example: "Site : 3"
        /// splits into "Site " and " 3"; TryParse accepts the spaces and gives 3, so view index 2
        /// of the first group whose name is contained in "Site " is used. In all-views mode the
        /// result is null when no view matches.
        /// </summary>
        public static ViewInformation ExportViewPoints(vim.ExportParams exp_params, VSHEETS vsheets, UInt64 sceneId = 0)
        {
            m_sceneId = sceneId;
            m_vsheets = vsheets;

            int view_num = 0;
            ViewInformation v_info = null;
            ViewInformation v_info_home = null;
            string group_name = "";
            string named_view = "";

            //find views and view for render in all viewpoints
            m_model = Session.Instance.GetActiveDgnModel();
            DgnFile file = m_model.GetDgnFile();
            ViewGroupCollection view_groups = file.GetViewGroups();
            ViewGroup active = view_groups.GetActive();
            int rendered_view_num = 0;
            active.FindFirstOpenView(out rendered_view_num);


            string[] rend_view = exp_params.view.Split(':');

            //single_viewpoint
            if (!exp_params.views)
            {
                SLog.Write("Export only selected viewpoint");
                if (rend_view.Length == 2)
                {
                    foreach (ViewGroup vg in view_groups)
                    {
                        if (rend_view[0].Contains(vg.Name))
                        {
                            int.TryParse(rend_view[1], out view_num); 
                            if (view_groups.MakeActive(vg, false) == ViewGroupStatus.Success)
                            {
                                group_name = vg.Name;
                                // Converts the 1-based number to an index; 0, from a failed parse,
                                // stays 0 rather than becoming -1.
                                view_num = view_num == 0 ? 0 : view_num - 1;
                                v_info = vg.GetViewInformation(view_num);
                                SLog.Write("View: {0} was successfully installed", exp_params.view);
                                break;
                            }
                        }
                    }
                }

                // No group matched, or none could be made active, so it falls back to the first
                // open view of the active group.
                if (v_info == null)
                {
                    ViewGroup new_active = view_groups.GetActive();
                    group_name = new_active.Name;
                    new_active.FindFirstOpenView(out view_num);
                    v_info = new_active.GetViewInformation(view_num);

                    SLog.Write("View: {0} not found, installed active group {1}, view number: {2}", 
                        exp_params.view, group_name, view_num.ToString());
                }

                v_info_home = v_info;

                AddViewpoint(v_info, group_name, named_view, true);
            }
            else
            {
                SLog.Write("Export all viewpoints");
               
                bool is_rendered = false;
                foreach (ViewGroup vg in view_groups)
                {
                    // Until the render view is found, each group without a root model is made
                    // active in turn.
                    if (vg.GetFirstRootModel() == null && !is_rendered)
                    {
                        view_groups.MakeActive(vg, false);
                    }

                    if (vg.GetFirstRootModel() == null || !vg.GetFirstRootModel().Is3d)
                    {
                        continue;
                    }

                    for (view_num = 0; view_num < 8; view_num++)
                    {
                        bool rendered_view = false;
                        if (rend_view.Length == 2)
                        {
                            // A failed parse gives 0, then -1, so no view is marked for rendering.
                            int.TryParse(rend_view[1], out int rend_view_num);
                            rend_view_num--;
                            rendered_view = (exp_params.view.Contains(vg.Name) && (rend_view_num == view_num));
                        }

                        v_info = vg.GetViewInformation(view_num);
                        // The render view's root model is activated through the COM application
                        // and its group made active; because is_rendered is now true, later groups
                        // are no longer activated above.
                        if(rendered_view)
                        {
                            v_info_home = v_info;
                            DgnModel tempModel = v_info.GetRootModel(false);
                            Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;
                            app.ActiveDesignFile.Models[tempModel.ModelName].Activate();
                            is_rendered = true;

                            view_groups.MakeActive(vg, is_rendered);
                        }

                        // Each of the eight slots that has view information is exported, and only
                        // the matching one is flagged as home.
                        if (v_info != null)
                            AddViewpoint(v_info, vg.Name, null, rendered_view);
                    }
                }
            }
            return v_info_home;
        }
        /// <summary>
        /// Builds one viewpoint from a view and adds it to m_vsheets. Its name, also used as its
        /// guid, is "group:n" with n the 1-based view number, or named_view filed under "Named
        /// Views" when group_name is null. Two views with the same name therefore share a guid.
        /// </summary>
        static void AddViewpoint(ViewInformation v_info, string group_name, string named_view, bool isHomeView)
        {
            List<string> path = new List<string>();
            if (group_name == null)
                path.Add("Named Views");
            string name = group_name == null ? named_view : group_name + ":" +(v_info.ViewNumber + 1).ToString();

            //find scale
            var info = m_model.GetModelInfo();
            UnitDefinition udef = info.GetStorageUnit();
            // Converts host units to export units as the storage-unit scale times UorPerStorage.
            // Example: if UnitsToScale gave 1 and UorPerStorage were 10000, a coordinate of 25000
            // would export as 2.5.
            double scale = Utils.UnitsToScale(udef);
            double uor_per_storage = Session.Instance.GetActiveDgnModel().GetModelInfo().UorPerStorage;
            scale *= uor_per_storage;

            //set far range to -1
            CameraInformation cam_info = v_info.GetGeometryInformation().CameraInformation;
            cam_info.FocalLength = -1; 
            v_info.GetGeometryInformation().CameraInformation = cam_info;
            double[] cam = new double[10];
            GetCameraPosition(cam, v_info.ViewNumber);

            
            //Get camera position
            ViewGeometryInformation geom_info = v_info.GetGeometryInformation();

            // Axis swap from the host frame to the export frame: host (X, Y, Z) becomes (-X, Z,
            // -Y), so an eye at (10, 20, 30) with scale 1 becomes (-10, 30, -20).
            var cam_pos = new Vector3d { x = -cam[0] / scale, y = cam[2] / scale, z = -cam[1] / scale };

            // Direction from the eye to the target, normalized and then remapped like the
            // position; unlike the position, it is not scaled.
            DVector3d forward = new DVector3d(cam[3] - cam[0], cam[4] - cam[1], cam[5] - cam[2]);

            forward.NormalizeInPlace();

            var f_dir = new Vector3 { x = -(float)forward.X, y = (float)forward.Z, z = -(float)forward.Y };

            // The up vector is remapped the same way but used as read, without normalizing.
            var up = new Vector3 { x = -(float)cam[6], y = (float)cam[8], z = -(float)cam[7] };


            
            // The camera type follows the view's Camera flag, orthogonal when it is off and
            // perspective when it is on; fov is fixed at 45 and scale at 1 whatever the view.
            SViewPoint5Import vp_import = new SViewPoint5Import
            {
                name = name,
                guid = name,
                camera = new CameraTransform5
                {
                    position = cam_pos,
                    forward = f_dir,
                    up = up,
                    type = !geom_info.ViewFlags.Camera ? vim.CameraTransform5.CameraType.Orthogonal :
                            vim.CameraTransform5.CameraType.Perspective,
                    fov = 45f,
                    viewToWorldScale = 1f
                },
                path = path,
                owningSourceId = Path.GetFileNameWithoutExtension(m_model.ModelName)

            };

            vp_import.sections = new List<SPlane5>();

            // Only views with a clip volume get section planes, and only when a solid or shape
            // clip element is found.
            if (!geom_info.ViewFlags.NoClipVolume)//CLIP
            {
                Element element = TryToFindClipElement(v_info);
                if (element != null)
                    CreateClipBox(element, vp_import, scale, v_info);
            }

            // Marks this viewpoint's guid as the sheet set's home; a later home view would replace
            // it.
            if (isHomeView)
            {
                m_vsheets.Viewpoints5.homeGuid = vp_import.guid;
            }

            // Do not write these ids into the Switchback...
            // Only the V5 viewpoint...
            vp_import.SetBindingData(Export.GetScene().BindData);

            m_vsheets.Add(vp_import);
        }

        /// <summary>
        /// Fills a switchback request's camera and section cuts from the current camera, reading
        /// the native camera with view number -1 rather than v_info's number. The camera is always
        /// written as orthogonal, with the field of view converted from cam[9] radians to degrees
        /// (0.785 becomes about 45). Returns true whenever it completes.
        /// </summary>
        public static bool UpdateMarker(ViewInformation v_info, vim.Switchback.ToIssue_Request result)
        {
            
            //set far range
            var cam_info = v_info.GetGeometryInformation().CameraInformation;
            cam_info.FocalLength = -1;
            v_info.GetGeometryInformation().CameraInformation = cam_info;

            //Get camera position
            var cam = new double[10];
            GetCameraPosition(cam, -1);
           
            var model = Session.Instance.GetActiveDgnModel();

            //Find scale
            var info =model.GetModelInfo();
            var udef = info.GetStorageUnit();
            var scale = Utils.UnitsToScale(udef);
            var uor_per_storage = info.UorPerStorage;
            scale *= uor_per_storage;

            // Same axis remap and scaling as AddViewpoint.
            var pos = new Vector3d { x = -cam[0] / scale, y = cam[2] / scale, z = -cam[1] / scale };
            var direction = new DVector3d(cam[3] - cam[0], cam[4] - cam[1], cam[5] - cam[2]);


            direction.NormalizeInPlace();
            var dir = new Vector3 { x = -(float)direction.X, y = (float)direction.Z, z = -(float)direction.Y };
            var up = new Vector3 { x = -(float)cam[6], y = (float)cam[8], z = -(float)cam[7] };

            var geom_info = v_info.GetGeometryInformation();

            result.Camera = new vim.Switchback.CameraSwitchback {
                Type = vim.CameraTransform5.CameraType.Orthogonal,

                Position = pos, 
                Forward = dir, 
                Up = up, 
                FieldOfView = (float)(cam[9] * 180 / Math.PI),
                ViewToWorldScale = 1.0f, // orthogonal
            };

            if (!geom_info.ViewFlags.NoClipVolume)//CLIP
            {
                Element element = TryToFindClipElement(v_info);
                if (element != null)
                {
                    // A throwaway viewpoint collects the six planes so CreateClipBox can be
                    // reused; only its sections are kept.
                    SViewPoint5 dummy = new SViewPoint5();
                    dummy.sections = new List<SPlane5>();
                    CreateClipBox(element, dummy, scale, v_info);
                    result.SectionCuts = dummy.sections;
                }
            }

            return true;
        }

        /// <summary>
        /// Inverts the export mapping: export (x, y, z) becomes host (-x, -z, y) times scale, so
        /// (-10, 30, -20) with scale 1 returns to (10, 20, 30). The target is the eye plus the
        /// remapped forward vector times scale, and the field of view goes from degrees back to
        /// radians. A key-in then refreshes the view, and the scale is returned to the caller.
        /// </summary>
        public static double SetCameraPositio(vim.Switchback.CameraSwitchback vcam, ViewInformation v_info)
        {     
            DgnModel model = Session.Instance.GetActiveDgnModel();
            UnitDefinition udef = model.GetModelInfo().GetStorageUnit();
            double scale = Utils.UnitsToScale(udef);
            double uor_per_storage = model.GetModelInfo().UorPerStorage;
            scale *= uor_per_storage;
            double aspectRatio = 1.067;
            var geom_info = v_info.GetGeometryInformation();
            DPoint3d eyePos = new DPoint3d(-vcam.Position.x * scale, -vcam.Position.z * scale, vcam.Position.y * scale);
            DVector3d llowv = new DVector3d((double)(-vcam.Forward.x), (double)(-vcam.Forward.z), (double)vcam.Forward.y) * scale;
            DVector3d eyePostVector = new DVector3d(-vcam.Position.x, -vcam.Position.z, vcam.Position.y) * scale;
            DVector3d temp = eyePostVector + llowv;
             
            SetCameraPosition(eyePos.X, eyePos.Y, eyePos.Z, temp.X, temp.Y, temp.Z,
                -vcam.Up.x, -vcam.Up.z, vcam.Up.y, vcam.FieldOfView * Math.PI / 180);

            Session.Instance.Keyin("update view extended");

            return scale;
        }
        /// <summary>
        /// Finds the solid or shape bounding the view's clip in three steps. First it takes the
        /// clip boundary element itself, if the active model holds it and it is a solid or shape.
        /// Otherwise it takes the clip element of the first named view whose name appears in that
        /// element's description. When the id is non-zero but absent from the model, it takes the
        /// named view whose native clip element id equals it. Anything other than a solid or shape
        /// ends as null, as does any exception, which is logged.
        /// </summary>
        public static Element TryToFindClipElement(ViewInformation v_info)
        {
            Element clip_element = null;
            try
            {
                m_model = Session.Instance.GetActiveDgnModel();
                NamedViewCollection named_views = m_model.GetDgnFile().GetNamedViews();
                UInt64 id;
                IntPtr ptr = mdlViewInfo_getClipBoundElementId(out id, v_info.GetNativeP());
                ElementId el_id = (ElementId)id;
                Element el = m_model.FindElementById(el_id);
                if (el != null)
                {
                    if (el.ElementType == MSElementType.Solid || el.ElementType == MSElementType.Shape)
                        clip_element = el;
                    else
                    {
                        foreach (NamedView named_view in named_views)
                        {
                            if(el.Description.Contains(named_view.Name))
                            {
                                clip_element = named_view.ClipElement;
                                break;
                            }
                        }
                    }
                }
                else if (id != 0 && el == null)
                {
                    foreach (NamedView named_view in named_views)
                    {
                        UInt64 el_ptr = GetNativeGlipElement(named_view.GetNativeP());
                        try {
                            if (el_ptr == (ulong)el_id)
                            {
                                clip_element = named_view.ClipElement;
                                break;
                            }
                        }
                        catch (Exception) {
                        }                       
                        
                    }
                }

                if (clip_element != null)
                {
                    SLog.Write("Clip element type: {0}", clip_element.ElementType.ToString());
                    clip_element = (clip_element.ElementType == MSElementType.Solid || 
                            clip_element.ElementType == MSElementType.Shape )? clip_element : null;
                }
            }
            catch (Exception E)
            {
                SLog.Write("During TryToFindClipElement exception occurred: {0}", E.ToString());
            }

            return clip_element;
        }

        /// <summary>
        /// The axis along which a flat clip shape is thinnest, and so the one to thicken.
        /// </summary>
        enum EX_BY
        {
            EX_X,
            EX_Y,
            EX_Z
        }

        public static Element m_box;
        /// <summary>
        /// Adds six section planes from the clip element's range: a solid's range is used as it is,
        /// while a shape's range is first thickened along its thinnest axis. Other element types
        /// add nothing. A failed range calculation also adds nothing, and so does an exception,
        /// which is logged.
        /// </summary>
        static void CreateClipBox(Element clip_element, SViewPoint5 svp, double scale, ViewInformation v_info)
        {
            try
            {
                Bentley.DgnPlatformNET.Elements.DisplayableElement box = clip_element as Bentley.DgnPlatformNET.Elements.DisplayableElement;
                DRange3d range = new DRange3d();
                double scl = scale;

                if (box != null && box.ElementType == MSElementType.Solid)
                {
                    if (box.CalcElementRange(out range) == StatusInt.Success)
                    {
                        RangeToSectionBoxSolid(range, svp, scl);
                    }
                }
                else if (box != null && box.ElementType == MSElementType.Shape)
                {
                    if (box.CalcElementRange(out range) == StatusInt.Success)
                    {
                        RangeToSectionBoxShape(range, svp, scl, v_info);
                    }
                }

            }
            catch (Exception E)
            {
                SLog.Write("During CreateClipBox exception occurred: {0}", E.ToString());
            }

        }
        /// <summary>
        /// Writes the range as three pairs of planes with opposite normals, in the order host Z, X,
        /// Y. Each pair carries the negated low bound on one plane and the high bound (low plus
        /// size) on the other, both divided by scale. Example: host Z from 2 to 5 with scale 1
        /// gives dist -2 with normal +y and dist 5 with normal -y.
        /// </summary>
        static void RangeToSectionBoxSolid(DRange3d range, vim.SViewPoint5 svp, double scale)
        {
            Vector3d low = new Vector3d { x = range.Low.X / scale, y = range.Low.Y / scale, z = range.Low.Z / scale };
            var plane1 = new SPlane5
            {
                dist = -low.z,
                normal = new Vector3 { x = 0, y = 1, z = 0 },
            };

            var plane2 = new SPlane5
            {
                dist = low.z + range.ZSize / scale,
                normal = new Vector3 { x = 0, y = -1, z = 0 }
            };

            var plane3 = new SPlane5
            {
                dist = low.x + range.XSize / scale,
                normal = new Vector3 { x = 1, y = 0, z = 0 }
            };

            var plane4 = new SPlane5
            {
                dist = -low.x,
                normal = new Vector3 { x = -1, y = 0, z = 0 }
            };

            var plane5 = new SPlane5
            {
                dist = -low.y,
                normal = new Vector3 { x = 0, y = 0, z = -1 }
            };

            var plane6 = new SPlane5
            {
                dist = low.y + range.YSize / scale,
                normal = new Vector3 { x = 0, y = 0, z = 1 }
            };

            svp.sections.Add(plane1);
            svp.sections.Add(plane2);
            svp.sections.Add(plane3);
            svp.sections.Add(plane4);
            svp.sections.Add(plane5);
            svp.sections.Add(plane6);
        }
        static void RangeToSectionBoxShape(DRange3d range, vim.SViewPoint5 svp, double scale, ViewInformation v_info)
        {
            // Picks the axis with the strictly smallest size, and ties fall to Z. Example: sizes X
            // 10, Y 0.1, Z 5 choose Y; sizes 4, 4, 0 and 4, 4, 4 both choose Z.
            EX_BY by = (range.XSize < range.YSize && range.XSize < range.ZSize) ? EX_BY.EX_X :
                            ((range.YSize < range.XSize && range.YSize < range.ZSize) ? EX_BY.EX_Y : EX_BY.EX_Z);

            // Z is widened by the full view extent on each side, X and Y by half the extent on
            // each side, so a flat shape becomes a box.
            if (by == EX_BY.EX_Z)
            {
                range.Low = new DPoint3d(range.Low.X, range.Low.Y, range.Low.Z - v_info.GetGeometryInformation().Extent.Z);
                range.High = new DPoint3d(range.High.X, range.High.Y, range.High.Z + v_info.GetGeometryInformation().Extent.Z);
            }
            else if (by == EX_BY.EX_Y)
            {
                range.Low = new DPoint3d(range.Low.X, range.Low.Y - v_info.GetGeometryInformation().Extent.Y / 2, range.Low.Z);
                range.High = new DPoint3d(range.High.X, range.High.Y + v_info.GetGeometryInformation().Extent.Y / 2, range.High.Z);
            }
            else if (by == EX_BY.EX_X)
            {
                range.Low = new DPoint3d(range.Low.X - v_info.GetGeometryInformation().Extent.X / 2, range.Low.Y, range.Low.Z);
                range.High = new DPoint3d(range.High.X + v_info.GetGeometryInformation().Extent.X / 2, range.High.Y, range.High.Z);
            }

            // From here on, the planes are built exactly as in RangeToSectionBoxSolid.
            Vector3d low = new Vector3d { x = range.Low.X / scale, y = range.Low.Y / scale, z = range.Low.Z / scale };
            var plane1 = new SPlane5
            {
                dist = -low.z,
                normal = new Vector3 { x = 0, y = 1, z = 0 },
            };

            var plane2 = new SPlane5
            {
                dist = low.z + range.ZSize / scale,
                normal = new Vector3 { x = 0, y = -1, z = 0 }
            };

            var plane3 = new SPlane5
            {
                dist = low.x + range.XSize / scale,
                normal = new Vector3 { x = 1, y = 0, z = 0 }
            };

            var plane4 = new SPlane5
            {
                dist = -low.x,
                normal = new Vector3 { x = -1, y = 0, z = 0 }
            };

            var plane5 = new SPlane5
            {
                dist = -low.y,
                normal = new Vector3 { x = 0, y = 0, z = -1 }
            };

            var plane6 = new SPlane5
            {
                dist = low.y + range.YSize / scale,
                normal = new Vector3 { x = 0, y = 0, z = 1 }
            };

            svp.sections.Add(plane1);
            svp.sections.Add(plane2);
            svp.sections.Add(plane3);
            svp.sections.Add(plane4);
            svp.sections.Add(plane5);
            svp.sections.Add(plane6);
        }
    }
}
