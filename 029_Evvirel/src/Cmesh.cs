/*
 * Turns AutoCAD and AEC geometry into triangles for an exported mesh. The inputs are lines, arcs,
 * circles, polylines, shells, vertex grids, modeler bodies and point-cloud references. Most
 * geometry methods follow the same order: compose the transform stack, open a surface with
 * InitSurface, append points, then call CloseSurface, which counts faces as NumPoints / 3 minus
 * the surface's first face. Surfaces follow the material list: AddMaterial grows it, InitSurface
 * continues the last surface while the counts match, and StoreMaterials hands the list to the
 * scene and empties it. Close rebuilds the index list once, one index per position.
 */
using Autodesk.Aec.Modeler;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Face = Autodesk.Aec.Modeler.Face;
using Body = Autodesk.Aec.Modeler.Body;

namespace Evvirel
{
    /// <summary>
    /// CloseSurface counts faces from the inherited NumPoints divided by three, so every path that
    /// adds points here is expected to add them in whole triangles.
    /// </summary>
    public class Cmesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Materials in the order they were added, with a repeat of the last Id skipped.
        /// InitSurface compares its count with data.surfaces.Count, so each newly added material
        /// makes the next geometry start a new surface.
        /// </summary>
        readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();
        /// <summary>
        /// Matrices pushed by callers around nested geometry. Methods combine them from the bottom
        /// of the stack to the top, giving bottom * … * top * p for a point p, so the most recently
        /// pushed matrix acts on the point first.
        /// </summary>
        Stack<Matrix3d> m_surfase_transform = new Stack<Matrix3d>();
        private bool isMeshClose;

        public Cmesh()
            : base() {
            this.isMeshClose = false;
        }

        /// <summary>
        /// The stack is multiplied in Reverse() order, starting from the bottom, the same as the
        /// other methods.
        /// </summary>
        public Matrix3d GetTransform()
        {
            var m = Matrix3d.Identity;

            // Stack<T> enumerates from the top, so Reverse() yields the oldest entry first; with
            // an empty stack the identity is returned unchanged.
            foreach (var t in this.m_surfase_transform.Reverse())
                m *= t;

            return m;
        }

        /// <summary>
        /// Pop on an empty Stack&lt;T&gt; throws InvalidOperationException, so an extra pop is
        /// ignored here; pushes and pops are expected to be paired around nested geometry.
        /// </summary>
        public void PopTransform()
        {
            if (m_surfase_transform.Count > 0)
                m_surfase_transform.Pop();
        }

        public void PushTransform(Matrix3d m)
        {
            m_surfase_transform.Push(m);
        }

        /// <summary>
        /// Meshes a rows × columns vertex grid at construction time; the transform stack is still
        /// empty here, so the points are used as given.
        /// </summary>
        public Cmesh(Point3dCollection points, int rows, int columns, VertexData vertexData, Entity ent, Mapper mapper)
        {
            AddSurface(points, rows, columns, vertexData, ent, mapper);
        }

        /// <summary>
        /// Collapses only consecutive repeats: adding Ids A, A, B, A keeps A, B, A. Each kept entry
        /// later gets its own surface, because InitSurface starts a new one while this list is
        /// longer than data.surfaces.
        /// </summary>
        public void AddMaterial(MaterialDesc mat)
        {
            if (_skinMaterials.Count == 0)
                _skinMaterials.Add(mat);
            else if (_skinMaterials.Last().Id != mat.Id)
            {
                _skinMaterials.Add(mat);
            }
        }

        /// <summary>
        /// Picks a line width from a length: length * 0.002 is divided by the scene's unit scale
        /// and then snapped to one of four fixed widths. With scale 1, length 1000 gives 2 and
        /// returns 1; 100 gives 0.2 and returns 0.1; 10 gives 0.02 and returns 0.09; 1 gives 0.002
        /// and returns 0.03. The returned width is not multiplied back by the scale.
        /// </summary>
        private double GetThickness(double length)
        {
            var scale = Export.GetScene().SceneDesc.GetUnitScale();
            var thickness = length * 0.002;
            thickness = (thickness / scale);

            if (thickness > 1)
                return 1;
            else if (thickness > 0.1)
                return 0.1;
            else if (thickness > 0.01)
                return 0.09;

            return 0.03;
        }

        /// <summary>
        /// Meshes shell data at construction time: a point list plus a face list made of vertex
        /// counts, each followed by that many point indices.
        /// </summary>
        public Cmesh(Point3dCollection points, IntegerCollection faces, VertexData vertexData, Entity ent)
        {
            AddSurface(points, faces, vertexData, ent);
        }

        /// <summary>
        /// Makes a mesh that refers to a point-cloud file. Its geometry is one fixed triangle with
        /// indices 0, 1, 2 in a single one-face surface. The cloud's identity is carried by
        /// sourceFile, partIndex and pointCloudSource, and CalculateGuid runs only after these are
        /// set.
        /// </summary>
        public Cmesh(string file_path, vimexp.MeshDesc.PointCloudSource src)
            : base()
        {
            data.topology = vimexp.MeshDesc.TopologyType.Triangles;
            MaterialDesc mat = new MaterialDesc();
            _skinMaterials.Add(mat);
            var surface_def = new vimexp.SurfaceDef();
            // first_face is read before the three indices are added, so it equals the number of
            // faces already present.
            surface_def.first_face = Indexes.Count / 3;
            Indexes.Add(0);
            Indexes.Add(1);
            Indexes.Add(2);
            AddPoint(0, 0, 1);
            AddPoint(0, 0, 2);
            AddPoint(0, 0, 3);
            surface_def.face_count = 1;
            data.surfaces.Add(surface_def);
            data.sourceFile = file_path;
            data.partIndex = 0;
            data.pointCloudSource = src;
            CalculateGuid();
        }

        /// <summary>
        /// Draws a point list as open segments of fixed width 0.1, without checking the lines
        /// export flag. Each consecutive pair becomes one from/to entry after the stack transform.
        /// With fewer than two points nothing is added and CloseSurface is never called, so no new
        /// surface is recorded.
        /// </summary>
        public void AddPolylineAsSurface(Point3dCollection points)
        {
            var sf = InitSurface();
            List<vimexp.Vector3d> fromList = new List<vimexp.Vector3d>();
            List<vimexp.Vector3d> toList = new List<vimexp.Vector3d>();
            var transform = GetTransform();

            if (points.Count > 1)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    var p3d1 = transform * points[i];
                    var p3d2 = transform * points[i + 1];
                    fromList.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                    toList.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
                }

                this.AddPlolyline(fromList, toList, 0.1);
                CloseSurface(sf);
            }
        }

        /// <summary>
        /// Approximates the arc by eight straight chords drawn as width segments. The width is the
        /// arc's Thickness, or 2% of its length when Thickness is zero.
        /// </summary>
        public void AddArc(Arc arc)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            var thickness = arc.Thickness == 0 ?
                            arc.Length * 0.02 : arc.Thickness;

            var arc_points = new List<Point3d>();

            var surface = InitSurface();

            List<vimexp.Vector3d> fromList = new List<vimexp.Vector3d>();
            List<vimexp.Vector3d> toList = new List<vimexp.Vector3d>();

            // The sweep wraps by 2π when EndAngle is below StartAngle. Start 350° and end 10° give
            // 10 − 350 + 360 = 20°, so each of the eight chords spans 2.5°.
            var deltaAngle = (arc.EndAngle - arc.StartAngle + (arc.EndAngle < arc.StartAngle ? 2 * Math.PI : 0)) / 8;

            Vector3d p1 = new Vector3d();
            Vector3d p2 = p1;

            var mtx = Utils.GetMatrixByNormal(arc.Normal);
            var transform = GetTransform();

            // Each pass builds offsets for angles i and i + 1 on a circle of the arc's radius. It
            // orients them with the matrix from the arc's normal, adds them to the center and then
            // applies the stack transform; v and normal are the chord's start and end points.
            for (int i = 0; i < 8; i++)
            {
                p1 = new Vector3d((Math.Cos(arc.StartAngle + i * deltaAngle)),
                    (Math.Sin(arc.StartAngle + i * deltaAngle)), 0) * arc.Radius;
                p1 = p1.TransformBy(mtx);

                p2 = new Vector3d((Math.Cos(arc.StartAngle + (i + 1) * deltaAngle)),
                    (Math.Sin(arc.StartAngle + (i + 1) * deltaAngle)), 0) * arc.Radius;
                p2 = p2.TransformBy(mtx);

                var v = transform * arc.Center.Add(p1);
                var normal = transform * arc.Center.Add(p2);

                fromList.Add(new vimexp.Vector3d(v.X, v.Y, v.Z));
                toList.Add(new vimexp.Vector3d(normal.X, normal.Y, normal.Z));
            }
            this.AddPlolyline(fromList, toList, thickness);
            CloseSurface(surface);
        }

        /// <summary>
        /// Skipped when the lines export flag is off. The width always comes from GetThickness of
        /// the line's length; Line.Thickness is not read.
        /// </summary>
        public void AddLine(Line line)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            Matrix3d mtx = Matrix3d.Identity;
            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            var surface = InitSurface();

            var thickness = GetThickness(line.Length);

            var startPoint = mtx * line.StartPoint;
            var endPoint = mtx * line.EndPoint;

            var fromPt = new vimexp.Vector3d(startPoint.X, startPoint.Y, startPoint.Z);
            var toPt = new vimexp.Vector3d(endPoint.X, endPoint.Y, endPoint.Z);

            // Both point arguments are vimexp.Vector3d, so this resolves to the inherited
            // three-argument AddLine rather than calling this method again.
            this.AddLine(fromPt, toPt, thickness);

            CloseSurface(surface);
        }

        /// <summary>
        /// Turns a lightweight polyline into width segments, one per consecutive vertex pair,
        /// joining vertex positions with straight segments. A closing segment from the last vertex
        /// back to the first is added when Closed. The width is the polyline's Thickness or, when
        /// that is zero, GetThickness of its length.
        /// </summary>
        public void Component_Mesh(Polyline polyline)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            var polylines = new List<Point3d>();

            var thickness = polyline.Thickness == 0 ?
                            GetThickness(polyline.Length) : polyline.Thickness;

            var surface = InitSurface();

            Matrix3d mtx = Matrix3d.Identity;
            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            List<vimexp.Vector3d> fromList = new List<vimexp.Vector3d>();
            List<vimexp.Vector3d> toList = new List<vimexp.Vector3d>();


            // With n vertices this loop yields n − 1 segments; a single vertex adds none here.
            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                var p3d1 = mtx * polyline.GetPoint3dAt(i);
                var p3d2 = mtx * polyline.GetPoint3dAt(i + 1);
                fromList.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                toList.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
            }

            if (polyline.Closed)
            {
                var p3d1 = mtx * polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                var p3d2 = mtx * polyline.GetPoint3dAt(0);
                fromList.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                toList.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
            }

            this.AddPlolyline(fromList, toList, thickness);
            CloseSurface(surface);
        }

        /// <summary>
        /// Builds the same segments as Component_Mesh. A closed four-vertex polyline gives three
        /// segments from this loop plus one closing segment, four in all.
        /// </summary>
        public void AddPolyline(Polyline polyline)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            var polylines = new List<Point3d>();

            var thickness = polyline.Thickness == 0 ?
                            GetThickness(polyline.Length) : polyline.Thickness;

            var surface = InitSurface();


            Matrix3d mtx = Matrix3d.Identity;
            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            List<vimexp.Vector3d> fromList = new List<vimexp.Vector3d>();
            List<vimexp.Vector3d> toList = new List<vimexp.Vector3d>();


            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                var p3d1 = mtx * polyline.GetPoint3dAt(i);
                fromList.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                var p3d2 = mtx * polyline.GetPoint3dAt(i + 1);
                toList.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
            }

            if (polyline.Closed)
            {
                var p3d1 = mtx * polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                fromList.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                var p3d2 = mtx * polyline.GetPoint3dAt(0);
                toList.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
            }

            this.AddPlolyline(fromList, toList, thickness);
            CloseSurface(surface);
        }



        /// <summary>
        /// Draws a 3D polyline as width segments regardless of the lines export flag. Vertices are
        /// reached through the ObjectIds the entity enumerates and opened read-only in
        /// Export.m_transaction. A pair where either id doesn't open as PolylineVertex3d is
        /// skipped. Any exception is traced, and the surface is still closed with whatever points
        /// were added before the failure.
        /// </summary>
        public void AddPolyline3D(Polyline3d line3d)
        {
            var gr = InitSurface();
            var linethickness = GetThickness(line3d.Length);
            try
            {
                var transform = Matrix3d.Identity;
                foreach (var item in this.m_surfase_transform.Reverse())
                    transform *= item;
                //polyline3d сам себя не преобразует\
                var body = new List<Point3d>();
                var arrayOfVertex = line3d.Cast<ObjectId>().ToArray();
                var lineFrom = new List<vimexp.Vector3d>();
                var lineTo = new List<vimexp.Vector3d>();
                if (arrayOfVertex.Length > 1)
                {
                    // A closed polyline also gets the segment from its last vertex back to the first.
                    int segments = line3d.Closed ? arrayOfVertex.Length : arrayOfVertex.Length - 1;
                    for (int i = 0; i < segments; i++)
                    {
                        var from = Export.m_transaction.GetObject(arrayOfVertex[i], OpenMode.ForRead) as PolylineVertex3d;
                        // (i + 1) % Length wraps the closing segment back to vertex 0. With 4
                        // vertices and Closed, i = 3 pairs vertex 3 with vertex 0.
                        var to = Export.m_transaction.GetObject(arrayOfVertex[(i + 1) % arrayOfVertex.Length], OpenMode.ForRead) as PolylineVertex3d;
                        if (from == null || to == null)
                            continue;

                        var p3d1 = transform * from.Position;
                        var p3d2 = transform * to.Position;
                        lineFrom.Add(new vimexp.Vector3d(p3d1.X, p3d1.Y, p3d1.Z));
                        lineTo.Add(new vimexp.Vector3d(p3d2.X, p3d2.Y, p3d2.Z));
                    }
                    this.AddPlolyline(lineFrom, lineTo, linethickness);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"ExportLine3d exception: {ex.Message}, stacktrace: {ex.StackTrace}");
            }
            CloseSurface(gr);
        }

        /// <summary>
        /// Builds the circle as a band of 16 quads. It returns only when the lines flag is off and
        /// Thickness is not positive, so a circle with positive Thickness is still exported with
        /// lines off.
        /// </summary>
        public void AddCircle(Circle circle)
        {
            if (!Export.exportArgs.export_params.lines && circle.Thickness <= 0)
                return;

            var surface = InitSurface();

            var thickness = circle.Thickness == 0 ?
                            circle.Radius * 0.1 : circle.Thickness;


            var mtx = Utils.GetMatrixByNormal(circle.Normal);

            Matrix3d mtx3d = Matrix3d.Identity;

            foreach (var item in this.m_surfase_transform.Reverse())
                mtx3d *= item;

            int numSubPlanes = 16;
            var points = new List<Point3d>();

            // numSubPlanes / 2 is the integer 8, so step i spans angles iπ/8 to (i + 1)π/8. For
            // example, i = 0 covers 0° to 22.5°, and the 16 steps close the full circle.
            for (int i = 0; i < numSubPlanes; i++)
            {
                Vector3d circlePoint1 = new Vector3d((Math.Cos(i * Math.PI / (numSubPlanes / 2))),
                    (Math.Sin(i * Math.PI / (numSubPlanes / 2))), 0) * circle.Radius;
                circlePoint1 = circlePoint1.TransformBy(mtx);
                Point3d linePoint1 = circle.Center.Add(circlePoint1);
                // The circle is extruded along its normal by thickness, which falls back to a
                // tenth of the radius when Thickness is zero.
                Point3d linePoint2 = linePoint1 + (circle.Normal * thickness);
                Vector3d circlePoint2 = new Vector3d((Math.Cos((i + 1) * Math.PI / (numSubPlanes / 2))),
                    (Math.Sin((i + 1) * Math.PI / (numSubPlanes / 2))), 0) * circle.Radius;
                circlePoint2 = circlePoint2.TransformBy(mtx);

                Point3d linePoint3 = circle.Center.Add(circlePoint2);
                Point3d linePoint4 = linePoint3 + (circle.Normal * thickness);

                // The band is built in the circle's own coordinates, extrusion included, before
                // the stack transform is applied to all four corners.
                linePoint1 = linePoint1.TransformBy(mtx3d);
                linePoint2 = linePoint2.TransformBy(mtx3d);
                linePoint3 = linePoint3.TransformBy(mtx3d);
                linePoint4 = linePoint4.TransformBy(mtx3d);

                // Each quad is added twice with opposite winding so the band has faces on both
                // sides. AddRectangle clears points after use, so the list is empty again before
                // the second quad is filled.
                points.Add(linePoint2);
                points.Add(linePoint1);
                points.Add(linePoint3);
                points.Add(linePoint4);
                AddRectangle(points, 4);

                points.Add(linePoint1);
                points.Add(linePoint2);
                points.Add(linePoint4);
                points.Add(linePoint3);
                AddRectangle(points, 4);
            }

            CloseSurface(surface);
        }

        /// <summary>
        /// Adds a modeler body as triangles after TriangulateAllFaces. Each face with an edge list
        /// gives one triangle from the vertices of its first three edges, so every triangulated
        /// face is expected to hold at least three edges. Faces whose Edges is null are skipped.
        /// </summary>
        public void AddBody(Body body, vimexp.Guid maiId)
        {
            body.TriangulateAllFaces();
            vimexp.MaterialLinker linker = new vimexp.MaterialLinker();

            Matrix3d mtx = Matrix3d.Identity;
            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            var surface = InitSurface();

            foreach (Face face in body.Faces)
            {
                if (face.Edges != null)
                {
                    var p3d1 = mtx * face.Edges[0].Vertex.Point;
                    var p3d2 = mtx * face.Edges[1].Vertex.Point;
                    var p3d3 = mtx * face.Edges[2].Vertex.Point;
                    AddPoint(p3d1.X, p3d1.Y, p3d1.Z, true);
                    AddPoint(p3d2.X, p3d2.Y, p3d2.Z, true);
                    AddPoint(p3d3.X, p3d3.Y, p3d3.Z, true);
                    // Each index equals the index count just before it is added, giving
                    // consecutive numbers; Close later rebuilds Indexes in the same
                    // one-per-position way.
                    Indexes.Add((UInt32)Indexes.Count);
                    Indexes.Add((UInt32)Indexes.Count);
                    Indexes.Add((UInt32)Indexes.Count);
                }
            }

            CloseSurface(surface);
        }

        /// <summary>
        /// Registers every collected material with the scene, then a MaterialLinker set to the
        /// list, and returns the id the scene gives the linker. The list is then cleared, so
        /// afterwards InitSurface reuses a surface only once the material count again equals the
        /// surface count.
        /// </summary>
        public int StoreMaterials()
        {
            MaterialLinker materialLinker = new MaterialLinker();
            foreach (MaterialDesc mat in _skinMaterials)
            {
                Export.GetScene().Add(mat);
            }

            materialLinker.SetMaterials(_skinMaterials);

            var linkerId = Export.GetScene().Add(materialLinker);
            _skinMaterials.Clear();
            return linkerId;
        }

        /// <summary>
        /// Chooses the surface that new geometry goes into. When there is one surface per material
        /// (equal, nonzero counts), the last surface is continued and its topology set to
        /// triangles. Otherwise a new one starts at face NumPoints / 3: after AddMaterial raises 2
        /// materials to 3 with 120 points present, the new surface starts at face 40. A new surface
        /// is stored only by CloseSurface.
        /// </summary>
        private vimexp.SurfaceDef InitSurface()
        {
            vimexp.SurfaceDef surface = null;
            if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count != 0)
            {
                surface = data.surfaces.Last();
                surface.topology = vimexp.MeshDesc.TopologyType.Triangles;
            }
            else
            {
                surface = new vimexp.SurfaceDef();
                surface.first_face = NumPoints / 3;
            }
            return surface;
        }

        /// <summary>
        /// Sets face_count to the faces added since first_face. The surface is stored only if it
        /// gained faces and isn't already the last one. A continued surface starting at face 10
        /// with 60 points now present gets 20 − 10 = 10 faces and is not appended again; an empty
        /// new surface is dropped.
        /// </summary>
        private void CloseSurface(vimexp.SurfaceDef surface)
        {
            surface.face_count = (NumPoints / 3) - surface.first_face;
            if (surface.face_count > 0)
            {
                if (data.surfaces.Count == 0 || data.surfaces.Last().first_face != surface.first_face)
                {
                    data.surfaces.Add(surface);
                }
            }
        }

        /// <summary>
        /// Feeds shell faces to ae instead of adding them directly. The first three points of each
        /// face, after the stack transform, go to SortFace, and a four-vertex face also sends p1,
        /// p3, p4. A face with more than four vertices contributes only its first triangle. ae then
        /// pushes its sorted points into this mesh; no surface is opened here.
        /// </summary>
        public void AddShellAsAnalicicsColors(
            Point3dCollection points,
            IntegerCollection faces,
            VertexData vertexData,
            Entity ent,
            AnaliticElevation ae)
        {
            var mtx = Matrix3d.Identity;
            foreach (var item in m_surfase_transform.Reverse())
                mtx *= item;

            var i = 0;
            while (i < faces.Count)
            {
                var vertexCount = faces[i];
                // A negative count is skipped together with its indices, so a count of −4 advances
                // i by 5 to the next entry.
                if (vertexCount < 0)
                {
                    i += -vertexCount + 1;
                    continue;
                }
                var p1 = mtx * points[faces[i + 1]];
                var p2 = mtx * points[faces[i + 2]];
                var p3 = mtx * points[faces[i + 3]];
                ae.SortFace(p1, p2, p3);

                if (vertexCount == 4)
                {
                    var p4 = mtx * points[faces[i + 4]];
                    ae.SortFace(p1, p3, p4);
                }

                i += vertexCount + 1;
            }
            ae.PushShortedPointsIntoMesh(this);
        }

        /// <summary>
        /// Fills a single polygon by triangulation. The points are transformed, exact consecutive
        /// repeats are dropped and a final point equal to the first is removed. The one path is
        /// then passed to Triangulation, and the vertices it returns in trap are added in order.
        /// </summary>
        public void AddSurface(Point3dCollection points, Entity ent, Mapper mapper = null)
        {
            // Three or fewer points are ignored entirely, so a plain triangle passed here adds
            // nothing; four points whose last repeats the first reduce to three.
            if (points.Count <= 3)
                return;

            List<Point3d> vertices = new List<Point3d>();
            var surface = InitSurface();

            Matrix3d mtx = Matrix3d.Identity;

            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            List<List<Vector3d>> paths = new List<List<Vector3d>>();
            List<Vector3d> points2D = new List<Vector3d>();

            for (int i = 0; i < points.Count; i++)
            {
                var p3d = mtx * points[i];
                // points2D keeps all three coordinates; GetAsVector only turns each point into a
                // vector.
                var p2d = p3d.GetAsVector();

                if (points2D.Count > 0)
                    if (points2D.Last().X == p2d.X)
                        if (points2D.Last().Y == p2d.Y)
                            if (points2D.Last().Z == p2d.Z)
                                continue;

                points2D.Add(p2d);
            }

            if (points2D.Last() == points2D.First())
                points2D.RemoveAt(points2D.Count - 1);

            paths.Add(points2D);
            Triangulation triangulation = new Triangulation();
            var trap = new List<Vector3d>();

            // The trap vertices are added only when Triangulate returns non-null, and CloseSurface
            // then counts them in triples.
            var indices = triangulation.Triangulate(paths, ref trap);

            if (indices != null)
            {
                var c = Positions.Count;
                foreach (Vector3d vertex in trap)
                    AddPoint(vertex.X, vertex.Y, vertex.Z);
            }

            CloseSurface(surface);
        }

        /// <summary>
        /// Converts a shell face list in which each face is a vertex count followed by that many
        /// point indices. Faces with more than three vertices are triangulated as in the
        /// single-polygon overload, triangles are added directly, and negative counts are stepped
        /// over.
        /// </summary>
        public void AddSurface(
            Point3dCollection points,
            IntegerCollection faces,
            VertexData vertexData,
            Entity ent,
            Mapper mapper = null)
        {
            List<Point3d> vertices = new List<Point3d>();
            var surface = InitSurface();

            Matrix3d mtx = Matrix3d.Identity;

            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            {
                int i = 0;
                {
                    int vertexCount = 0;
                    while (i < faces.Count)
                    {
                        vertexCount = faces[i];
                        if (vertexCount > 3)
                        {
                            List<List<Vector3d>> paths = new List<List<Vector3d>>();
                            List<Vector3d> points2D = new List<Vector3d>();

                            for (int j = 1; j <= vertexCount; j++)
                            {
                                var p3d = mtx * points[faces[i + j]];
                                var p2d = p3d.GetAsVector();

                                if (points2D.Count > 0)
                                    if (points2D.Last().X == p2d.X)
                                        if (points2D.Last().Y == p2d.Y)
                                            if (points2D.Last().Z == p2d.Z)
                                                continue;

                                points2D.Add(p2d);
                            }

                            if (points2D.Last() == points2D.First())
                                points2D.RemoveAt(points2D.Count - 1);

                            paths.Add(points2D);
                            Triangulation triangulation = new Triangulation();
                            var trap = new List<Vector3d>();

                            var indices = triangulation.Triangulate(paths, ref trap);

                            if (indices != null)
                            {
                                var c = Positions.Count;
                                foreach (Vector3d vertex in trap)
                                {
                                    AddPoint(vertex.X, vertex.Y, vertex.Z);
                                }
                            }
                        }
                        else if (vertexCount == 3)
                        {
                            var p3d1 = mtx * points[faces[i + 1]];
                            var p3d2 = mtx * points[faces[i + 2]];
                            var p3d3 = mtx * points[faces[i + 3]];
                            // vertexCount is 3 in this branch, so p3d4 is always the origin.
                            // AddRectangle with a count of 3 reads only the first three entries
                            // and then clears the list, the fourth included.
                            var p3d4 = vertexCount < 4 ? new Point3d() : mtx * points[faces[i + 4]];
                            vertices.Add(p3d1);
                            vertices.Add(p3d2);
                            vertices.Add(p3d3);
                            vertices.Add(p3d4);
                            AddRectangle(vertices, vertexCount);
                        }
                        else
                        {
                            // Making the count positive lets the step below skip that loop's
                            // indices. For the list −4, a, b, c, d, 3, e, f, g, i moves 0 → 5 → 9.
                            vertexCount = vertexCount * -1;
                        }

                        i += vertexCount + 1;
                    }
                }
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Meshes a rows × columns vertex grid stored row by row. Cell (row, col) uses index
        /// row*columns+col, the one after it, and the two directly below; with columns = 4, cell
        /// (1, 2) uses 6, 7, 11, 10. Each cell is added with both windings. Fewer than two rows or
        /// columns give no cells and no stored surface.
        /// </summary>
        public void AddSurface(
            Point3dCollection points,
            int rows,
            int columns,
            VertexData vertexData,
            Entity ent,
            Mapper mapper = null)
        {
            List<Point3d> vertices = new List<Point3d>();

            var surface = InitSurface();

            Matrix3d mtx = Matrix3d.Identity;

            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            {
                for (int row = 0; row < rows - 1; row++)
                {
                    for (int col = 0; col < columns - 1; col++)
                    {
                        var p3d1 = mtx * points[row * columns + col];
                        var p3d2 = mtx * points[row * columns + col + 1];
                        var p3d3 = mtx * points[(row + 1) * columns + col + 1];
                        var p3d4 = mtx * points[(row + 1) * columns + col];
                        vertices.Add(p3d1);
                        vertices.Add(p3d2);
                        vertices.Add(p3d3);
                        vertices.Add(p3d4);
                        AddRectangle(vertices, 4);
                        vertices.Add(p3d2);
                        vertices.Add(p3d1);
                        vertices.Add(p3d4);
                        vertices.Add(p3d3);
                        AddRectangle(vertices, 4);
                    }
                }
            }

            CloseSurface(surface);
        }

        /// <summary>
        /// Appends triangle 0, 1, 2 and, for four vertices, triangle 2, 3, 0, so a quad becomes two
        /// triangles sharing the 0–2 diagonal. The list must hold at least three points, or four
        /// when vertexCount is 4; it is cleared so callers can refill it for the next shape.
        /// </summary>
        private void AddRectangle(List<Point3d> points, int vertexCount)
        {
            AddPoint(points[0].X, points[0].Y, points[0].Z, true);
            AddPoint(points[1].X, points[1].Y, points[1].Z, true);
            AddPoint(points[2].X, points[2].Y, points[2].Z, true);

            if (vertexCount == 4)
            {
                AddPoint(points[2].X, points[2].Y, points[2].Z, true);
                AddPoint(points[3].X, points[3].Y, points[3].Z, true);
                AddPoint(points[0].X, points[0].Y, points[0].Z, true);
            }
            points.Clear();
        }

        /// <summary>
        /// Builds a mesh from a polyline as a wall of quads, extruded along its Normal by
        /// Thickness, or by 0.1 when Thickness is not positive. The transform stack is empty in a
        /// new instance, so mtx is the identity. Each segment, and the closing one when Closed, is
        /// added with both windings.
        /// </summary>
        public Cmesh(Polyline polyline)
        {
            var mtx = Matrix3d.Identity;
            foreach (Matrix3d item in this.m_surfase_transform.Reverse())
                mtx *= item;

            var vertices = new List<Point3d>();

            var thickness = polyline.Thickness > 0 ?
                            polyline.Thickness : 0.1;

            // No materials exist yet, so the counts cannot match and InitSurface starts a new
            // surface.
            var surface = InitSurface();

            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                var p3d1 = mtx * polyline.GetPoint3dAt(i);
                var p3d1p = p3d1 + polyline.Normal * thickness;
                var p3d2 = mtx * polyline.GetPoint3dAt(i + 1);
                var p3d2p = p3d2 + polyline.Normal * thickness;
                vertices.Add(p3d1p);
                vertices.Add(p3d1);
                vertices.Add(p3d2);
                vertices.Add(p3d2p);
                AddRectangle(vertices, 4);

                vertices.Add(p3d1);
                vertices.Add(p3d1p);
                vertices.Add(p3d2p);
                vertices.Add(p3d2);
                AddRectangle(vertices, 4);
            }

            if (polyline.Closed)
            {
                var p1 = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                var p1p = p1 + polyline.Normal * thickness;
                var p2 = polyline.GetPoint3dAt(0);
                var p2p = p2 + polyline.Normal * thickness;
                vertices.Add(p1p);
                vertices.Add(p1);
                vertices.Add(p2);
                vertices.Add(p2p);
                AddRectangle(vertices, 4);

                vertices.Add(p1);
                vertices.Add(p1p);
                vertices.Add(p2p);
                vertices.Add(p2);
                AddRectangle(vertices, 4);
            }

            CloseSurface(surface);
        }

        /// <summary>
        /// Adds a point-cloud reference only when point-cloud export is on and the active file
        /// passes ralveto.Utils.PointCloud.IsPointCloudExt. A cloud with zero total points adds
        /// nothing, not even a material. Otherwise one material is added and the loop body runs
        /// once, since it ends in return. It appends the same fixed triangle and one-face surface
        /// as the file-path constructor, with partIndex 0 and source Ext.
        /// </summary>
        public void AddPointCloud(PointCloudEx pce, PointCloudDefEx entdef)
        {
            var isExtVib = ralveto.Utils.PointCloud.IsPointCloudExt(pce.ActiveFileName);

            if (Export.GetExportArgs().export_params.point_cloud && isExtVib)
            {
                var orig = new Point3d(
                    (pce.NativeExtents.MaxPoint.X + pce.NativeExtents.MinPoint.X) * 0.5,
                    (pce.NativeExtents.MaxPoint.Y + pce.NativeExtents.MinPoint.Y) * 0.5,
                    (pce.NativeExtents.MaxPoint.Z + pce.NativeExtents.MinPoint.Z) * 0.5);

                ulong totalCount = (ulong)entdef.totalPointsCount;
                if (totalCount == 0) return;

                var mat = new MaterialDesc();
                AddMaterial(mat);

                ulong minIndex = 0;
                int surfaceIndexNumber = 0;

                var xform3d = Matrix3d.Rotation(pce.Rotation, Vector3d.ZAxis, new Point3d())
                    * Matrix3d.Displacement(pce.Location.GetAsVector());

                var _vector = new vimexp.Vector3d()
                {
                    x = orig.X * pce.Scale,
                    y = orig.Y * pce.Scale,
                    z = orig.Z * pce.Scale
                };

                while (minIndex < totalCount)
                {
                    data.topology = vimexp.MeshDesc.TopologyType.Triangles;

                    vimexp.SurfaceDef surface_def = new vimexp.SurfaceDef();
                    // first_face is the index count over three, read before the three points are
                    // added.
                    surface_def.first_face = Indexes.Count / 3;
                    AddPoint(0, 0, 1);
                    AddPoint(0, 0, 2);
                    AddPoint(0, 0, 3);
                    surface_def.face_count = 1;
                    data.surfaces.Add(surface_def);

                    data.sourceFile = pce.ActiveFileName;
                    data.partIndex = surfaceIndexNumber;
                    data.pointCloudSource = vimexp.MeshDesc.PointCloudSource.Ext;

                    minIndex += 64000;
                    surfaceIndexNumber += 1;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs its body only until it succeeds. Indexes is rebuilt as 0, 1, 2, …, one per entry of
        /// Positions, and then CheckFarMesh and CalculateGuid run. The mesh counts as closed only
        /// if indices resulted, so an empty mesh is processed again on the next call. Later calls
        /// on a closed mesh skip the rebuild and still return true while indices exist.
        /// </summary>
        public override bool Close()
        {
            if (!isMeshClose)
            {
                this.Indexes.Clear();

                foreach (var item in this.Positions)
                {
                    this.Indexes.Add((uint)this.Indexes.Count);
                }

                CheckFarMesh(true);
                CalculateGuid();
                isMeshClose = Indexes.Count > 0 ;
            }            

            return Indexes.Count>0;

        }
    }
}
