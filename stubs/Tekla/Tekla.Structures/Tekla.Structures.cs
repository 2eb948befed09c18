// Stand-in for the Tekla Structures API assembly Tekla.Structures (no Tekla here): the program
// information and settings, object identifiers, and the 3D geometry types (points, vectors,
// coordinate systems, 4x3 matrices) that the Tekla plug-in calls, computed for real.
using System;

namespace Tekla.Structures
{
    /// <summary>
    /// Stands in for Tekla's program information, advanced options, object identifiers and 3D
    /// geometry, with the geometry computed as described in its own comments; the version is a
    /// fixed string here, while Tekla reports the version of the program that is running.
    /// </summary>
    public static class TeklaStructuresInfo
    {
        public static string GetCurrentProgramVersion() => "2024.0 (stand-in)";
    }

    // Advanced options of the running Tekla; the stand-in holds those that the host sets.
    public static class TeklaStructuresSettings
    {
        public static readonly System.Collections.Generic.Dictionary<string, string> AdvancedOptions = new System.Collections.Generic.Dictionary<string, string>();

        public static bool GetAdvancedOption(string name, ref string value)
        {
            if (!AdvancedOptions.TryGetValue(name, out var v)) return false;
            value = v;
            return true;
        }
    }

    // An object's identity in the model: its number in this model and its GUID.
    public class Identifier
    {
        public int ID;
        public Guid GUID;

        public Identifier() { }
        public Identifier(int id) { ID = id; }

        public override string ToString() => ID.ToString();
    }
}

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public const double Epsilon = 1e-9;
        public double X, Y, Z;

        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point(Point p) : this(p.X, p.Y, p.Z) { }

        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static bool operator ==(Point a, Point b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return Math.Abs(a.X - b.X) < Epsilon && Math.Abs(a.Y - b.Y) < Epsilon && Math.Abs(a.Z - b.Z) < Epsilon;
        }
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object obj) => obj is Point p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000}, {1:0.000}, {2:0.000})", X, Y, Z);
    }

    public class Vector : Point
    {
        public Vector() { }
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public Vector(Point p) : base(p) { }

        public static Vector operator *(Vector v, double d) => new Vector(v.X * d, v.Y * d, v.Z * d);
        public static Vector operator *(double d, Vector v) => v * d;

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double Dot(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public Vector GetNormal()
        {
            var l = GetLength();
            return l == 0 ? new Vector() : new Vector(X / l, Y / l, Z / l);
        }

        public double Normalize()
        {
            var l = GetLength();
            if (l != 0) { X /= l; Y /= l; Z /= l; }
            return l;
        }
    }

    public class CoordinateSystem
    {
        public Point Origin = new Point();
        public Vector AxisX = new Vector(1, 0, 0);
        public Vector AxisY = new Vector(0, 1, 0);

        public CoordinateSystem() { }
        public CoordinateSystem(Point origin, Vector axisX, Vector axisY) { Origin = origin; AxisX = axisX; AxisY = axisY; }
    }

    // Axis-aligned box.
    public class AABB
    {
        public Point MinPoint = new Point();
        public Point MaxPoint = new Point();

        public AABB() { }
        public AABB(Point min, Point max) { MinPoint = min; MaxPoint = max; }

        public bool Collide(AABB o) =>
            MinPoint.X <= o.MaxPoint.X && o.MinPoint.X <= MaxPoint.X &&
            MinPoint.Y <= o.MaxPoint.Y && o.MinPoint.Y <= MaxPoint.Y &&
            MinPoint.Z <= o.MaxPoint.Z && o.MinPoint.Z <= MaxPoint.Z;
    }

    // A 4x3 matrix: rows 0..2 the axes, row 3 the translation; points are row vectors (p * M).
    public class Matrix
    {
        readonly double[,] m = new double[4, 3];

        public Matrix() { m[0, 0] = m[1, 1] = m[2, 2] = 1; }

        public double this[int row, int column]
        {
            get => m[row, column];
            set => m[row, column] = value;
        }

        public Point Transform(Point p) => new Point(
            p.X * m[0, 0] + p.Y * m[1, 0] + p.Z * m[2, 0] + m[3, 0],
            p.X * m[0, 1] + p.Y * m[1, 1] + p.Z * m[2, 1] + m[3, 1],
            p.X * m[0, 2] + p.Y * m[1, 2] + p.Z * m[2, 2] + m[3, 2]);

        public static Point operator *(Matrix a, Point p) => a.Transform(p);

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 3; j++)
                {
                    double s = i == 3 ? b[3, j] : 0;
                    for (int k = 0; k < 3; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }

        // The transpose of the rotation part (the inverse of an orthonormal one), without translation.
        public Matrix GetTranspose()
        {
            var r = new Matrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = m[j, i];
            return r;
        }
    }

    public static class MatrixFactory
    {
        // Local coordinates of the system to global: rows are the unit axes X, Y, Z = X x Y, and the origin.
        public static Matrix FromCoordinateSystem(CoordinateSystem cs)
        {
            var x = new Vector(cs.AxisX).GetNormal();
            var y = new Vector(cs.AxisY).GetNormal();
            var z = x.Cross(y).GetNormal();
            var r = new Matrix();
            Vector[] axes = { x, y, z };
            for (int i = 0; i < 3; i++) { r[i, 0] = axes[i].X; r[i, 1] = axes[i].Y; r[i, 2] = axes[i].Z; }
            r[3, 0] = cs.Origin.X; r[3, 1] = cs.Origin.Y; r[3, 2] = cs.Origin.Z;
            return r;
        }
    }
}
