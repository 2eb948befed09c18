// Stand-in for Navisworks' .NET geometry types (Autodesk.Navisworks.Api): points, vectors, rotations
// (unit quaternions), linear 3x3 matrices and affine transforms, bounding boxes; computed for real.
using System;

namespace Autodesk.Navisworks.Api
{
    public class Vector3D
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3D() { }
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Dot(Vector3D v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3D Cross(Vector3D v) => new Vector3D(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public UnitVector3D Normalize() => new UnitVector3D(X, Y, Z);
        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator *(Vector3D a, double s) => new Vector3D(a.X * s, a.Y * s, a.Z * s);
        public static Vector3D operator *(double s, Vector3D a) => a * s;
        public static Vector3D operator /(Vector3D a, double s) => new Vector3D(a.X / s, a.Y / s, a.Z / s);
        public bool TolerantEquals(Vector3D v) => Math.Abs(X - v.X) < 1e-9 && Math.Abs(Y - v.Y) < 1e-9 && Math.Abs(Z - v.Z) < 1e-9;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UnitVector3D : Vector3D
    {
        public UnitVector3D(double x, double y, double z) : base(Norm(x, y, z, 0), Norm(x, y, z, 1), Norm(x, y, z, 2)) { }
        static double Norm(double x, double y, double z, int i)
        {
            var l = Math.Sqrt(x * x + y * y + z * z);
            return (i == 0 ? x : i == 1 ? y : z) / l;
        }
        public static UnitVector3D UnitX => new UnitVector3D(1, 0, 0);
        public static UnitVector3D UnitY => new UnitVector3D(0, 1, 0);
        public static UnitVector3D UnitZ => new UnitVector3D(0, 0, 1);
    }

    public class Point3D
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3D ToVector3D() => new Vector3D(X, Y, Z);
        public Vector3D Subtract(Point3D p) => new Vector3D(X - p.X, Y - p.Y, Z - p.Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>A rotation as the unit quaternion (A, B, C) + D.</summary>
    public class Rotation3D
    {
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
        public Rotation3D() : this(0, 0, 0, 1) { }
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public Rotation3D(UnitVector3D axis, double angle)
        {
            var s = Math.Sin(angle / 2);
            A = axis.X * s; B = axis.Y * s; C = axis.Z * s; D = Math.Cos(angle / 2);
        }
        /// <summary>The shortest-arc rotation that turns <paramref name="from"/> into <paramref name="to"/>.</summary>
        public Rotation3D(UnitVector3D from, UnitVector3D to)
        {
            var axis = from.Cross(to);
            var d = Math.Max(-1, Math.Min(1, from.Dot(to)));
            if (axis.Length < 1e-12)
            {
                if (d > 0) { D = 1; return; }
                axis = Math.Abs(from.X) < 0.9 ? from.Cross(UnitVector3D.UnitX) : from.Cross(UnitVector3D.UnitY);
            }
            var r = new Rotation3D(axis.Normalize(), Math.Acos(d));
            A = r.A; B = r.B; C = r.C; D = r.D;
        }
        public bool IsIdentity() => Math.Abs(A) < 1e-12 && Math.Abs(B) < 1e-12 && Math.Abs(C) < 1e-12;
        public Rotation3D Normalize()
        {
            var l = Math.Sqrt(A * A + B * B + C * C + D * D);
            return new Rotation3D(A / l, B / l, C / l, D / l);
        }
        public Rotation3D Invert() => new Rotation3D(-A, -B, -C, D);
        public static Rotation3D operator *(Rotation3D p, Rotation3D q) => new Rotation3D(
            p.D * q.A + p.A * q.D + p.B * q.C - p.C * q.B,
            p.D * q.B - p.A * q.C + p.B * q.D + p.C * q.A,
            p.D * q.C + p.A * q.B - p.B * q.A + p.C * q.D,
            p.D * q.D - p.A * q.A - p.B * q.B - p.C * q.C);
        /// <summary>Rotation about X by a, then Y by b, then Z by c.</summary>
        public static Rotation3D CreateFromEulerAngles(double a, double b, double c)
            => new Rotation3D(UnitVector3D.UnitZ, c) * new Rotation3D(UnitVector3D.UnitY, b) * new Rotation3D(UnitVector3D.UnitX, a);
        public Matrix3 ToMatrix3()
        {
            double x = A, y = B, z = C, w = D;
            return new Matrix3(1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
                               2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
                               2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y));
        }
        public bool TolerantEquals(Rotation3D r) => Math.Abs(Math.Abs(A * r.A + B * r.B + C * r.C + D * r.D) - 1) < 1e-9;
        public override string ToString() => $"({A}, {B}, {C}, {D})";
    }

    /// <summary>A row-major 3x3 matrix; it maps column vectors (v' = M v).</summary>
    public class Matrix3
    {
        readonly double[] m = new double[9];
        public Matrix3() { m[0] = m[4] = m[8] = 1; }
        public Matrix3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
        {
            m[0] = m00; m[1] = m01; m[2] = m02; m[3] = m10; m[4] = m11; m[5] = m12; m[6] = m20; m[7] = m21; m[8] = m22;
        }
        public double Get(int row, int column) => m[row * 3 + column];
        public Vector3D Apply(Vector3D v) => new Vector3D(
            m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[3] * v.X + m[4] * v.Y + m[5] * v.Z, m[6] * v.X + m[7] * v.Y + m[8] * v.Z);
        public Matrix3 Transposed() => new Matrix3(m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8]);
        public static Matrix3 operator *(Matrix3 a, Matrix3 b)
        {
            var r = new Matrix3();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r.m[i * 3 + j] = a.Get(i, 0) * b.Get(0, j) + a.Get(i, 1) * b.Get(1, j) + a.Get(i, 2) * b.Get(2, j);
            return r;
        }
    }

    /// <summary>Scale and rotation of a transform.</summary>
    public class TransformFactors
    {
        public Vector3D Scale { get; }
        public Rotation3D Rotation { get; }
        public Vector3D Translation { get; }
        public TransformFactors(Vector3D scale, Rotation3D rotation, Vector3D translation) { Scale = scale; Rotation = rotation; Translation = translation; }
        public override string ToString() => $"scale {Scale} rotation {Rotation} translation {Translation}";
    }

    /// <summary>An affine transform, p' = p Linear + Translation for row vectors p (the host's layout): scale, then
    /// rotation, then translation.</summary>
    public class Transform3D
    {
        readonly Matrix3 lin; // the same map for column vectors: p' = lin p
        public Matrix3 Linear => lin.Transposed();
        public Vector3D Translation { get; }
        readonly TransformFactors factors;
        public Transform3D() : this(new Rotation3D(), new Vector3D(0, 0, 0)) { }
        public Transform3D(Rotation3D rotation, Vector3D translation) : this(rotation, new Vector3D(1, 1, 1), translation) { }
        public Transform3D(Rotation3D rotation, Vector3D scale, Vector3D translation)
        {
            var r = rotation.ToMatrix3();
            lin = r * new Matrix3(scale.X, 0, 0, 0, scale.Y, 0, 0, 0, scale.Z);
            Translation = translation;
            factors = new TransformFactors(scale, rotation, translation);
        }
        public Transform3D(Rotation3D rotation) : this(rotation, new Vector3D(0, 0, 0)) { }
        Transform3D(Matrix3 linear, Vector3D translation, TransformFactors f) { lin = linear; Translation = translation; factors = f; }
        public static Transform3D Identity => new Transform3D();
        /// <summary>
        /// This stub returns the factors passed to the constructor, or the ones Multiply combined
        /// component by component. Navisworks factors the transform's own matrix instead.
        /// </summary>
        public TransformFactors Factor() => factors;
        public bool IsIdentity => factors.Rotation.IsIdentity() && factors.Scale.TolerantEquals(new Vector3D(1, 1, 1)) && Translation.Length < 1e-12;
        public Point3D Apply(Point3D p)
        {
            var v = lin.Apply(p.ToVector3D()) + Translation;
            return new Point3D(v.X, v.Y, v.Z);
        }
        /// <summary>This transform applied after <paramref name="first"/>.</summary>
        public static Transform3D Multiply(Transform3D first, Transform3D second)
            => new Transform3D(second.lin * first.lin, second.lin.Apply(first.Translation) + second.Translation,
                new TransformFactors(new Vector3D(first.factors.Scale.X * second.factors.Scale.X, first.factors.Scale.Y * second.factors.Scale.Y, first.factors.Scale.Z * second.factors.Scale.Z),
                    second.factors.Rotation * first.factors.Rotation, second.lin.Apply(first.Translation) + second.Translation));
        public bool TolerantEquals(Transform3D t)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Math.Abs(Linear.Get(i, j) - t.Linear.Get(i, j)) > 1e-9) return false;
            return Translation.TolerantEquals(t.Translation);
        }
    }

    public class BoundingBox3D
    {
        public Point3D Min { get; }
        public Point3D Max { get; }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public bool IsEmpty => Min.X > Max.X;
        public double Volume => IsEmpty ? 0 : (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
        public Vector3D Size => IsEmpty ? new Vector3D(0, 0, 0) : Max.ToVector3D() - Min.ToVector3D();
        public static BoundingBox3D Empty => new BoundingBox3D(new Point3D(double.MaxValue, double.MaxValue, double.MaxValue), new Point3D(double.MinValue, double.MinValue, double.MinValue));
        public BoundingBox3D Extend(Point3D p) => new BoundingBox3D(new Point3D(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)), new Point3D(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)));
        public BoundingBox3D Extend(BoundingBox3D b) => b.IsEmpty ? this : Extend(b.Min).Extend(b.Max);
    }

    public class Color
    {
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public static Color White => new Color(1, 1, 1);
    }
}
