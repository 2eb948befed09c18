// Stand-in for Revit's API (RevitAPI.dll): triangle meshes, faces, solids and the geometry of an element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MeshTriangle : APIObject
    {
        private readonly XYZ[] _v;
        public MeshTriangle(XYZ a, XYZ b, XYZ c) { _v = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => _v[i];
    }

    /// <summary>A triangle mesh: points and triangles as index triples.</summary>
    public class Mesh : GeometryObject
    {
        public List<XYZ> Vertices { get; } = new List<XYZ>();
        public List<int> Indices { get; } = new List<int>();
        public List<UV> UVs { get; } = new List<UV>();
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public int NumTriangles => Indices.Count / 3;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle(Vertices[Indices[3 * i]], Vertices[Indices[3 * i + 1]], Vertices[Indices[3 * i + 2]]);
        public Mesh Transformed(Transform t)
        {
            var m = new Mesh { MaterialElementId = MaterialElementId };
            m.Vertices.AddRange(Vertices.Select(t.OfPoint)); m.Indices.AddRange(Indices); m.UVs.AddRange(UVs);
            return m;
        }
    }

    public class Edge : GeometryObject
    {
        public Curve AsCurve() => Curve;
        public Curve Curve { get; set; }
        public IList<XYZ> Tessellate() => Curve.Tessellate();
    }

    public class EdgeArray : List<Edge> { }
    public class EdgeArrayArray : List<EdgeArray> { }

    /// <summary>A face given by its triangles (all with the face's material).</summary>
    public abstract class Face : GeometryObject
    {
        public Mesh Mesh { get; set; } = new Mesh();
        public ElementId MaterialElementId { get => Mesh.MaterialElementId; set => Mesh.MaterialElementId = value; }
        public bool IsTwoSided { get; set; }
        public bool OrientationMatchesSurfaceOrientation { get; set; } = true;
        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();
        public Mesh Triangulate() => Mesh;
        /// <summary>
        /// In this stub the level of detail is ignored and the stored mesh always comes back. Revit
        /// tessellates more finely as the value rises.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Mesh;
        public virtual Surface GetSurface() => null;
        public double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Mesh.NumTriangles; i++)
                {
                    var t = Mesh.get_Triangle(i);
                    a += t.get_Vertex(1).Subtract(t.get_Vertex(0)).CrossProduct(t.get_Vertex(2).Subtract(t.get_Vertex(0))).GetLength() / 2;
                }
                return a;
            }
        }
        /// <summary>
        /// Here the box is the lowest and highest model X and Y of the mesh vertices. Revit gives
        /// the bounds of the face's UV parameters.
        /// </summary>
        public BoundingBoxUV GetBoundingBox()
        {
            if (Mesh.Vertices.Count == 0) return new BoundingBoxUV();
            return new BoundingBoxUV(Mesh.Vertices.Min(v => v.X), Mesh.Vertices.Min(v => v.Y), Mesh.Vertices.Max(v => v.X), Mesh.Vertices.Max(v => v.Y));
        }
    }

    public class PlanarFace : Face
    {
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public override Surface GetSurface() => Plane.CreateByNormalAndOrigin(FaceNormal, Origin);
    }

    public class CylindricalFace : Face
    {
        public CylindricalSurface Surface { get; set; } = new CylindricalSurface();
        public XYZ Axis => Surface.Axis;
        public XYZ Origin => Surface.Origin;
        public override Surface GetSurface() => Surface;
    }

    public class FaceArray : List<Face>
    {
        public bool IsEmpty => Count == 0;
        public int Size => Count;
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
        /// <summary>
        /// In this stub Volume is a stored, settable value. Revit computes it from the solid and
        /// offers no setter.
        /// </summary>
        public double Volume { get; set; }
        public double SurfaceArea => Faces.Sum(f => f.Area);
    }

    public class GeometryInstance : GeometryObject
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public ElementId SymbolId { get; set; } = ElementId.InvalidElementId;
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items = new List<GeometryObject>();
        public void Add(GeometryObject o) => _items.Add(o);
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// In this stub every solid face comes back as a PlanarFace that holds only its moved mesh
        /// and two-sidedness. Its normal, origin, edge loops and cylindrical surface are lost,
        /// unlike Revit, which keeps each face's kind.
        /// </summary>
        public GeometryElement GetTransformed(Transform t)
        {
            var g = new GeometryElement();
            foreach (var o in _items)
            {
                if (o is Solid s)
                {
                    var ns = new Solid { Volume = s.Volume };
                    foreach (var f in s.Faces) ns.Faces.Add(new PlanarFace { Mesh = f.Mesh.Transformed(t), IsTwoSided = f.IsTwoSided });
                    g.Add(ns);
                }
                else if (o is Mesh m) g.Add(m.Transformed(t));
                else if (o is GeometryInstance gi) g.Add(new GeometryInstance { Transform = t.Multiply(gi.Transform), SymbolGeometry = gi.SymbolGeometry });
                else g.Add(o);
            }
            return g;
        }
    }

    public class Options : APIObject
    {
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class TessellatedFace : APIObject
    {
        public IList<IList<XYZ>> Loops { get; }
        public ElementId MaterialId { get; }
        public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId) { Loops = loops; MaterialId = materialId; }
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    /// <summary>Builds a mesh from planar polygon faces (each polygon fanned into triangles).</summary>
    public class TessellatedShapeBuilder : APIObject
    {
        private readonly List<TessellatedFace> _faces = new List<TessellatedFace>();
        private TessellatedShapeBuilderResult _result;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public void OpenConnectedFaceSet(bool isSolid) { }
        public void CloseConnectedFaceSet() { }
        public void AddFace(TessellatedFace face) => _faces.Add(face);
        /// <summary>
        /// In this stub Target and Fallback are ignored, and the result is always one Mesh without
        /// face materials. Revit builds a Solid when the target asks for one and the faces close.
        /// </summary>
        public void Build()
        {
            var m = new Mesh();
            foreach (var f in _faces)
                foreach (var loop in f.Loops)
                {
                    int b = m.Vertices.Count;
                    m.Vertices.AddRange(loop);
                    for (int i = 1; i + 1 < loop.Count; i++) { m.Indices.Add(b); m.Indices.Add(b + i); m.Indices.Add(b + i + 1); }
                }
            _result = new TessellatedShapeBuilderResult(new List<GeometryObject> { m });
        }
        public TessellatedShapeBuilderResult GetBuildResult() => _result;
    }

    public class TessellatedShapeBuilderResult : APIObject
    {
        private readonly IList<GeometryObject> _objects;
        public TessellatedShapeBuilderResult(IList<GeometryObject> objects) { _objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects;
    }

    public class PolymeshFacet : APIObject
    {
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
    }

    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    /// <summary>The mesh that the host hands to an export context (OnPolymesh), in the current instance's space.</summary>
    public class PolymeshTopology : APIObject
    {
        private readonly List<XYZ> _points;
        private readonly List<PolymeshFacet> _facets = new List<PolymeshFacet>();
        private readonly List<UV> _uvs;
        private readonly List<XYZ> _normals = new List<XYZ>();
        public PolymeshTopology(Mesh m)
        {
            _points = new List<XYZ>(m.Vertices);
            for (int i = 0; i + 2 < m.Indices.Count; i += 3)
            {
                _facets.Add(new PolymeshFacet(m.Indices[i], m.Indices[i + 1], m.Indices[i + 2]));
                var a = m.Vertices[m.Indices[i]];
                _normals.Add(m.Vertices[m.Indices[i + 1]].Subtract(a).CrossProduct(m.Vertices[m.Indices[i + 2]].Subtract(a)).Normalize());
            }
            _uvs = m.UVs.Count == m.Vertices.Count ? new List<UV>(m.UVs) : m.Vertices.Select(v => new UV(v.X, v.Y)).ToList();
        }
        public int NumberOfPoints => _points.Count;
        public int NumberOfFacets => _facets.Count;
        public int NumberOfUVs => _uvs.Count;
        public int NumberOfNormals => _normals.Count;
        /// <summary>
        /// This stub always reports one normal per facet. Revit reports whichever distribution the
        /// mesh has.
        /// </summary>
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnEachFacet;
        public XYZ GetPoint(int i) => _points[i];
        public UV GetUV(int i) => _uvs[i];
        public XYZ GetNormal(int i) => _normals[i];
        public PolymeshFacet GetFacet(int i) => _facets[i];
        public IList<XYZ> GetPoints() => _points;
        public IList<UV> GetUVs() => _uvs;
        public IList<XYZ> GetNormals() => _normals;
        public IList<PolymeshFacet> GetFacets() => _facets;
    }
}
