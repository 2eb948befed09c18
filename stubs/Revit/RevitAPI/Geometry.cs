// Stand-in for Revit's API (RevitAPI.dll): points, vectors, transforms and boxes, computed for real.
// Lengths are in Revit's internal unit, feet.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// IsReadOnly is always false in this stub, while Revit reports true for objects it hands out
    /// as read-only.
    /// </summary>
    public class APIObject : IDisposable
    {
        public virtual bool IsReadOnly => false;
        public virtual void Dispose() { }
    }

    public class XYZ
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        /// <summary>
        /// Any index other than 0 or 1 returns Z, so 5 or -1 both give Z. Revit's indexer throws
        /// for indexes outside 0 to 2.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
        public XYZ Divide(double k) => new XYZ(X / k, Y / k, Z / k);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? new XYZ(0, 0, 0) : Divide(l); }
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public double AngleTo(XYZ o)
        {
            var d = GetLength() * o.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d)));
        }
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tol) => Math.Abs(X - o.X) <= tol && Math.Abs(Y - o.Y) <= tol && Math.Abs(Z - o.Z) <= tol;
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
        public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
        public static XYZ operator /(XYZ a, double k) => a.Divide(k);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public static UV Zero => new UV(0, 0);
        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double k) => new UV(U * k, V * k);
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator *(UV a, double k) => a.Multiply(k);
        public static UV operator /(UV a, double k) => new UV(a.U / k, a.V / k);
    }

    /// <summary>An affine transform: p' = Origin + x BasisX + y BasisY + z BasisZ.</summary>
    public class Transform : APIObject
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        private Transform() { }
        public Transform(Transform t) { Origin = t.Origin; BasisX = t.BasisX; BasisY = t.BasisY; BasisZ = t.BasisZ; }
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var a = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            XYZ Rot(XYZ v) => v.Multiply(c).Add(a.CrossProduct(v).Multiply(s)).Add(a.Multiply(a.DotProduct(v) * t));
            var r = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
            r.Origin = point.Subtract(r.OfVector(point));
            return r;
        }
        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Ref(XYZ v) => v.Subtract(n.Multiply(2 * n.DotProduct(v)));
            var r = new Transform { BasisX = Ref(XYZ.BasisX), BasisY = Ref(XYZ.BasisY), BasisZ = Ref(XYZ.BasisZ) };
            r.Origin = plane.Origin.Subtract(r.OfVector(plane.Origin));
            return r;
        }
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public double Scale => Math.Pow(Math.Abs(Determinant), 1.0 / 3.0);
        public bool IsIdentity => AlmostEqual(Identity);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
        /// <summary>this * right: applies right first.</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Origin = OfPoint(right.Origin)
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform ScaleBasis(double k) => new Transform { Origin = Origin, BasisX = BasisX.Multiply(k), BasisY = BasisY.Multiply(k), BasisZ = BasisZ.Multiply(k) };
        public Transform ScaleBasisAndOrigin(double k) => new Transform { Origin = Origin.Multiply(k), BasisX = BasisX.Multiply(k), BasisY = BasisY.Multiply(k), BasisZ = BasisZ.Multiply(k) };
        public Transform Inverse
        {
            get
            {
                // rows of the inverse 3x3 are the cross products divided by the determinant
                var d = Determinant;
                var r0 = BasisY.CrossProduct(BasisZ).Divide(d);
                var r1 = BasisZ.CrossProduct(BasisX).Divide(d);
                var r2 = BasisX.CrossProduct(BasisY).Divide(d);
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Both getters ignore dim and always return true, and there is no setter. Revit's box
        /// stores an enabled flag for each dimension.
        /// </summary>
        public bool get_MinEnabled(int dim) => true;
        public bool get_MaxEnabled(int dim) => true;
    }

    public class BoundingBoxUV : APIObject
    {
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    }

    public class Outline : APIObject
    {
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public bool Contains(XYZ p, double tol) =>
            p.X >= MinimumPoint.X - tol && p.Y >= MinimumPoint.Y - tol && p.Z >= MinimumPoint.Z - tol &&
            p.X <= MaximumPoint.X + tol && p.Y <= MaximumPoint.Y + tol && p.Z <= MaximumPoint.Z + tol;
    }

    public abstract class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Fixed at true for every object, whereas Revit reports whether the object is element
        /// geometry.
        /// </summary>
        public bool IsElementGeometry => true;
    }

    public abstract class Surface : APIObject { }

    public class Plane : Surface
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
    }

    public class CylindricalSurface : Surface
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ Axis { get; set; } = XYZ.BasisZ;
        public XYZ XDir { get; set; } = XYZ.BasisX;
        public XYZ YDir { get; set; } = XYZ.BasisY;
        public double Radius { get; set; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int i);
        public virtual bool IsCyclic => false;
        public virtual bool IsBound => true;
        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public virtual System.Collections.Generic.IList<XYZ> Tessellate() => new System.Collections.Generic.List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        /// <summary>
        /// Every curve, arcs included, comes back as a Line through the two transformed end points.
        /// An arc transformed this way loses its curvature, while Revit keeps the curve's type.
        /// </summary>
        public virtual Curve CreateTransformed(Transform t) => Line.CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));
    }

    public class Line : Curve
    {
        private XYZ _p0, _p1;
        /// <summary>
        /// No length check is made, so equal end points give a zero-length line. Revit throws when
        /// the curve is shorter than its short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ p0, XYZ p1) => new Line { _p0 = p0, _p1 = p1 };
        public override XYZ GetEndPoint(int i) => i == 0 ? _p0 : _p1;
        public XYZ Direction => _p1.Subtract(_p0).Normalize();
        public XYZ Origin => _p0;
    }

    public class Arc : Curve
    {
        public XYZ Center { get; set; } = XYZ.Zero;
        public double Radius { get; set; }
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public XYZ XDirection { get; set; } = XYZ.BasisX;
        public XYZ YDirection { get; set; } = XYZ.BasisY;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;
        public override bool IsCyclic => true;
        XYZ At(double a) => Center.Add(XDirection.Multiply(Radius * Math.Cos(a))).Add(YDirection.Multiply(Radius * Math.Sin(a)));
        public override XYZ GetEndPoint(int i) => At(i == 0 ? StartAngle : EndAngle);
        public override double Length => Radius * (EndAngle - StartAngle);
        public override System.Collections.Generic.IList<XYZ> Tessellate()
        {
            var l = new System.Collections.Generic.List<XYZ>();
            // This stub always returns 17 evenly spaced points, at i/16 of the angle range. Revit
            // chooses the point count from its tessellation tolerance.
            for (int i = 0; i <= 16; i++) l.Add(At(StartAngle + (EndAngle - StartAngle) * i / 16));
            return l;
        }
    }

    /// <summary>
    /// Adding curves here checks nothing, whereas Revit's CurveLoop.Append throws when a curve does
    /// not join the end of the loop.
    /// </summary>
    public class CurveLoop : System.Collections.Generic.List<Curve> { }

    public class PolyLine : GeometryObject
    {
        private readonly System.Collections.Generic.List<XYZ> _pts;
        public PolyLine(System.Collections.Generic.IEnumerable<XYZ> pts) { _pts = new System.Collections.Generic.List<XYZ>(pts); }
        public System.Collections.Generic.IList<XYZ> GetCoordinates() => _pts;
    }

    public class Point : GeometryObject
    {
        public XYZ Coord { get; set; }
    }
}
