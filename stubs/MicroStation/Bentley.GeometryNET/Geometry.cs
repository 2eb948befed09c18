// Stand-in for MicroStation CONNECT's Bentley.GeometryNET: points, vectors, ranges, matrices and
// transforms computed for real; only the members the MicroStation plug-in (021) uses.
using System;
using System.Collections.Generic;

namespace Bentley.GeometryNET
{
    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
        public double Magnitude => Math.Sqrt(X * X + Y * Y);
        public static explicit operator DPoint3d(DPoint2d p) => new DPoint3d(p.X, p.Y, 0);
    }

    public struct DPoint3d
    {
        public double X, Y, Z;
        public DPoint3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public DPoint3d(double x, double y) : this(x, y, 0) { }
        public static DPoint3d Zero => new DPoint3d(0, 0, 0);
        public static DPoint3d operator +(DPoint3d a, DVector3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d operator +(DPoint3d a, DPoint3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d operator -(DPoint3d a, DVector3d b) => new DPoint3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DVector3d operator -(DPoint3d a, DPoint3d b) => new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DPoint3d operator *(DPoint3d a, double s) => new DPoint3d(a.X * s, a.Y * s, a.Z * s);
        public double Distance(DPoint3d o) => (this - o).Magnitude;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct DVector3d
    {
        public double X, Y, Z;
        public DVector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public DVector3d(DPoint3d p) : this(p.X, p.Y, p.Z) { }
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static DVector3d UnitX => new DVector3d(1, 0, 0);
        public static DVector3d UnitY => new DVector3d(0, 1, 0);
        public static DVector3d UnitZ => new DVector3d(0, 0, 1);
        public bool NormalizeInPlace()
        {
            double m = Magnitude;
            if (m == 0) return false;
            X /= m; Y /= m; Z /= m;
            return true;
        }
        public DVector3d CrossProduct(DVector3d b) => new DVector3d(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double DotProduct(DVector3d b) => X * b.X + Y * b.Y + Z * b.Z;
        public static DVector3d operator +(DVector3d a, DVector3d b) => new DVector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DVector3d operator -(DVector3d a, DVector3d b) => new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DVector3d operator *(DVector3d a, double s) => new DVector3d(a.X * s, a.Y * s, a.Z * s);
        public static DVector3d operator *(double s, DVector3d a) => a * s;
    }

    public struct DRange3d
    {
        public DPoint3d Low, High;
        public static DRange3d NullRange => new DRange3d
        {
            Low = new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue),
            High = new DPoint3d(double.MinValue, double.MinValue, double.MinValue)
        };
        public bool IsNull => Low.X > High.X || Low.Y > High.Y || Low.Z > High.Z;
        public double XSize => High.X - Low.X;
        public double YSize => High.Y - Low.Y;
        public double ZSize => High.Z - Low.Z;
        public void ExtendBy(DPoint3d p)
        {
            if (IsNull) { Low = p; High = p; return; }
            Low = new DPoint3d(Math.Min(Low.X, p.X), Math.Min(Low.Y, p.Y), Math.Min(Low.Z, p.Z));
            High = new DPoint3d(Math.Max(High.X, p.X), Math.Max(High.Y, p.Y), Math.Max(High.Z, p.Z));
        }
        public static DRange3d FromArray(IEnumerable<DPoint3d> points)
        {
            var r = NullRange;
            foreach (var p in points) r.ExtendBy(p);
            return r;
        }
        public static DRange3d FromPoints(DPoint3d a, DPoint3d b) => FromArray(new[] { a, b });
    }

    /// <summary>Row-major 3x3 matrix.</summary>
    public struct DMatrix3d
    {
        public double RowX_X, RowX_Y, RowX_Z, RowY_X, RowY_Y, RowY_Z, RowZ_X, RowZ_Y, RowZ_Z;
        public DMatrix3d(double xx, double xy, double xz, double yx, double yy, double yz, double zx, double zy, double zz)
        {
            RowX_X = xx; RowX_Y = xy; RowX_Z = xz; RowY_X = yx; RowY_Y = yy; RowY_Z = yz; RowZ_X = zx; RowZ_Y = zy; RowZ_Z = zz;
        }
        public static DMatrix3d Identity => new DMatrix3d(1, 0, 0, 0, 1, 0, 0, 0, 1);
        public DVector3d ColumnX => new DVector3d(RowX_X, RowY_X, RowZ_X);
        public DVector3d ColumnY => new DVector3d(RowX_Y, RowY_Y, RowZ_Y);
        public DVector3d ColumnZ => new DVector3d(RowX_Z, RowY_Z, RowZ_Z);
        public DVector3d RowX => new DVector3d(RowX_X, RowX_Y, RowX_Z);
        public DVector3d RowY => new DVector3d(RowY_X, RowY_Y, RowY_Z);
        public DVector3d RowZ => new DVector3d(RowZ_X, RowZ_Y, RowZ_Z);
        public double Determinant => RowX.DotProduct(RowY.CrossProduct(RowZ));
        /// <summary>Columns are perpendicular unit vectors.</summary>
        public bool IsOrthogonal()
        {
            const double e = 1e-9;
            return Math.Abs(ColumnX.Magnitude - 1) < e && Math.Abs(ColumnY.Magnitude - 1) < e && Math.Abs(ColumnZ.Magnitude - 1) < e
                && Math.Abs(ColumnX.DotProduct(ColumnY)) < e && Math.Abs(ColumnY.DotProduct(ColumnZ)) < e && Math.Abs(ColumnX.DotProduct(ColumnZ)) < e;
        }
        public DVector3d Multiply(DVector3d v) => new DVector3d(RowX.DotProduct(v), RowY.DotProduct(v), RowZ.DotProduct(v));
        public static DMatrix3d operator *(DMatrix3d a, DMatrix3d b) => new DMatrix3d(
            a.RowX.DotProduct(b.ColumnX), a.RowX.DotProduct(b.ColumnY), a.RowX.DotProduct(b.ColumnZ),
            a.RowY.DotProduct(b.ColumnX), a.RowY.DotProduct(b.ColumnY), a.RowY.DotProduct(b.ColumnZ),
            a.RowZ.DotProduct(b.ColumnX), a.RowZ.DotProduct(b.ColumnY), a.RowZ.DotProduct(b.ColumnZ));
    }

    /// <summary>An affine transform: matrix then translation.</summary>
    public struct DTransform3d
    {
        public DMatrix3d Matrix;
        public DVector3d Translation;
        public DTransform3d(DMatrix3d m) { Matrix = m; Translation = new DVector3d(); }
        public DTransform3d(double xx, double xy, double xz, double yx, double yy, double yz, double zx, double zy, double zz) : this(new DMatrix3d(xx, xy, xz, yx, yy, yz, zx, zy, zz)) { }
        public bool IsIdentity()
        {
            var i = DMatrix3d.Identity;
            return Matrix.RowX_X == i.RowX_X && Matrix.RowX_Y == 0 && Matrix.RowX_Z == 0 && Matrix.RowY_X == 0 && Matrix.RowY_Y == 1 && Matrix.RowY_Z == 0
                && Matrix.RowZ_X == 0 && Matrix.RowZ_Y == 0 && Matrix.RowZ_Z == 1 && Translation.Magnitude == 0;
        }
        public DTransform3d(DMatrix3d m, DVector3d t) { Matrix = m; Translation = t; }
        public static DTransform3d Identity => new DTransform3d(DMatrix3d.Identity);
        public DVector3d ColumnX => Matrix.ColumnX;
        public DVector3d ColumnY => Matrix.ColumnY;
        public DVector3d ColumnZ => Matrix.ColumnZ;
        public static DTransform3d FromTranslation(double x, double y, double z) => new DTransform3d(DMatrix3d.Identity, new DVector3d(x, y, z));
        public DPoint3d Multiply(DPoint3d p)
        {
            var v = Matrix.Multiply(new DVector3d(p)) + Translation;
            return new DPoint3d(v.X, v.Y, v.Z);
        }
        public void Multiply(out DPoint3d result, DPoint3d p) { result = Multiply(p); }
        public bool TryInvert(out DTransform3d inverse)
        {
            var m = Matrix;
            double det = m.Determinant;
            if (Math.Abs(det) < 1e-300) { inverse = Identity; return false; }
            var inv = new DMatrix3d(
                (m.RowY_Y * m.RowZ_Z - m.RowY_Z * m.RowZ_Y) / det, (m.RowX_Z * m.RowZ_Y - m.RowX_Y * m.RowZ_Z) / det, (m.RowX_Y * m.RowY_Z - m.RowX_Z * m.RowY_Y) / det,
                (m.RowY_Z * m.RowZ_X - m.RowY_X * m.RowZ_Z) / det, (m.RowX_X * m.RowZ_Z - m.RowX_Z * m.RowZ_X) / det, (m.RowX_Z * m.RowY_X - m.RowX_X * m.RowY_Z) / det,
                (m.RowY_X * m.RowZ_Y - m.RowY_Y * m.RowZ_X) / det, (m.RowX_Y * m.RowZ_X - m.RowX_X * m.RowZ_Y) / det, (m.RowX_X * m.RowY_Y - m.RowX_Y * m.RowY_X) / det);
            inverse = new DTransform3d(inv, inv.Multiply(Translation) * -1);
            return true;
        }
        public static DTransform3d operator *(DTransform3d a, DTransform3d b) =>
            new DTransform3d(a.Matrix * b.Matrix, a.Matrix.Multiply(b.Translation) + a.Translation);
    }

    /// <summary>A closed or open chain of straight segments.</summary>
    public class CurveVector
    {
        public enum BoundaryType { None, Open, Outer, Inner, ParityRegion, UnionRegion }
        public BoundaryType Type { get; }
        public IList<DPoint3d> Points { get; }
        CurveVector(BoundaryType type, IList<DPoint3d> points) { Type = type; Points = points; }
        /// <summary>
        /// forceXYOrientation is ignored, and the points are copied in the order given. The real
        /// CreateLinear can reverse a closed loop so it runs counterclockwise in XY when that flag
        /// is set.
        /// </summary>
        public static CurveVector CreateLinear(IList<DPoint3d> points, BoundaryType type, bool forceXYOrientation) => new CurveVector(type, new List<DPoint3d>(points));
    }

    /// <summary>A profile swept along a vector.</summary>
    public class DgnExtrusionDetail
    {
        public CurveVector BaseCurve { get; }
        public DVector3d ExtrusionVector { get; }
        public bool Capped { get; }
        public DgnExtrusionDetail(CurveVector baseCurve, DVector3d extrusionVector, bool capped) { BaseCurve = baseCurve; ExtrusionVector = extrusionVector; Capped = capped; }
    }

    public class SolidPrimitive
    {
        public DgnExtrusionDetail Extrusion { get; private set; }
        public static SolidPrimitive CreateDgnExtrusion(DgnExtrusionDetail detail) => new SolidPrimitive { Extrusion = detail };
    }
}
