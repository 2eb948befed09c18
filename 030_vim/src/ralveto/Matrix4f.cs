/*
 * Represents a 4x4 float matrix whose upper-left 3x3 block comes from a rotation array and whose
 * fourth row holds a position, as suits row vectors. Matrices are built from arrays, as the
 * identity, or by copying, then combined with * and compared with a tolerance that skips the
 * fourth column. Unlike the 3x3 classes, inverse() overwrites the receiver and returns that same
 * object, so callers who need the original must copy it first with the copy constructor.
 */
using System;

namespace ralveto
{
    public class Matrix4f
    {
        public float _11, _12, _13, _14;
        public float _21, _22, _23, _24;
        public float _31, _32, _33, _34;
        public float _41, _42, _43, _44;

        /// <summary>
        /// rotate must hold at least nine values, read row by row into the 3x3 block, and position
        /// at least three, or an IndexOutOfRangeException is thrown. scale goes to _44, not onto
        /// the diagonal, and the fourth column is zeroed.
        /// </summary>
        public Matrix4f(float[] rotate, float[] position, float scale)
        {
            _11 = rotate[0];
            _12 = rotate[1];
            _13 = rotate[2];
            _14 = 0;
            _21 = rotate[3];
            _22 = rotate[4];
            _23 = rotate[5];
            _24 = 0;
            _31 = rotate[6];
            _32 = rotate[7];
            _33 = rotate[8];
            _34 = 0;
            _41 = position[0];
            _42 = position[1];
            _43 = position[2];
            _44 = scale;
        }

        public Matrix4f()
        {
            _11 = _22 = _33 = _44 = 1; _12 = _13 = _14 = _21 = _23 = _24 = _31 = _32 = _34 = 0; _41 = _42 = _43 = 0;
        }
        /// <summary>
        /// Field-by-field copy, the way to keep a matrix before calling the in-place inverse().
        /// </summary>
        public Matrix4f(Matrix4f b)
        {
            _11 = b._11; _12 = b._12; _13 = b._13; _14 = b._14;
            _21 = b._21; _22 = b._22; _23 = b._23; _24 = b._24;
            _31 = b._31; _32 = b._32; _33 = b._33; _34 = b._34;
            _41 = b._41; _42 = b._42; _43 = b._43; _44 = b._44;
        }

        /// <summary>
        /// Standard product: m_ij is row i of a dotted with column j of b. For row vectors, v * (a
        /// * b) equals (v * a) * b, so a is applied first.
        /// </summary>
        public static Matrix4f operator *(Matrix4f a, Matrix4f b)
        {
            Matrix4f m = new Matrix4f();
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

        public static bool operator ==(Matrix4f a, Matrix4f b)
        {
            // The casts to object force a reference comparison; using == on the Matrix4f operands
            // here would recurse into this operator.
            if ((object)a == (object)b)
                return true;
            if ((object)a == null || (object)b == null)
                return false;
            double anglee = 0.017453292519943295;// 1.0 degrees
            double lengthe = 0.01;// 1.0 centimeters
            // Each rotation entry may differ by up to about 0.01745: 0.50 against 0.51 passes,
            // 0.50 against 0.52 fails.
            if (Math.Abs(a._11 - b._11) > anglee) return false;
            if (Math.Abs(a._12 - b._12) > anglee) return false;
            if (Math.Abs(a._13 - b._13) > anglee) return false;

            if (Math.Abs(a._21 - b._21) > anglee) return false;
            if (Math.Abs(a._22 - b._22) > anglee) return false;
            if (Math.Abs(a._23 - b._23) > anglee) return false;

            if (Math.Abs(a._31 - b._31) > anglee) return false;
            if (Math.Abs(a._32 - b._32) > anglee) return false;
            if (Math.Abs(a._33 - b._33) > anglee) return false;

            // A translation difference of 0.005 passes and 0.02 fails. _14, _24, _34 and _44 are
            // never compared, so matrices that differ only there, scale included, count as equal.
            if (Math.Abs(a._41 - b._41) > lengthe) return false;
            if (Math.Abs(a._42 - b._42) > lengthe) return false;
            if (Math.Abs(a._43 - b._43) > lengthe) return false;
            return true;
        }

        public static bool operator !=(Matrix4f a, Matrix4f b)
        {
            // Inherits the tolerance and null rules of ==.
            return !(a == b);
        }

        public Matrix4f inverse()
        {
            // c0..c5 are the 2x2 determinants of columns 3 and 4 for each pair of rows (c0 rows
            // 1-2, c5 rows 3-4); s0..s5 do the same for columns 1 and 2, and each cofactor
            // combines three entries with these.
            float c0 = _13 * _24 - _23 * _14;
            float c1 = _13 * _34 - _33 * _14;
            float c2 = _13 * _44 - _43 * _14;
            float c3 = _23 * _34 - _33 * _24;
            float c4 = _23 * _44 - _43 * _24;
            float c5 = _33 * _44 - _43 * _34;

            // cofIJ is the cofactor of element _JI, which is entry IJ of the adjugate, so scaling
            // by 1/det gives the inverse with no transpose step.
            float cof14 = _22 * c1 - _32 * c0 - _12 * c3;
            float cof13 = _12 * c4 - _22 * c2 + _42 * c0;
            float cof12 = _32 * c2 - _42 * c1 - _12 * c5;
            float cof11 = _22 * c5 - _32 * c4 + _42 * c3;

            // Determinant by expansion down column 1.
            float det = _41 * cof14 + _31 * cof13 + _21 * cof12 + _11 * cof11;

            float cof24 = _11 * c3 - _21 * c1 + _31 * c0;
            float cof23 = _21 * c2 - _41 * c0 - _11 * c4;
            float cof22 = _11 * c5 - _31 * c2 + _41 * c1;
            float cof21 = _31 * c4 - _41 * c3 - _21 * c5;

            float s0 = _11 * _22 - _21 * _12;
            float s1 = _11 * _32 - _31 * _12;
            float s2 = _11 * _42 - _41 * _12;
            float s3 = _21 * _32 - _31 * _22;
            float s4 = _21 * _42 - _41 * _22;
            float s5 = _31 * _42 - _41 * _32;

            float cof44 = _13 * s3 - _23 * s1 + _33 * s0;
            float cof43 = _23 * s2 - _43 * s0 - _13 * s4;
            float cof42 = _13 * s5 - _33 * s2 + _43 * s1;
            float cof41 = _33 * s4 - _43 * s3 - _23 * s5;

            float cof34 = _24 * s1 - _34 * s0 - _14 * s3;
            float cof33 = _14 * s4 - _24 * s2 + _44 * s0;
            float cof32 = _34 * s2 - _44 * s1 - _14 * s5;
            float cof31 = _24 * s5 - _34 * s4 + _44 * s3;

            // Every cofactor is already held in a local, so overwriting the fields from here on
            // cannot corrupt later terms; a zero det makes each entry infinite or NaN.
            float invDet = 1 / det;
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

            // Returns the mutated receiver, not a copy.
            return this;
        }
    }
}
