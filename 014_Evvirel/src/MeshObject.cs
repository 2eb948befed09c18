/*
 * Turns Tekla geometry into triangle meshes for export. MeshComponent fills its base position and
 * index lists from a solid's faces, from two thin strips along a beam, or from square prisms along
 * reinforcement bar segments. It then adds one surface covering all triangles and computes the Id.
 * isValid becomes true only when at least one triangle was produced. MeshObjectDesc links a mesh
 * Id to optional material-linker and property component Ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using vim;

using amazon.lib;

namespace Evvirel
{
    class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        /// <summary>
        /// An Id equal to vimexp.Guid.Empty is skipped, so components holds only the Ids given,
        /// with the material linker first.
        /// </summary>
        public MeshObjectDesc(vimexp.Guid meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.mesh_id = meshId;
            if (matLinkerId != vimexp.Guid.Empty) data.components.Add(matLinkerId);
            if (propId != vimexp.Guid.Empty) data.components.Add(propId);
        }
    }

    class MeshComponent : vim.Vimexp2.vMesh
    {
        /* Valid surface exist */
        public bool isValid = false;

        /// <summary>
        /// The Meter, Centimeter, Millimeter and Inch cases each give 20 mm in the current unit;
        /// for example, 0.787402 in × 25.4 ≈ 20 mm.
        /// </summary>
        private double GetThickness()
        {
            double thickness = 20;
            switch (Distance.CurrentUnitType)
            {
                case Distance.UnitType.Meter:
                    thickness = 0.02;
                    break;
                case Distance.UnitType.Centimeter:
                    thickness = 2.0;
                    break;
                case Distance.UnitType.Millimeter:
                    thickness = 20.0;
                    break;
                case Distance.UnitType.Inch:
                    thickness = 0.787402;
                    break;
                default:
                    thickness = 0.0656168;
                    break;
            }
            return thickness;
        }

        /// <summary>
        /// Walks every face and loop and collects the vertices, then triangulates each face's loops
        /// together. Utils.Triangulate returns indexes into its own triangles list, so those
        /// indexes are shifted past the positions that existed before the face was appended.
        /// </summary>
        private void AddSolid (Solid solid)
        {
            try
            {
                List<vimexp.Vector3d> points3d = base.MutablePositions();
                FaceEnumerator faceEnumerator = solid.GetFaceEnumerator();
                while (faceEnumerator.MoveNext())
                {
                    if (faceEnumerator.Current != null)
                    {
                        LoopEnumerator loopEnumerator = faceEnumerator.Current.GetLoopEnumerator();
                        List<List<Vector>> loops = new List<List<Vector>>();
                        while (loopEnumerator.MoveNext())
                        {
                            Loop loop = loopEnumerator.Current;
                            if (loop != null)
                            {
                                VertexEnumerator oVertexEnum = loop.GetVertexEnumerator();

                                List<Vector> loopVectors = new List<Vector>();

                                while (oVertexEnum.MoveNext())
                                {
                                    Point point = oVertexEnum.Current;
                                    if (point != null)
                                    {
                                        // A point is dropped only when all three coordinates equal
                                        // those of the point just added; repeats that are not
                                        // adjacent stay.
                                        if (loopVectors.Count <= 0 || loopVectors.Last().X != point.X || loopVectors.Last().Y != point.Y || loopVectors.Last().Z != point.Z)
                                            loopVectors.Add(new Vector(point));
                                    }
                                }
                                loops.Add(loopVectors);
                            }
                        }

                        List<Vector> triangles = new List<Vector>();//temporary onlu to get Indexes
                        // A face whose triangulation returns null adds no points and no indexes.
                        int[] faceIndexes = Utils.Triangulate(loops, ref triangles);
                        if (faceIndexes != null)
                        {
                            // Example: with 30 positions already stored, index 2 from Triangulate
                            // is stored as 32.
                            uint numVertices = (uint)Positions.Count;
                            vimexp.Vector3d point3d = new vimexp.Vector3d();
                            foreach (Vector vect in triangles)
                            {
                                point3d.set(vect.X, vect.Y, vect.Z);
                                points3d.Add(point3d);
                            }
                            foreach (int i in faceIndexes)
                                Indexes.Add((uint)(i + numVertices));
                        }
                    }
                }

                // One surface spans every triangle from face 0, so 36 indexes give face_count 12.
                // With no triangles the surface is not added and isValid stays false.
                vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
                surface.first_face = 0;
                surface.face_count = (int)Indexes.Count/3;
                if (surface.face_count > 0)
                {
                    data.surfaces.Add(surface);
                    isValid = true;
                }
                // CalculateGuid runs only if meshing finished; an exception is logged and
                // swallowed, leaving whatever was built up to that point.
                CalculateGuid();
            }
            catch (Exception e)
            {
                Log.Write("On Meshing: Solid exception: {0}", e.ToString());
            }
        }

        public MeshComponent (Solid solid) // Use Solid
        {
            AddSolid(solid);
        }

        /// <summary>
        /// Builds two flat strips, each GetThickness wide, starting at the beam axis. The second
        /// strip is offset at right angles to both the axis and the first strip, which gives an
        /// L-shaped section. Equal end points yield no geometry and isValid stays false. This
        /// constructor has no catch, so exceptions propagate.
        /// </summary>
        public MeshComponent(Beam beam)
        {
            double thickness = GetThickness();
            if (beam.StartPoint != beam.EndPoint)
            {
                List<vimexp.Vector3d> points3d = base.MutablePositions();
                // upVector replaces world Z for beams that are close to vertical.
                Vector upVector = (1 - Math.Abs(new Vector(beam.StartPoint - beam.EndPoint).GetNormal().Dot(new Vector(0, 0, 1))) < 0.2) ? new Vector(0, 1, 0) : new Vector(0, 0, 1);
                // The first ribbon is perpendicular to the beam and to upVector, so it is
                // horizontal unless the beam is close to vertical.
                Vector normal = new Vector(beam.StartPoint - beam.EndPoint).Cross(upVector);
                // Example: a beam from (0,0,0) to (1000,0,0) has direction (-1000,0,0). Its cross
                // product with Z is (0,1000,0), so the first strip lies along +Y. Beams within
                // about 37° of vertical (|cos| > 0.8) use Y instead.
                normal.Normalize();
                var p1 = beam.StartPoint;
                var p2 = p1 + normal * thickness;
                var p1s = beam.EndPoint;
                var p2s = p1s + normal * thickness;
                points3d.Add(new vimexp.Vector3d(p1.X, p1.Y, p1.Z)); //0
                points3d.Add(new vimexp.Vector3d(p2.X, p2.Y, p2.Z)); //1
                points3d.Add(new vimexp.Vector3d(p2s.X, p2s.Y, p2s.Z)); //2
                points3d.Add(new vimexp.Vector3d(p1s.X, p1s.Y, p1s.Z)); //3

                // Each quad is two triangles, repeated with reversed winding so the strip renders
                // from both sides: 12 indexes per strip.
                Indexes.Add(0); Indexes.Add(1); Indexes.Add(2);
                Indexes.Add(2); Indexes.Add(3); Indexes.Add(0);

                //back side
                Indexes.Add(1); Indexes.Add(0); Indexes.Add(2);
                Indexes.Add(3); Indexes.Add(2); Indexes.Add(0);

                // Continuing the example, (-1000,0,0) × (0,1,0) = (0,0,-1000), so the second strip
                // hangs along -Z.
                normal = new Vector(beam.StartPoint - beam.EndPoint).Cross(normal);
                normal.Normalize();
                p1 = beam.StartPoint;
                p2 = p1 + normal * thickness;
                p1s = beam.EndPoint;
                p2s = p1s + normal * thickness;
                points3d.Add(new vimexp.Vector3d(p1.X, p1.Y, p1.Z)); //0
                points3d.Add(new vimexp.Vector3d(p2.X, p2.Y, p2.Z)); //1
                points3d.Add(new vimexp.Vector3d(p2s.X, p2s.Y, p2s.Z)); //2
                points3d.Add(new vimexp.Vector3d(p1s.X, p1s.Y, p1s.Z)); //3

                // The absolute indexes 4 to 7 require the first strip's points to sit at 0 to 3,
                // so the position list must be empty on entry.
                Indexes.Add(4); Indexes.Add(5); Indexes.Add(6);
                Indexes.Add(6); Indexes.Add(7); Indexes.Add(4);

                //back side
                Indexes.Add(5); Indexes.Add(4); Indexes.Add(6);
                Indexes.Add(7); Indexes.Add(6); Indexes.Add(4);

                vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
                surface.first_face = 0;
                // The two strips give 24 indexes, so face_count is 8.
                surface.face_count = (int)Indexes.Count / 3;
                if (surface.face_count > 0)
                {
                    data.surfaces.Add(surface);
                    isValid = true;
                }
                CalculateGuid();
            }
        }

        // Use Wire
        public MeshComponent (Reinforcement reinforcement)
        {
           
            try
            {
                double UnitScale = SceneDesc.GetScale();

                System.Collections.ArrayList rebarGeometriesList = reinforcement.GetRebarGeometries(false);

                List<vimexp.Vector3d> points3d = base.MutablePositions();

                // A non-null solid is meshed by AddSolid and the rebar geometries are ignored.
                // Only without a solid is each bar built segment by segment as open square prisms.
                Solid solid = reinforcement.GetSolid();
                if(solid != null)
                {
                    AddSolid(solid);
                    return;
                }
                                        
                foreach (RebarGeometry rebarGeom in rebarGeometriesList)
                {
                    // This count is taken once per bar, so segment i's eight points start at
                    // numVertices + 8*i; with 16 points stored, segment 1 uses 24 to 31.
                    uint numVertices = (uint)points3d.Count;

                    // Each corner is offset by the radius along both side axes, so the square
                    // section's side equals the diameter; a diameter of 12 puts corners at ±6.
                    double radius = rebarGeom.Diameter / 2.0;
                    

                    // A bar with fewer than two points adds nothing.
                    if (rebarGeom.Shape.Points.Count > 1)
                    {
                        for (int i = 0; i < rebarGeom.Shape.Points.Count-1; i++)
                        {
                            
                            var point = rebarGeom.Shape.Points[i] as Point;
                            var nextPoint = rebarGeom.Shape.Points[i+1] as Point;

                            // Entries that are not Point instances are skipped for this segment.
                            if(point != null && nextPoint != null)
                            {   

                                Vector segVector = new Vector(point - nextPoint).GetNormal();

                                // For segments close to vertical, world Y is the reference;
                                // otherwise the segment is turned a quarter turn in plan to get a
                                // sideways vector.
                                Vector axisY = Math.Abs(new Vector(point - nextPoint).GetNormal().Dot(new Vector(0, 0, 1))) > 0.9 ? new Vector(0, 1, 0) : new Vector(point.Y - nextPoint.Y, -(point.X - nextPoint.X), 0);
                                // Example: a segment from (0,0,0) to (1000,0,0) has difference
                                // (-1000,0,0), and its dot product with Z is 0. That is below 0.9,
                                // so axisY is (0,1000,0), normalized to (0,1,0). Segments within
                                // about 26° of vertical use world Y.
                                axisY.Normalize();

                                // axisX is perpendicular to both the segment and axisY; in the
                                // example it is (0,0,-1).
                                Vector axisX = new Vector(point - nextPoint).Cross(axisY).GetNormal();

                                //points 
                                Point startPoint1 = point + (axisY * radius) + (axisX * radius);
                                Point startPoint2 = point + (axisY * radius) - (axisX * radius);
                                Point startPoint3 = point - (axisY * radius) - (axisX * radius);
                                Point startPoint4 = point - (axisY * radius) + (axisX * radius);


                                // The end corners follow the same order as the start corners, so
                                // start corner k pairs with end corner k+4 in the faces below.
                                Point endPoint1 = nextPoint + (axisY * radius) + (axisX * radius);
                                Point endPoint2 = nextPoint + (axisY * radius) - (axisX * radius);
                                Point endPoint3 = nextPoint - (axisY * radius) - (axisX * radius);
                                Point endPoint4 = nextPoint - (axisY * radius) + (axisX * radius);
                                

                                

                                // The //0–//7 labels are relative to the segment's base index,
                                // which is numVertices + 8*i.
                                points3d.Add(new vimexp.Vector3d(startPoint1.X, startPoint1.Y, startPoint1.Z)); //0
                                points3d.Add(new vimexp.Vector3d(startPoint2.X, startPoint2.Y, startPoint2.Z)); //1
                                points3d.Add(new vimexp.Vector3d(startPoint3.X, startPoint3.Y, startPoint3.Z)); //2
                                points3d.Add(new vimexp.Vector3d(startPoint4.X, startPoint4.Y, startPoint4.Z)); //3
                                points3d.Add(new vimexp.Vector3d(endPoint1.X, endPoint1.Y, endPoint1.Z)); //4
                                points3d.Add(new vimexp.Vector3d(endPoint2.X, endPoint2.Y, endPoint2.Z)); //5
                                points3d.Add(new vimexp.Vector3d(endPoint3.X, endPoint3.Y, endPoint3.Z)); //6
                                points3d.Add(new vimexp.Vector3d(endPoint4.X, endPoint4.Y, endPoint4.Z)); //7

                                //draw shape
                                Indexes.Add(numVertices + (uint)i * 8 + 4);
                                Indexes.Add(numVertices + (uint)i * 8);
                                Indexes.Add(numVertices + (uint)i * 8 + 1);
                                Indexes.Add(numVertices + (uint)i * 8 + 4);
                                Indexes.Add(numVertices + (uint)i * 8 + 1);
                                Indexes.Add(numVertices + (uint)i * 8 + 5);

                                // The first pair covers corners 0-1 with end partners 4-5, and
                                // this pair and the next cover 1-2, 2-3 and 3-0. That gives four
                                // sides and 24 indexes per segment, and the ends stay open.
                                Indexes.Add(numVertices + (uint)i * 8 + 5);
                                Indexes.Add(numVertices + (uint)i * 8 + 1);
                                Indexes.Add(numVertices + (uint)i * 8 + 6);
                                Indexes.Add(numVertices + (uint)i * 8 + 6);
                                Indexes.Add(numVertices + (uint)i * 8 + 1);
                                Indexes.Add(numVertices + (uint)i * 8 + 2);

                                Indexes.Add(numVertices + (uint)i * 8 + 6);
                                Indexes.Add(numVertices + (uint)i * 8 + 2);
                                Indexes.Add(numVertices + (uint)i * 8 + 3);
                                Indexes.Add(numVertices + (uint)i * 8 + 3);
                                Indexes.Add(numVertices + (uint)i * 8 + 7);
                                Indexes.Add(numVertices + (uint)i * 8 + 6);

                                Indexes.Add(numVertices + (uint)i * 8 + 7);
                                Indexes.Add(numVertices + (uint)i * 8 + 3);
                                Indexes.Add(numVertices + (uint)i * 8);

                                Indexes.Add(numVertices + (uint)i * 8);
                                Indexes.Add(numVertices + (uint)i * 8 + 4);
                                Indexes.Add(numVertices + (uint)i * 8 + 7);
                            }
                        }
                    }
                }


                vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
                surface.first_face= 0;
                // Example: one bar with three points has two segments, giving 48 indexes and
                // face_count 16.
                surface.face_count = (int)Indexes.Count / 3;
                if (surface.face_count > 0)
                {
                    data.surfaces.Add(surface);
                    isValid = true;
                }
                CalculateGuid();

            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers learn of failure only through
                // isValid.
                Log.Write("On Meshing Reinforcement exception: {0}", e.ToString());
            }
        }
    }
}
