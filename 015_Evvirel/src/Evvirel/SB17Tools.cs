/*
 * Converts Navisworks section (clipping) state between a view's clipping-plane JSON and the
 * plug-in's plane lists, in both directions. To read, GetSectionOfView or GetSection fetches the
 * view's JSON, maps it with LitJson onto NW_ClipPlan, and passes either the oriented box or the
 * plane set to a ParseBox or ParsePlanes overload. The Plane3d overloads keep Navisworks axes and
 * units. The SPlane5 overloads map a normal (a, b, c) to (-a, c, -b) and turn a distance into its
 * negation divided by Utils.GetScale. To write, EnableEvvirelSectionPlanes applies the inverse
 * mapping and sends SPlane5 planes back as a ClipPlaneSet, while CreateNWSection sets six box
 * faces directly through the COM bridge.
 */
using Matrix4 = ralveto.Matrix4;
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using LitJson;
using vim;

namespace Evvirel
{
    /// <summary>
    /// Holds only static helpers and nested JSON shapes, so no state carries over between calls.
    /// </summary>
    internal class SB17Tools
    {
        // Internal definition of ClipPlane format of NW - we can't use direct parse library - because of json features
        public class PlanesType {
            /// <summary>
            /// Normal holds three entries in Navisworks axes, indexed 0 to 2. Distance is in model
            /// units, which the SPlane5 paths divide by the scale when reading and multiply by it
            /// when writing.
            /// </summary>
            public string Type { get; set; }
            public int Version { get; set; }
            public List<double> Normal { get; set; }
            public double Distance { get; set; }
            /// <summary>
            /// Both ParsePlanes overloads drop planes whose Enabled is false.
            /// </summary>
            public Boolean Enabled { get; set; }
        }
        /// <summary>
        /// Box must hold exactly two triples, the minimum and maximum corners before rotation.
        /// Rotation holds three Euler angles in degrees, which ParseBox converts to radians.
        /// </summary>
        public class OrientedBoxType {
            public string Type { get; set; }
            public int Version { get; set; }
            public List<List<double>> Box { get; set; }
            public List<double> Rotation {get; set; }
        }
        /// <summary>
        /// Root object mapped from GetClippingPlanes. When both OrientedBox and Planes are present,
        /// the readers use only the box, and they read nothing unless Enabled is true.
        /// </summary>
        public class NW_ClipPlan {
            public string Type { get; set; }
            public int Version { get; set; }
            public OrientedBoxType OrientedBox {get; set; }
            public List<PlanesType> Planes {get; set; }

            public Boolean Enabled { get; set; }
            public Boolean Linked { get; set; }
        }

        /// <summary>
        /// EnableEvvirelSectionPlanes writes this shape. It has no OrientedBox field, so the JSON
        /// it produces describes a plain plane set.
        /// </summary>
        public class NWPlanes
        {
            public string Type { get; set; }
            public int Version { get; set; }
            public List<PlanesType> Planes { get; set; }

            public Boolean Enabled { get; set; }
            public Boolean Linked { get; set; }
        }


        public enum RequestType
        {
            ExportCurrentView = 0,
            ToIssue = 1,
            ExportViewPoint = 2,
            NewIssue = 3,
        };

        /// <summary>
        /// Returns planes in Navisworks axes and units: six for an enabled oriented box, or one per
        /// enabled plane in an enabled plane set. A null view, empty JSON or a disabled set gives
        /// an empty list, and an exception gives whatever was added before it.
        /// </summary>
        public static List<Plane3d> GetSectionOfView(Autodesk.Navisworks.Api.View view)
        {
            List<Plane3d> sections = new List<Plane3d>();
            if (view == null)
                return sections;

            try
            {
                string txt = view.GetClippingPlanes();
                if (String.IsNullOrEmpty(txt))
                    return sections;

                NW_ClipPlan CP = JsonMapper.ToObject<NW_ClipPlan>(txt);

                // The box is tested first, so JSON that carries both a box and planes is read as a
                // box.
                if ((CP?.OrientedBox != null) && CP.Enabled)
                {
                    ParseBox(CP.OrientedBox, sections);
                }
                else if ((CP?.Planes != null) && CP.Enabled)
                {
                    ParsePlanes(CP.Planes, sections);
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged and the list built so far is still returned.
                Log.Write("During of getting section in SB17Tools the exception happened: {0}", ex.ToString());
            }

            return sections;
        }
        
        /// <summary>
        /// Follows the same flow as GetSectionOfView, but on the active document's active view, and
        /// produces SPlane5 values in the plug-in's axes.
        /// </summary>
        public static List<SPlane5> GetSection(RequestType type)
        {
            // The scale is read once, before the try, so an exception from Utils.GetScale is not
            // caught here.
            double scale = Utils.GetScale();
            List<SPlane5> sections = new List<SPlane5>();
            
            try
            {
                // With no open document or active view there is nothing to read, so an empty list
                // is returned.
                if (Autodesk.Navisworks.Api.Application.ActiveDocument == null ||
                    Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView == null)
                    return sections;

                string txt = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.GetClippingPlanes();
                if (String.IsNullOrEmpty(txt))
                    return sections;

                NW_ClipPlan CP = JsonMapper.ToObject<NW_ClipPlan>(txt);

                if ((CP?.OrientedBox != null) && CP.Enabled)
                {
                    ParseBox(CP.OrientedBox, sections, scale);
                }
                else if ((CP?.Planes != null) && CP.Enabled)
                {
                    ParsePlanes(CP.Planes, sections, scale);
                    // Only the plane-set path hands its result to ViewPoints.UpdatedSectionsToBox;
                    // the box path has already produced six box faces.
                    ViewPoints.UpdatedSectionsToBox(sections);
                }
            }
            catch (Exception ex)
            {
                Log.Write("During of getting section in SB17Tools the exception happened: {0}", ex.ToString());
            }

            return sections;
        }

        /// <summary>
        /// Writes the planes to the active view as one enabled ClipPlaneSet, or clears sectioning
        /// when isEnable is false or the list is empty. The planes list and the active view are
        /// used directly, so both must exist.
        /// </summary>
        public static void EnableEvvirelSectionPlanes(List<SPlane5> planes, Boolean isEnable)
        {
            if (!isEnable || (planes.Count == 0))
            {
                // Clearing sends an empty ClipPlaneSet whose Enabled is false.
                NWPlanes np = new NWPlanes()
                {
                    Type = "ClipPlaneSet",
                    Version = 1,
                    Linked = false,
                    Enabled = false,
                    Planes = new List<PlanesType>()
                };

                // Convert to JSON object
                String json = JsonMapper.ToJson(np);
                Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.TrySetClippingPlanes(json);
                return;
            }

            if (planes.Count > 0)
            {
                // The scale is read only on the path that actually writes planes.
                double scale = Utils.GetScale();

                NWPlanes NW_CP = new NWPlanes()
                {
                    Type = "ClipPlaneSet",
                    Version = 1,
                    Linked = false,
                    Enabled = true,
                    Planes = new List<PlanesType>(planes.Count)
                };

                // Planes convertion
                foreach (SPlane5 pl in planes)
                {
                    // Each plane applies the inverse of the SPlane5 ParsePlanes mapping: normal
                    // (x, y, z) becomes Navisworks (-x, -z, y), and dist is negated and multiplied
                    // by the scale. Example with scale 0.5: normal (1, 2, 3) and dist 4 become
                    // Normal [-1, -3, 2] and Distance -2, and ParsePlanes turns these back into
                    // (1, 2, 3) and 4.
                    PlanesType t = new PlanesType()
                    {
                        Type = "ClipPlane",
                        Version = 1,
                        Normal = new List<double>(),
                        Enabled = true,
                        Distance = (-pl.dist * scale)
                    };
                    t.Normal.Add(-pl.normal.x);
                    t.Normal.Add(-pl.normal.z);
                    t.Normal.Add(pl.normal.y);

                    NW_CP.Planes.Add(t);
                }

                // Convert to JSON object
                String json = JsonMapper.ToJson(NW_CP);
                Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.TrySetClippingPlanes(json);
            }
        }

        /// <summary>
        /// Sets the current view's first six COM clipping planes to the faces of a box and enables
        /// each one. The box is given by the rotation rows of m and two opposite corners, p1 and
        /// p2. For each row r, one plane gets normal r with offset r·p1 and the next gets normal -r
        /// with offset -(r·p2), in the same face order as ParseBox.
        /// </summary>
        private static void CreateNWSection(Matrix4 m, Vector3 p1, Vector3 p2)
        {
            Autodesk.Navisworks.Api.Interop.ComApi.InwOpState10 _state = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State;
            Autodesk.Navisworks.Api.Interop.ComApi.InwClippingPlaneColl2 _clippingPlaneColl = (Autodesk.Navisworks.Api.Interop.ComApi.InwClippingPlaneColl2)_state.CurrentView.ClippingPlanes();

            Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f _plane;
            Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f _pos;
            Autodesk.Navisworks.Api.Interop.ComApi.InwOaClipPlane _clippingPlane;

            // Create the missing planes, up to six
            for(int i = _clippingPlaneColl.Count + 1; i < 7; ++i)
            {
                try
                {
                    // The COM collection is indexed from 1, so the loop adds slots Count+1 through
                    // 6; a view that already has six or more slots gets none. Exceptions from
                    // CreatePlane are ignored.
                    _clippingPlaneColl.CreatePlane(i);
                }
                catch (Exception)
                {}
            }

            double _dist;
            _clippingPlane = _clippingPlaneColl[1];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(m._11, m._12, m._13);
            // _dist is (-r)·p1 and is passed negated, so the offset stored for normal r is r·p1.
            _dist = new Autodesk.Navisworks.Api.Vector3D(-m._11, -m._12, -m._13).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;
            
            _clippingPlane = _clippingPlaneColl[2];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(-m._11, -m._12, -m._13);
            // This is the opposite face: normal -r, and an offset equal to the negated r·p2.
            _dist = new Autodesk.Navisworks.Api.Vector3D(m._11, m._12, m._13).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;

            _clippingPlane = _clippingPlaneColl[3];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(m._21, m._22, m._23);
            _dist = new Autodesk.Navisworks.Api.Vector3D(-m._21, -m._22, -m._23).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;

            _clippingPlane = _clippingPlaneColl[4];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(-m._21, -m._22, -m._23);
            _dist = new Autodesk.Navisworks.Api.Vector3D(m._21, m._22, m._23).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;

            _clippingPlane = _clippingPlaneColl[5];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(m._31, m._32, m._33);
            _dist = new Autodesk.Navisworks.Api.Vector3D(-m._31, -m._32, -m._33).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;

            _clippingPlane = _clippingPlaneColl[6];
            _plane = (Autodesk.Navisworks.Api.Interop.ComApi.InwLPlane3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLPlane3f, null, null);
            _pos = (Autodesk.Navisworks.Api.Interop.ComApi.InwLUnitVec3f)_state.ObjectFactory(Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
            _pos.SetValue(-m._31, -m._32, -m._33);
            _dist = new Autodesk.Navisworks.Api.Vector3D(m._31, m._32, m._33).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z));
            _plane.SetValue(_pos, -_dist);
            _clippingPlane.Plane = _plane;
            _clippingPlane.Enabled = true;
        }

        // copy the enabled planes into the list
        private static void ParsePlanes(List<PlanesType> planes, List<Plane3d> sections)
        {
            foreach (PlanesType type in planes)
            {
                if (type.Enabled)
                {
                    // Each value passes through float before being widened back to double, so
                    // components keep only single precision while axes and signs stay as
                    // Navisworks gives them. Normal needs at least three entries, or ElementAt
                    // throws and the caller's catch logs it.
                    Plane3d plain = new Plane3d
                    {
                        normal = new Vector3d() { 
                        x = (double)(float)type.Normal.ElementAt(0), 
                        y = (double)(float)type.Normal.ElementAt(1), 
                        z = (double)(float)type.Normal.ElementAt(2) },
                        dist = (double)(float)type.Distance
                    }; 
                    
                    sections.Add(plain);
                }
            }
        }

        /// <summary>
        /// Converts to plug-in axes: Navisworks normal (a, b, c) becomes (-a, c, -b), and distance
        /// D becomes -D / scale. Example with scale 2: Normal [0, 0, 1] and Distance 6 give normal
        /// (0, 1, 0) and dist -3. A zero scale yields infinite or NaN distances.
        /// </summary>
        private static void ParsePlanes(List<PlanesType> planes, List<SPlane5> sections, double scale)
        {
            foreach (PlanesType type in planes)
            {
                if (type.Enabled)
                {
                    SPlane5 plain = new SPlane5
                    {
                        normal = new vim.Vector3() { 
                        x = -(float)type.Normal.ElementAt(0), 
                        y = (float)type.Normal.ElementAt(2),   // Flip need because of NW does not used Y-up by default
                        z = -(float)type.Normal.ElementAt(1) },
                        dist = (-type.Distance / scale)
                    };
                    
                    sections.Add(plain);
                }
            }
        }

        /// <summary>
        /// Turns an oriented box into six planes in Navisworks axes. The two corners are taken
        /// relative to their midpoint, rotated and moved back, and then each row r of the rotation
        /// gives a pair of faces: normal r with dist r·p1, and normal -r with dist -(r·p2).
        /// Rotation needs three entries, and each corner needs three values.
        /// </summary>
        private static void ParseBox(OrientedBoxType nwbox, List<Plane3d> sections)
        {
            // Anything other than exactly two corners adds no planes.
            if ((nwbox.Box == null) || (nwbox.Box.Count != 2))
                return;   // Nothing to process - exit
            
            // Rotation values are in degrees, and this factor converts them to radians for
            // CreateFromEulerAngles.
            double degree = (Math.PI / 180);
            Transform3D tr = new Transform3D(Rotation3D.CreateFromEulerAngles(nwbox.Rotation[0]*degree, nwbox.Rotation[1]*degree, nwbox.Rotation[2]*degree));
            
            Vector3 minInBox = new Vector3(nwbox.Box.ElementAt(0).ElementAt(0), nwbox.Box.ElementAt(0).ElementAt(1), nwbox.Box.ElementAt(0).ElementAt(2));
            Vector3 maxInBox = new Vector3(nwbox.Box.ElementAt(1).ElementAt(0), nwbox.Box.ElementAt(1).ElementAt(1), nwbox.Box.ElementAt(1).ElementAt(2));
            Vector3 middle = new Vector3((minInBox.X + maxInBox.X) / 2, (minInBox.Y + maxInBox.Y) / 2, (minInBox.Z + maxInBox.Z) / 2);

            // The corners are rotated as offsets from the centre, so the box turns about its own
            // middle rather than about the origin.
            Vector3 p1 = new Vector3(minInBox.X - middle.X, minInBox.Y - middle.Y, minInBox.Z - middle.Z);
            Vector3 p2 = new Vector3(maxInBox.X - middle.X, maxInBox.Y - middle.Y, maxInBox.Z - middle.Z);

            // Only the 3x3 linear part of the rotation is copied into m, and its rows later serve
            // as the face normals.
            Matrix4 m = new Matrix4()
                {
                    _11 = tr.Linear.Get(0,0), _12 = tr.Linear.Get(0,1), _13 = tr.Linear.Get(0,2),
                    _21 = tr.Linear.Get(1,0), _22 = tr.Linear.Get(1,1), _23 = tr.Linear.Get(1,2),
                    _31 = tr.Linear.Get(2,0), _32 = tr.Linear.Get(2,1), _33 = tr.Linear.Get(2,2),
                };

            p1 = m.Mul(p1);
            p2 = m.Mul(p2);

            p1 = new Vector3(middle.X + p1.X, middle.Y + p1.Y, middle.Z + p1.Z);
            p2 = new Vector3(middle.X + p2.X, middle.Y + p2.Y, middle.Z + p2.Z);

            // Example with zero rotation, box min (0, 0, 0) and max (2, 4, 6): p1 stays (0, 0, 0)
            // and p2 stays (2, 4, 6). That gives normals +x, -x, +y, -y, +z, -z with dists 0, -2,
            // 0, -4, 0, -6.
            sections.Add(new Plane3d { normal = new Vector3d() { x = m._11, y = m._12, z = m._13 }, dist = -new Vector3d(-m._11, -m._12, -m._13).Dot(new Vector3d(p1.X, p1.Y, p1.Z)) }); ;
            sections.Add(new Plane3d { normal = new Vector3d() { x = -m._11, y = -m._12, z = -m._13 }, dist = -new Vector3d(m._11, m._12, m._13).Dot(new Vector3d(p2.X, p2.Y, p2.Z)) }); ;
            sections.Add(new Plane3d { normal = new Vector3d() { x = m._21, y = m._22, z = m._23 }, dist = -new Vector3d(-m._21, -m._22, -m._23).Dot(new Vector3d(p1.X, p1.Y, p1.Z)) }); ;
            sections.Add(new Plane3d { normal = new Vector3d() { x = -m._21, y = -m._22, z = -m._23 }, dist = -new Vector3d(m._21, m._22, m._23).Dot(new Vector3d(p2.X, p2.Y, p2.Z)) }); ;
            sections.Add(new Plane3d { normal = new Vector3d() { x = m._31, y = m._32, z = m._33 }, dist = -new Vector3d(-m._31, -m._32, -m._33).Dot(new Vector3d(p1.X, p1.Y, p1.Z)) }); ;
            sections.Add(new Plane3d { normal = new Vector3d() { x = -m._31, y = -m._32, z = -m._33 }, dist = -new Vector3d(m._31, m._32, m._33).Dot(new Vector3d(p2.X, p2.Y, p2.Z)) }); ;
        }

        /// <summary>
        /// Builds the same six faces, in the same order, as the Plane3d overload. It then maps each
        /// Navisworks normal n = (a, b, c) to (-a, c, -b), and sets the distance to -(n·p) / scale,
        /// where p is the corner the face passes through; this matches the SPlane5 ParsePlanes
        /// conversion.
        /// </summary>
        private static void ParseBox(OrientedBoxType nwbox, List<SPlane5> sections, double scale)
        {
            // As in the other overload, any box without exactly two corners adds nothing.
            if ((nwbox.Box == null) || (nwbox.Box.Count != 2))
                return;   // Nothing to process - exit
            
            double degree = (Math.PI / 180);
            Transform3D tr = new Transform3D(Rotation3D.CreateFromEulerAngles(nwbox.Rotation[0]*degree, nwbox.Rotation[1]*degree, nwbox.Rotation[2]*degree));
            
            Vector3 minInBox = new Vector3(nwbox.Box.ElementAt(0).ElementAt(0), nwbox.Box.ElementAt(0).ElementAt(1), nwbox.Box.ElementAt(0).ElementAt(2));
            Vector3 maxInBox = new Vector3(nwbox.Box.ElementAt(1).ElementAt(0), nwbox.Box.ElementAt(1).ElementAt(1), nwbox.Box.ElementAt(1).ElementAt(2));
            Vector3 middle = new Vector3((minInBox.X + maxInBox.X) / 2, (minInBox.Y + maxInBox.Y) / 2, (minInBox.Z + maxInBox.Z) / 2);

            Vector3 p1 = new Vector3(minInBox.X - middle.X, minInBox.Y - middle.Y, minInBox.Z - middle.Z);
            Vector3 p2 = new Vector3(maxInBox.X - middle.X, maxInBox.Y - middle.Y, maxInBox.Z - middle.Z);

            Matrix4 m = new Matrix4()
                {
                    _11 = tr.Linear.Get(0,0), _12 = tr.Linear.Get(0,1), _13 = tr.Linear.Get(0,2),
                    _21 = tr.Linear.Get(1,0), _22 = tr.Linear.Get(1,1), _23 = tr.Linear.Get(1,2),
                    _31 = tr.Linear.Get(2,0), _32 = tr.Linear.Get(2,1), _33 = tr.Linear.Get(2,2),
                };

            p1 = m.Mul(p1);
            p2 = m.Mul(p2);

            p1 = new Vector3(middle.X + p1.X, middle.Y + p1.Y, middle.Z + p1.Z);
            p2 = new Vector3(middle.X + p2.X, middle.Y + p2.Y, middle.Z + p2.Z);

            // Evvirel structure

            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)-m._11, y = (float)m._13, z = (float)-m._12 }, 
                dist = -new Autodesk.Navisworks.Api.Vector3D(m._11, m._12, m._13).Dot(new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z)) / scale }); ;
            // Example with zero rotation, scale 1 and corners (0, 0, 0) and (2, 4, 6): this face
            // has Navisworks normal (-1, 0, 0) and comes out as normal (1, 0, 0) with dist 2.
            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)m._11, y = (float)-m._13, z = (float)m._12 }, 
                dist = new Autodesk.Navisworks.Api.Vector3D(m._11, m._12, m._13).Dot(new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z)) / scale }); ;
            // The minus sign is placed on the vector here and on the dot product for other faces,
            // yet every face still evaluates to -(n·p) / scale for its own Navisworks normal n.
            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)-m._21, y = (float)m._23, z = (float)-m._22 }, 
                dist = new Autodesk.Navisworks.Api.Vector3D(-m._21, -m._22, -m._23).Dot(new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z)) / scale }); ;
            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)m._21, y = (float)-m._23, z = (float)m._22 }, 
                dist = new Autodesk.Navisworks.Api.Vector3D( m._21,  m._22,  m._23).Dot(new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z)) / scale }); ;
            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)-m._31, y = (float)m._33, z = (float)-m._32 }, 
                dist = new Autodesk.Navisworks.Api.Vector3D(-m._31, -m._32, -m._33).Dot(new Autodesk.Navisworks.Api.Vector3D(p1.X, p1.Y, p1.Z)) / scale }); ;
            sections.Add(new SPlane5 { 
                normal = new vim.Vector3() { x = (float)m._31, y = (float)-m._33, z = (float)m._32 }, 
                dist = -new Autodesk.Navisworks.Api.Vector3D(-m._31, -m._32, -m._33).Dot(new Autodesk.Navisworks.Api.Vector3D(p2.X, p2.Y, p2.Z)) / scale }); ;
        }
    }
}
