// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry (acdbmgd): points, vectors and matrices that compute
// for real, as the AutoCAD plug-in (029) uses them.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Point3d Add(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);
        public Point3d Subtract(Vector3d v) => new Point3d(X - v.X, Y - v.Y, Z - v.Z);
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point3d TransformBy(Matrix3d m) => m * this;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);
        public static Point3d operator -(Point3d p, Vector3d v) => p.Subtract(v);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => p.MultiplyBy(s);
        public static Point3d operator *(double s, Point3d p) => p.MultiplyBy(s);
        public static Point3d operator /(Point3d p, double s) => p.DivideBy(s);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p.X, p.Y, p.Z, 1);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool IsEqualTo(Point3d p) => DistanceTo(p) < 1e-10;
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13;
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => Length < 1e-10;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : DivideBy(l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d MultiplyBy(double s) => new Vector3d(X * s, Y * s, Z * s);
        public Vector3d DivideBy(double s) => new Vector3d(X / s, Y / s, Z / s);
        public Vector3d Add(Vector3d v) => new Vector3d(X + v.X, Y + v.Y, Z + v.Z);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) { var p = m.Apply(X, Y, Z, 0); return new Vector3d(p.X, p.Y, p.Z); }
        /// <summary>A unit vector at right angles to this one (the arbitrary-axis choice of the DXF format).</summary>
        public Vector3d GetPerpendicularVector()
        {
            var n = GetNormal();
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis.CrossProduct(n) : ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => a.Add(b);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double s) => a.MultiplyBy(s);
        public static Vector3d operator *(double s, Vector3d a) => a.MultiplyBy(s);
        public static Vector3d operator /(Vector3d a, double s) => a.DivideBy(s);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => v.TransformBy(m);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13;
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct CoordinateSystem3d
    {
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
        public CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y) { Origin = origin; Xaxis = x; Yaxis = y; Zaxis = x.CrossProduct(y); }
    }

    /// <summary>A 4x4 transform, row-major; points are columns (p' = M p), as AutoCAD's Matrix3d.</summary>
    public struct Matrix3d
    {
        readonly double[] m;
        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected");
            m = (double[])data.Clone();
        }
        double[] E => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public double this[int row, int column] => E[row * 4 + column];
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double[] ToArray() => (double[])E.Clone();
        public Vector3d Translation => new Vector3d(E[3], E[7], E[11]);
        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(new Point3d(E[3], E[7], E[11]), new Vector3d(E[0], E[4], E[8]), new Vector3d(E[1], E[5], E[9]));

        internal Point3d Apply(double x, double y, double z, double w)
        {
            var e = E;
            return new Point3d(e[0] * x + e[1] * y + e[2] * z + e[3] * w, e[4] * x + e[5] * y + e[6] * z + e[7] * w, e[8] * x + e[9] * y + e[10] * z + e[11] * w);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.E, y = b.E, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        /// <summary>leftSide * this.</summary>
        public Matrix3d PreMultiplyBy(Matrix3d leftSide) => leftSide * this;
        public Matrix3d PostMultiplyBy(Matrix3d rightSide) => this * rightSide;

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 });

        /// <summary>Rotation by angle (radians, right-handed) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[] {
                t * u.X * u.X + c,       t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c,       t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,       0,
                0, 0, 0, 1 });
            return Displacement(center.GetAsVector()) * r * Displacement(center.GetAsVector().Negate());
        }

        /// <summary>Maps the plane's own coordinates (origin at the world origin, Z along normal) to world.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = z.GetPerpendicularVector();
            var y = z.CrossProduct(x);
            return new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
        }

        public static Matrix3d PlaneToWorld(Plane plane) => Displacement(plane.PointOnPlane.GetAsVector()) * PlaneToWorld(plane.Normal);
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

        public Matrix3d Inverse()
        {
            var a = E;
            var inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0) throw new InvalidOperationException("singular matrix");
            for (int i = 0; i < 16; i++) inv[i] /= det;
            return new Matrix3d(inv);
        }
        public override string ToString() => string.Join(",", E);
    }

    /// <summary>
    /// An empty struct in this stub, unlike AutoCAD's Matrix2d, which holds a 3x3 matrix for 2D
    /// transforms and has methods to build and combine them.
    /// </summary>
    public struct Matrix2d { }

    public class Plane
    {
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
    }

    public class Line3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Line3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class Vector3dCollection : List<Vector3d> { }
    /// <summary>
    /// Any object can go into this stub's list, while AutoCAD's Curve2dCollection holds only
    /// Curve2d items.
    /// </summary>
    public class Curve2dCollection : List<object> { }
}

namespace Autodesk.AutoCAD.Geometry
{
    public class IntegerCollection : List<int> { }
}
