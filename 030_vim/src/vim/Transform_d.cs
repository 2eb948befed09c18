// New in the build: written from its callers (the Transform_d users of 030 and the other parts).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Affine transform in double precision: a point p maps to Orig + p.x * BasisX + p.y * BasisY + p.z * BasisZ.
    /// Protobuf message: BasisX = 1, BasisY = 2, BasisZ = 3, Orig = 4, each a length-delimited Vector3d.
    /// </summary>
    public class Transform_d
    {
        public Vector3d BasisX { get; set; }
        public Vector3d BasisY { get; set; }
        public Vector3d BasisZ { get; set; }
        /// <summary>
        /// A field, so that callers can set one coordinate (t.Orig.y = ...).
        /// </summary>
        public Vector3d Orig;

        public Transform_d()
        {
        }

        public Transform_d(Transform_d other)
        {
            BasisX = other.BasisX;
            BasisY = other.BasisY;
            BasisZ = other.BasisZ;
            Orig = other.Orig;
        }

        /// <summary>
        /// Rows 1-3 of the matrix are the bases, row 4 the origin (see ToMatrix4).
        /// </summary>
        public Transform_d(ralveto.Matrix4 m)
        {
            BasisX = new Vector3d(m._11, m._12, m._13);
            BasisY = new Vector3d(m._21, m._22, m._23);
            BasisZ = new Vector3d(m._31, m._32, m._33);
            Orig = new Vector3d(m._41, m._42, m._43);
        }

        /// <summary>
        /// As Transform_d(m) for a whole (absolute) transform; orthoNormalized makes the bases unit length.
        /// </summary>
        public Transform_d(ralveto.Matrix4 m, bool absolute, bool orthoNormalized) : this(m)
        {
            if (orthoNormalized)
            {
                BasisX = Unit(BasisX);
                BasisY = Unit(BasisY);
                BasisZ = Unit(BasisZ);
            }
        }

        static Vector3d Unit(Vector3d v)
        {
            double l = System.Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            return l == 0 ? v : new Vector3d(v.x / l, v.y / l, v.z / l);
        }

        /// <summary>
        /// The bases are the unit axes and the origin is zero (exactly, as CreateIdentity makes them).
        /// </summary>
        public bool IsIdentity =>
            BasisX.x == 1 && BasisX.y == 0 && BasisX.z == 0 &&
            BasisY.x == 0 && BasisY.y == 1 && BasisY.z == 0 &&
            BasisZ.x == 0 && BasisZ.y == 0 && BasisZ.z == 1 &&
            Orig.x == 0 && Orig.y == 0 && Orig.z == 0;

        public static Transform_d CreateIdentity()
        {
            return new Transform_d
            {
                BasisX = new Vector3d(1, 0, 0),
                BasisY = new Vector3d(0, 1, 0),
                BasisZ = new Vector3d(0, 0, 1),
                Orig = new Vector3d(0, 0, 0)
            };
        }

        public static Transform_d CreateTranslation(double x, double y, double z)
        {
            var t = CreateIdentity();
            t.Orig = new Vector3d(x, y, z);
            return t;
        }

        /// <summary>
        /// Rotation of angle radians about the unit axis (x, y, z); for example axis (0,0,1) at pi/2 gives
        /// BasisX (0,-1,0), BasisY (1,0,0) and BasisZ (0,0,1).
        /// </summary>
        public static Transform_d FromAxisAngle(double x, double y, double z, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double t = 1 - cos;

            double xy = x * y * t;
            double xz = x * z * t;
            double yz = y * z * t;

            return new Transform_d
            {
                BasisX = new Vector3d { x = x * x * t + cos, y = xy - z * sin, z = xz + y * sin },
                BasisY = new Vector3d { x = xy + z * sin, y = y * y * t + cos, z = yz - x * sin },
                BasisZ = new Vector3d { x = xz - y * sin, y = yz + x * sin, z = z * z * t + cos },
                Orig = new Vector3d(0, 0, 0)
            };
        }

        /// <summary>
        /// The same motion in CAD (BCF, Navis) axes: C * this * C^-1 with C = Vector3d.ConvertToNavis, so a
        /// point converted with ConvertToNavis and then transformed lands where the viewer-axes transform puts it.
        /// </summary>
        public Transform_d ConvertViewerToCadCS()
        {
            return new Transform_d
            {
                BasisX = Vector3d.ConvertToNavis(-BasisX),
                BasisY = Vector3d.ConvertToNavis(-BasisZ),
                BasisZ = Vector3d.ConvertToNavis(BasisY),
                Orig = Vector3d.ConvertToNavis(Orig)
            };
        }

        /// <summary>
        /// The inverse of ConvertViewerToCadCS: V * this * V^-1 with V = Vector3d.ConvertToViewer.
        /// </summary>
        public Transform_d ConvertCADToViewerCS()
        {
            return new Transform_d
            {
                BasisX = Vector3d.ConvertToViewer(-BasisX),
                BasisY = Vector3d.ConvertToViewer(BasisZ),
                BasisZ = Vector3d.ConvertToViewer(-BasisY),
                Orig = Vector3d.ConvertToViewer(Orig)
            };
        }

        public ralveto.Matrix4 ToMatrix4()
        {
            return new ralveto.Matrix4
            {
                _11 = BasisX.x, _12 = BasisX.y, _13 = BasisX.z, _14 = 0,
                _21 = BasisY.x, _22 = BasisY.y, _23 = BasisY.z, _24 = 0,
                _31 = BasisZ.x, _32 = BasisZ.y, _33 = BasisZ.z, _34 = 0,
                _41 = Orig.x, _42 = Orig.y, _43 = Orig.z, _44 = 1
            };
        }

        public Vector3d TransformVector(Vector3d v)
        {
            return new Vector3d(
                v.x * BasisX.x + v.y * BasisY.x + v.z * BasisZ.x,
                v.x * BasisX.y + v.y * BasisY.y + v.z * BasisZ.y,
                v.x * BasisX.z + v.y * BasisY.z + v.z * BasisZ.z);
        }

        /// <summary>
        /// Same bases and origin, each coordinate within epsilon.
        /// </summary>
        public bool Equals(Transform_d other, double epsilon)
        {
            if (other == null) return false;
            bool Near(Vector3d a, Vector3d b) => System.Math.Abs(a.x - b.x) <= epsilon && System.Math.Abs(a.y - b.y) <= epsilon && System.Math.Abs(a.z - b.z) <= epsilon;
            return Near(BasisX, other.BasisX) && Near(BasisY, other.BasisY) && Near(BasisZ, other.BasisZ) && Near(Orig, other.Orig);
        }

        public Vector3d TransformPoint(Vector3d p)
        {
            return TransformVector(p) + Orig;
        }

        /// <summary>
        /// Solves the linear part for v (Cramer's rule), so scaled and skewed bases invert too.
        /// </summary>
        public Vector3d TransformVectorInv(Vector3d v)
        {
            double det = BasisX.Dot(BasisY.Cross(BasisZ));
            return new Vector3d(
                v.Dot(BasisY.Cross(BasisZ)) / det,
                BasisX.Dot(v.Cross(BasisZ)) / det,
                BasisX.Dot(BasisY.Cross(v)) / det);
        }

        public Vector3d TransformPointInv(Vector3d p)
        {
            return TransformVectorInv(p - Orig);
        }

        /// <summary>
        /// Normals take the inverse transpose of the linear part; the result is not normalised.
        /// </summary>
        public Vector3d TransformNormal(Vector3d n)
        {
            var c0 = BasisY.Cross(BasisZ);
            var c1 = BasisZ.Cross(BasisX);
            var c2 = BasisX.Cross(BasisY);
            double det = BasisX.Dot(c0);
            return new Vector3d(
                (n.x * c0.x + n.y * c1.x + n.z * c2.x) / det,
                (n.x * c0.y + n.y * c1.y + n.z * c2.y) / det,
                (n.x * c0.z + n.y * c1.z + n.z * c2.z) / det);
        }

        public Vector3d TransformNormalInv(Vector3d n)
        {
            return new Vector3d(BasisX.Dot(n), BasisY.Dot(n), BasisZ.Dot(n));
        }

        /// <summary>
        /// The plane is n.p + dist = 0; the result has a unit normal.
        /// </summary>
        public Plane3d TransformPlane(Plane3d plane)
        {
            var n = plane.normal;
            n.Normalise();
            var point = TransformPoint(n * -plane.dist);
            n = TransformNormal(n);
            n.Normalise();
            return new Plane3d { normal = n, dist = -n.Dot(point) };
        }

        public Plane3d TransformPlaneInv(Plane3d plane)
        {
            var n = plane.normal;
            n.Normalise();
            var point = TransformPointInv(n * -plane.dist);
            n = TransformNormalInv(n);
            n.Normalise();
            return new Plane3d { normal = n, dist = -n.Dot(point) };
        }

        public Vector3 TransformPoint(Vector3 p) { return TransformPoint(p.ToVector3d()).ToVector3(); }
        public Vector3 TransformPointInv(Vector3 p) { return TransformPointInv(p.ToVector3d()).ToVector3(); }
        public Vector3 TransformVector(Vector3 v) { return TransformVector(v.ToVector3d()).ToVector3(); }
        public Vector3 TransformVectorInv(Vector3 v) { return TransformVectorInv(v.ToVector3d()).ToVector3(); }
        public Vector3 TransformNormal(Vector3 n) { return TransformNormal(n.ToVector3d()).ToVector3(); }
        public Vector3 TransformNormalInv(Vector3 n) { return TransformNormalInv(n.ToVector3d()).ToVector3(); }

        /// <summary>
        /// Moves normal and dist; the bind fields are kept as they are.
        /// </summary>
        public SMarker.Plane TransformPlane(SMarker.Plane p)
        {
            var r = TransformPlane(new Plane3d { normal = p.normal.ToVector3d(), dist = p.dist });
            p.normal = r.normal.ToVector3();
            p.dist = (float)r.dist;
            return p;
        }

        public SMarker.Plane TransformPlaneInv(SMarker.Plane p)
        {
            var r = TransformPlaneInv(new Plane3d { normal = p.normal.ToVector3d(), dist = p.dist });
            p.normal = r.normal.ToVector3();
            p.dist = (float)r.dist;
            return p;
        }

        public SPlane5 TransformPlane(SPlane5 p)
        {
            var r = TransformPlane(new Plane3d { normal = p.normal.ToVector3d(), dist = p.dist });
            return new SPlane5(r.normal.ToVector3(), r.dist);
        }

        public SPlane5 TransformPlaneInv(SPlane5 p)
        {
            var r = TransformPlaneInv(new Plane3d { normal = p.normal.ToVector3d(), dist = p.dist });
            return new SPlane5(r.normal.ToVector3(), r.dist);
        }

        /// <summary>
        /// Scales the bases by s (x, y and z), in place.
        /// </summary>
        public void MultTransform(Vector3 s)
        {
            BasisX = BasisX * s.x;
            BasisY = BasisY * s.y;
            BasisZ = BasisZ * s.z;
        }

        /// <summary>
        /// Applies rel first, then parent: parent.TransformPoint(rel.TransformPoint(p)). A null parent
        /// (no parent, or no positioning in vimexp.Project) counts as the identity, and so does a null rel
        /// (a tree node without a transform); both null give null.
        /// </summary>
        public static Transform_d RelToAbs(Transform_d parent, Transform_d rel)
        {
            if (rel == null)
                return parent == null ? null : new Transform_d(parent);
            if (parent == null)
                return new Transform_d(rel);
            return new Transform_d
            {
                BasisX = parent.TransformVector(rel.BasisX),
                BasisY = parent.TransformVector(rel.BasisY),
                BasisZ = parent.TransformVector(rel.BasisZ),
                Orig = parent.TransformPoint(rel.Orig)
            };
        }

        /// <summary>
        /// The inverse of RelToAbs: RelToAbs(parent, AbsToRel(parent, abs)) gives abs back.
        /// </summary>
        public static Transform_d AbsToRel(Transform_d parent, Transform_d abs)
        {
            return new Transform_d
            {
                BasisX = parent.TransformVectorInv(abs.BasisX),
                BasisY = parent.TransformVectorInv(abs.BasisY),
                BasisZ = parent.TransformVectorInv(abs.BasisZ),
                Orig = parent.TransformPointInv(abs.Orig)
            };
        }

        public static bool transformsEqual(Transform_d a, Transform_d b, double eps)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return Vector3d.IsEquals(a.BasisX, b.BasisX, eps) && Vector3d.IsEquals(a.BasisY, b.BasisY, eps) &&
                Vector3d.IsEquals(a.BasisZ, b.BasisZ, eps) && Vector3d.IsEquals(a.Orig, b.Orig, eps);
        }

        public static bool operator ==(Transform_d a, Transform_d b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return Same(a.BasisX, b.BasisX) && Same(a.BasisY, b.BasisY) && Same(a.BasisZ, b.BasisZ) && Same(a.Orig, b.Orig);
        }

        static bool Same(Vector3d a, Vector3d b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Transform_d a, Transform_d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == (obj as Transform_d);
        }

        public override int GetHashCode()
        {
            return BasisX.x.GetHashCode() ^ BasisY.y.GetHashCode() ^ BasisZ.z.GetHashCode() ^ Orig.x.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("X={0} Y={1} Z={2} O={3}", BasisX, BasisY, BasisZ, Orig);
        }

        #region Protocol Buffers

        public static Transform_d DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Transform_d();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Transform_d DeserializeLengthDelimited(Stream stream, Transform_d instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        static Transform_d ReadUntil(Stream stream, long limit, Transform_d instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        static void ReadField(Stream stream, int keyByte, Transform_d instance)
        {
            switch (keyByte)
            {
                case 10: instance.BasisX = Vector3d.DeserializeLengthDelimited(stream); break;
                case 18: instance.BasisY = Vector3d.DeserializeLengthDelimited(stream); break;
                case 26: instance.BasisZ = Vector3d.DeserializeLengthDelimited(stream); break;
                case 34: instance.Orig = Vector3d.DeserializeLengthDelimited(stream); break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, Transform_d instance)
        {
            WriteVector(stream, 10, instance.BasisX);
            WriteVector(stream, 18, instance.BasisY);
            WriteVector(stream, 26, instance.BasisZ);
            WriteVector(stream, 34, instance.Orig);
        }

        static void WriteVector(Stream stream, byte key, Vector3d v)
        {
            stream.WriteByte(key);
            ProtocolParser.WriteBytes(stream, Vector3d.SerializeToBytes(v));
        }

        public static byte[] SerializeToBytes(Transform_d instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }
}
