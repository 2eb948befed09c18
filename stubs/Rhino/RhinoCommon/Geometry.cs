// Stand-in for RhinoCommon (see Rhino.cs): the geometry types. Transforms are 4x4 matrices computed
// for real; a Brep is a set of planar faces, and meshing it gives one mesh per face, as Rhino meshes
// each Brep face apart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>
        /// Scales the vector to length 1; false (unchanged) for a zero vector.
        /// </summary>
        public bool Unitize()
        {
            var length = Length;
            if (length == 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    }

    public struct ComponentIndex
    {
        public int Index;
        public ComponentIndex(int index) { Index = index; }
    }

    /// <summary>
    /// A 4x4 matrix acting on column vectors: a point p goes to M * p, the translation is in the fourth column.
    /// </summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>
        /// Rotation by angleRadians (counter-clockwise looking down the axis) about the axis through center.
        /// </summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t1 = 1 - c;
            var r = Identity;
            r.M00 = c + a.X * a.X * t1; r.M01 = a.X * a.Y * t1 - a.Z * s; r.M02 = a.X * a.Z * t1 + a.Y * s;
            r.M10 = a.Y * a.X * t1 + a.Z * s; r.M11 = c + a.Y * a.Y * t1; r.M12 = a.Y * a.Z * t1 - a.X * s;
            r.M20 = a.Z * a.X * t1 - a.Y * s; r.M21 = a.Z * a.Y * t1 + a.X * s; r.M22 = c + a.Z * a.Z * t1;
            var toOrigin = Translation(new Vector3d(-rotationCenter.X, -rotationCenter.Y, -rotationCenter.Z));
            var back = Translation(new Vector3d(rotationCenter.X, rotationCenter.Y, rotationCenter.Z));
            return back * r * toOrigin;
        }

        double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
                }
            }
        }

        /// <summary>
        /// a * b applies b first, then a.
        /// </summary>
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m[i * 4 + j] += a[i, k] * b[k, j];
            return new Transform
            {
                M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
                M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
            };
        }
    }

    public enum MeshType { Default, Render, Analysis, Preview, Any }

    /// <summary>
    /// Meshing settings. The stand-in's Breps have planar faces, which mesh exactly whatever the settings.
    /// </summary>
    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public abstract class GeometryBase
    {
        /// <summary>
        /// A whole object is no component of another: index -1.
        /// </summary>
        public ComponentIndex ComponentIndex() => new ComponentIndex(-1);
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        /// <summary>
        /// A triangle repeats its third corner as the fourth.
        /// </summary>
        public bool IsTriangle => C == D;
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        /// <summary>
        /// One mesh per Brep face: the face's corners, one triangle or quad, and the corners' surface
        /// parameters (0..1 along the first and the last edge) as texture coordinates.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            return brep.Faces.Select(corners =>
            {
                var mesh = new Mesh();
                foreach (var p in corners)
                    mesh.Vertices.Add(p.X, p.Y, p.Z);
                if (corners.Length == 3) mesh.Faces.AddFace(0, 1, 2);
                else mesh.Faces.AddFace(0, 1, 2, 3);
                mesh.TextureCoordinates.Add(0, 0);
                mesh.TextureCoordinates.Add(1, 0);
                mesh.TextureCoordinates.Add(1, 1);
                if (corners.Length == 4) mesh.TextureCoordinates.Add(0, 1);
                return mesh;
            }).ToArray();
        }
    }

    public class MeshVertexList
    {
        readonly List<Point3f> points = new List<Point3f>();
        public int Add(double x, double y, double z) { points.Add(new Point3f((float)x, (float)y, (float)z)); return points.Count - 1; }
        public Point3f[] ToPoint3fArray() => points.ToArray();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> faces = new List<MeshFace>();
        public int AddFace(int a, int b, int c) { faces.Add(new MeshFace(a, b, c)); return faces.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { faces.Add(new MeshFace(a, b, c, d)); return faces.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList
    {
        readonly List<Point2f> uvs = new List<Point2f>();
        public int Count => uvs.Count;
        public Point2f this[int index] => uvs[index];
        public int Add(double s, double t) { uvs.Add(new Point2f((float)s, (float)t)); return uvs.Count - 1; }
    }

    /// <summary>
    /// A boundary representation made of planar faces, each given by its 3 or 4 corners.
    /// </summary>
    public class Brep : GeometryBase
    {
        internal readonly List<Point3d[]> Faces = new List<Point3d[]>();

        /// <summary>
        /// The six faces of the box, each with its corners counter-clockwise seen from outside.
        /// </summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d P(int x, int y, int z) => new Point3d(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z);
            var brep = new Brep();
            brep.Faces.Add(new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) });
            brep.Faces.Add(new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) });
            brep.Faces.Add(new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) });
            brep.Faces.Add(new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) });
            brep.Faces.Add(new[] { P(1, 1, 0), P(0, 1, 0), P(0, 1, 1), P(1, 1, 1) });
            brep.Faces.Add(new[] { P(0, 1, 0), P(0, 0, 0), P(0, 0, 1), P(0, 1, 1) });
            return brep;
        }
    }

    /// <summary>
    /// An extruded profile. No host code here makes one, so it has no render mesh.
    /// </summary>
    public class Extrusion : GeometryBase
    {
        public Mesh GetMesh(MeshType meshType) => null;
    }
}
