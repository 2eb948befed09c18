// New in the build: written from its callers (UnitTransform, VimedTreeNode.cs CoordinateSystem.BuildTransform, Transform_d.ToMatrix4 and the exporters; laid out as Matrix4f).
using System;

namespace ralveto
{
    /// <summary>
    /// 4x4 double matrix laid out as Matrix4f: row vectors, the bases in rows 1-3 and the translation in
    /// the fourth row (_41, _42, _43), so v * (a * b) applies a first, then b.
    /// </summary>
    public class Matrix4
    {
        public double _11, _12, _13, _14;
        public double _21, _22, _23, _24;
        public double _31, _32, _33, _34;
        public double _41, _42, _43, _44;

        public Matrix4()
        {
            _11 = _22 = _33 = _44 = 1;
        }

        /// <summary>
        /// The identity, whatever the flag: the callers set a translation in _14/_24/_34 or a rotation
        /// through SetBasisX/Y/Z on it and need the rest of the identity around it.
        /// </summary>
        public Matrix4(bool identity)
        {
            _11 = _22 = _33 = _44 = 1;
        }

        public Matrix4(Matrix4 b)
        {
            _11 = b._11; _12 = b._12; _13 = b._13; _14 = b._14;
            _21 = b._21; _22 = b._22; _23 = b._23; _24 = b._24;
            _31 = b._31; _32 = b._32; _33 = b._33; _34 = b._34;
            _41 = b._41; _42 = b._42; _43 = b._43; _44 = b._44;
        }

        /// <summary>
        /// The bases are rows 1-3.
        /// </summary>
        public void SetBasisX(double x, double y, double z) { _11 = x; _12 = y; _13 = z; }
        public void SetBasisY(double x, double y, double z) { _21 = x; _22 = y; _23 = z; }
        public void SetBasisZ(double x, double y, double z) { _31 = x; _32 = y; _33 = z; }

        public vim.Vector3d GetPosition()
        {
            return new vim.Vector3d(_41, _42, _43);
        }

        public void SetPosition(vim.Vector3d p)
        {
            _41 = p.x;
            _42 = p.y;
            _43 = p.z;
        }

        /// <summary>
        /// This matrix with its rotation and scale part (the upper 3x3) multiplied by factor; the translation stays.
        /// </summary>
        public Matrix4 ScaleAll(double factor)
        {
            var m = new Matrix4(this);
            m._11 *= factor; m._12 *= factor; m._13 *= factor;
            m._21 *= factor; m._22 *= factor; m._23 *= factor;
            m._31 *= factor; m._32 *= factor; m._33 *= factor;
            return m;
        }

        public Matrix4 transpose()
        {
            return new Matrix4
            {
                _11 = _11, _12 = _21, _13 = _31, _14 = _41,
                _21 = _12, _22 = _22, _23 = _32, _24 = _42,
                _31 = _13, _32 = _23, _33 = _33, _34 = _43,
                _41 = _14, _42 = _24, _43 = _34, _44 = _44
            };
        }

        /// <summary>
        /// Inverts in place and returns this, as Matrix4f.inverse does.
        /// </summary>
        public Matrix4 inverse()
        {
            // 2x2 minors of columns 3 and 4 (c0..c5) and, below, of columns 1 and 2 (s0..s5) feed
            // a Laplace expansion.
            double c0 = _13 * _24 - _23 * _14;
            double c1 = _13 * _34 - _33 * _14;
            double c2 = _13 * _44 - _43 * _14;
            double c3 = _23 * _34 - _33 * _24;
            double c4 = _23 * _44 - _43 * _24;
            double c5 = _33 * _44 - _43 * _34;

            double cof14 = _22 * c1 - _32 * c0 - _12 * c3;
            double cof13 = _12 * c4 - _22 * c2 + _42 * c0;
            double cof12 = _32 * c2 - _42 * c1 - _12 * c5;
            double cof11 = _22 * c5 - _32 * c4 + _42 * c3;

            // Expanded down the first column.
            double det = _41 * cof14 + _31 * cof13 + _21 * cof12 + _11 * cof11;

            double cof24 = _11 * c3 - _21 * c1 + _31 * c0;
            double cof23 = _21 * c2 - _41 * c0 - _11 * c4;
            double cof22 = _11 * c5 - _31 * c2 + _41 * c1;
            double cof21 = _31 * c4 - _41 * c3 - _21 * c5;

            double s0 = _11 * _22 - _21 * _12;
            double s1 = _11 * _32 - _31 * _12;
            double s2 = _11 * _42 - _41 * _12;
            double s3 = _21 * _32 - _31 * _22;
            double s4 = _21 * _42 - _41 * _22;
            double s5 = _31 * _42 - _41 * _32;

            double cof44 = _13 * s3 - _23 * s1 + _33 * s0;
            double cof43 = _23 * s2 - _43 * s0 - _13 * s4;
            double cof42 = _13 * s5 - _33 * s2 + _43 * s1;
            double cof41 = _33 * s4 - _43 * s3 - _23 * s5;

            double cof34 = _24 * s1 - _34 * s0 - _14 * s3;
            double cof33 = _14 * s4 - _24 * s2 + _44 * s0;
            double cof32 = _34 * s2 - _44 * s1 - _14 * s5;
            double cof31 = _24 * s5 - _34 * s4 + _44 * s3;

            // Every cofactor is read from the original entries, so no field may be written above
            // this point.
            double invDet = 1 / det;
            // cofXY is already the adjugate entry for _XY.
            _11 = cof11 * invDet;
            _12 = cof12 * invDet;
            _13 = cof13 * invDet;
            _14 = cof14 * invDet;

            _21 = cof21 * invDet;
            _22 = cof22 * invDet;
            _23 = cof23 * invDet;
            _24 = cof24 * invDet;

            _31 = cof31 * invDet;
            _32 = cof32 * invDet;
            _33 = cof33 * invDet;
            _34 = cof34 * invDet;

            _41 = cof41 * invDet;
            _42 = cof42 * invDet;
            _43 = cof43 * invDet;
            _44 = cof44 * invDet;

            return this;

        }

        /// <summary>
        /// Same tolerances as Matrix4f: 1 degree on the 3x3 part, 1 cm on the translation.
        /// </summary>
        public static bool operator ==(Matrix4 a, Matrix4 b)
        {
            // The casts to object stop these checks from calling this operator again. The same
            // instance, or two nulls, counts as equal.
            if ((object)a == (object)b)
                return true;
            if ((object)a == null || (object)b == null)
                return false;
            // Absolute per-entry tolerances: 0.50 vs 0.51 matches, and translations 1.000 vs 1.005
            // match. The fourth column, including scale in _44, is never compared. The test is not
            // transitive.
            double anglee = 0.017453292519943295;// 1.0 degrees
            double lengthe = 0.01;// 1.0 centimeters
            if (Math.Abs(a._11 - b._11) > anglee) return false;
            if (Math.Abs(a._12 - b._12) > anglee) return false;
            if (Math.Abs(a._13 - b._13) > anglee) return false;

            if (Math.Abs(a._21 - b._21) > anglee) return false;
            if (Math.Abs(a._22 - b._22) > anglee) return false;
            if (Math.Abs(a._23 - b._23) > anglee) return false;

            if (Math.Abs(a._31 - b._31) > anglee) return false;
            if (Math.Abs(a._32 - b._32) > anglee) return false;
            if (Math.Abs(a._33 - b._33) > anglee) return false;

            if (Math.Abs(a._41 - b._41) > lengthe) return false;
            if (Math.Abs(a._42 - b._42) > lengthe) return false;
            if (Math.Abs(a._43 - b._43) > lengthe) return false;
            return true;
        }

        public static bool operator !=(Matrix4 a, Matrix4 b)
        {
            return !(a == b);
        }


        public override bool Equals(object obj)
        {
            return this == (obj as Matrix4);
        }

        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// The point v * this (row vector; the fourth row is the translation).
        /// </summary>
        public vim.Vector3 Mul(vim.Vector3 v)
        {
            return new vim.Vector3(v.x * _11 + v.y * _21 + v.z * _31 + _41, v.x * _12 + v.y * _22 + v.z * _32 + _42, v.x * _13 + v.y * _23 + v.z * _33 + _43);
        }

        public vim.Transform_d ToTransformD()
        {
            return new vim.Transform_d(this);
        }

        public static Matrix4 CreateIdentity()
        {
            return new Matrix4();
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            // A missing factor counts as the identity.
            if (ReferenceEquals(b, null)) return new Matrix4(a);
            if (ReferenceEquals(a, null)) return new Matrix4(b);
            Matrix4 m = new Matrix4();
            m._11 = a._11 * b._11 + a._12 * b._21 + a._13 * b._31 + a._14 * b._41;
            m._21 = a._21 * b._11 + a._22 * b._21 + a._23 * b._31 + a._24 * b._41;
            m._31 = a._31 * b._11 + a._32 * b._21 + a._33 * b._31 + a._34 * b._41;
            m._41 = a._41 * b._11 + a._42 * b._21 + a._43 * b._31 + a._44 * b._41;

            m._12 = a._11 * b._12 + a._12 * b._22 + a._13 * b._32 + a._14 * b._42;
            m._22 = a._21 * b._12 + a._22 * b._22 + a._23 * b._32 + a._24 * b._42;
            m._32 = a._31 * b._12 + a._32 * b._22 + a._33 * b._32 + a._34 * b._42;
            m._42 = a._41 * b._12 + a._42 * b._22 + a._43 * b._32 + a._44 * b._42;

            m._13 = a._11 * b._13 + a._12 * b._23 + a._13 * b._33 + a._14 * b._43;
            m._23 = a._21 * b._13 + a._22 * b._23 + a._23 * b._33 + a._24 * b._43;
            m._33 = a._31 * b._13 + a._32 * b._23 + a._33 * b._33 + a._34 * b._43;
            m._43 = a._41 * b._13 + a._42 * b._23 + a._43 * b._33 + a._44 * b._43;

            m._14 = a._11 * b._14 + a._12 * b._24 + a._13 * b._34 + a._14 * b._44;
            m._24 = a._21 * b._14 + a._22 * b._24 + a._23 * b._34 + a._24 * b._44;
            m._34 = a._31 * b._14 + a._32 * b._24 + a._33 * b._34 + a._34 * b._44;
            m._44 = a._41 * b._14 + a._42 * b._24 + a._43 * b._34 + a._44 * b._44;
            return m;
        }

        /// <summary>
        /// Rotation that turns direction from into direction to (v * m, shortest arc). Opposite directions
        /// turn by pi about an axis perpendicular to from.
        /// </summary>
        public static Matrix4 BuildRotation(vim.Vector3d from, vim.Vector3d to)
        {
            var f = new vim.Vector3d(from).Normalise();
            var t = new vim.Vector3d(to).Normalise();
            double cos = Math.Max(-1, Math.Min(1, f.Dot(t)));
            var axis = f.Cross(t);
            double sin = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (sin < 1e-12)
            {
                if (cos > 0)
                    return new Matrix4();
                axis = f.Cross(Math.Abs(f.x) < 0.9 ? new vim.Vector3d(1, 0, 0) : new vim.Vector3d(0, 1, 0));
                sin = 0;
                cos = -1;
            }
            axis.Normalise();
            double x = axis.x, y = axis.y, z = axis.z, c1 = 1 - cos;
            // Column-vector Rodrigues matrix R, stored transposed for row vectors (v * m = R v).
            return new Matrix4
            {
                _11 = x * x * c1 + cos, _21 = x * y * c1 - z * sin, _31 = x * z * c1 + y * sin,
                _12 = y * x * c1 + z * sin, _22 = y * y * c1 + cos, _32 = y * z * c1 - x * sin,
                _13 = z * x * c1 - y * sin, _23 = z * y * c1 + x * sin, _33 = z * z * c1 + cos
            };
        }
    }
}
