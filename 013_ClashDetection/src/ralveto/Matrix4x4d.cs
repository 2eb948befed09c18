// New in the build: written from its callers (the clash narrow phase's double-precision transforms in SceneBuilder.ClashNarrowPhase and SceneBuilderClashAPI).
using UnityEngine;

namespace ralveto
{
    /// <summary>
    /// A plain four-component double vector; GetColumn returns its columns as this type.
    /// </summary>
    public struct Vector4d
    {
        public double x, y, z, w;

        public Vector4d(double x, double y, double z, double w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }
    }

    /// <summary>
    /// A 4x4 matrix in double precision laid out as Unity's Matrix4x4: mRC is row R, column C, and
    /// points are column vectors, so columns 0-2 are the images of the X, Y and Z axes and column 3
    /// is the position.
    /// </summary>
    public struct Matrix4x4d
    {
        public double m00, m01, m02, m03;
        public double m10, m11, m12, m13;
        public double m20, m21, m22, m23;
        public double m30, m31, m32, m33;

        /// <summary>
        /// Widens each float element of a Unity matrix to double; the layout is the same, so each
        /// mRC maps to mRC.
        /// </summary>
        public Matrix4x4d(Matrix4x4 m)
        {
            m00 = m.m00; m01 = m.m01; m02 = m.m02; m03 = m.m03;
            m10 = m.m10; m11 = m.m11; m12 = m.m12; m13 = m.m13;
            m20 = m.m20; m21 = m.m21; m22 = m.m22; m23 = m.m23;
            m30 = m.m30; m31 = m.m31; m32 = m.m32; m33 = m.m33;
        }

        /// <summary>
        /// Every element not set here is zero, so row 3 is 0,0,0,1.
        /// </summary>
        public static Matrix4x4d identity => new Matrix4x4d { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        /// <summary>
        /// Columns 0-2 are the transform's bases and column 3 its origin.
        /// </summary>
        public static Matrix4x4d FromTransform(ref vim.Transform_d t)
        {
            // Starting from identity keeps row 3 at 0,0,0,1, since the transform has no projective
            // part to fill it.
            var m = identity;
            m.SetBasisX(t.BasisX.x, t.BasisX.y, t.BasisX.z);
            m.SetBasisY(t.BasisY.x, t.BasisY.y, t.BasisY.z);
            m.SetBasisZ(t.BasisZ.x, t.BasisZ.y, t.BasisZ.z);
            // The origin goes into column 3, rows 0-2.
            m.m03 = t.Orig.x; m.m13 = t.Orig.y; m.m23 = t.Orig.z;
            return m;
        }

        /// <summary>
        /// Reverses FromTransform for affine matrices: the columns become the bases and the origin,
        /// and row 3 is dropped.
        /// </summary>
        public vim.Transform_d ToTransform()
        {
            return new vim.Transform_d
            {
                BasisX = new vim.Vector3d(m00, m10, m20),
                BasisY = new vim.Vector3d(m01, m11, m21),
                BasisZ = new vim.Vector3d(m02, m12, m22),
                Orig = new vim.Vector3d(m03, m13, m23)
            };
        }

        /// <summary>
        /// Each setter writes one column in rows 0-2 only; row 3 and the position column are left
        /// as they are.
        /// </summary>
        public void SetBasisX(double x, double y, double z) { m00 = x; m10 = y; m20 = z; }
        public void SetBasisY(double x, double y, double z) { m01 = x; m11 = y; m21 = z; }
        public void SetBasisZ(double x, double y, double z) { m02 = x; m12 = y; m22 = z; }

        /// <summary>
        /// Any index other than 0, 1 or 2 returns column 3; for example, GetColumn(5) returns the
        /// position column together with m33.
        /// </summary>
        public Vector4d GetColumn(int i)
        {
            switch (i)
            {
                case 0: return new Vector4d(m00, m10, m20, m30);
                case 1: return new Vector4d(m01, m11, m21, m31);
                case 2: return new Vector4d(m02, m12, m22, m32);
                default: return new Vector4d(m03, m13, m23, m33);
            }
        }

        /// <summary>
        /// Column 3 without m33, so a projective row is ignored.
        /// </summary>
        public vim.Vector3d Position => new vim.Vector3d(m03, m13, m23);

        /// <summary>
        /// The lengths of the three axis columns.
        /// </summary>
        public vim.Vector3d Scale => new vim.Vector3d(
            System.Math.Sqrt(m00 * m00 + m10 * m10 + m20 * m20),
            System.Math.Sqrt(m01 * m01 + m11 * m11 + m21 * m21),
            System.Math.Sqrt(m02 * m02 + m12 * m12 + m22 * m22));

        /// <summary>
        /// The axis columns multiplied by the per-axis scale; the position stays.
        /// </summary>
        public Matrix4x4d MakeRotationScaled(ref vim.Vector3d scale)
        {
            // Works on a copy of this struct, so the matrix it is called on is unchanged. For
            // example, scale (2,1,1) doubles m00, m10 and m20 and leaves columns 1-3 and row 3 as
            // they were.
            var m = this;
            m.m00 *= scale.x; m.m10 *= scale.x; m.m20 *= scale.x;
            m.m01 *= scale.y; m.m11 *= scale.y; m.m21 *= scale.y;
            m.m02 *= scale.z; m.m12 *= scale.z; m.m22 *= scale.z;
            return m;
        }

        /// <summary>
        /// Swaps every row with its column, including the position, which moves into row 3. For an
        /// affine matrix this is a full transpose, not an inverse of its rotation part.
        /// </summary>
        public Matrix4x4d transpose => new Matrix4x4d
        {
            m00 = m00, m01 = m10, m02 = m20, m03 = m30,
            m10 = m01, m11 = m11, m12 = m21, m13 = m31,
            m20 = m02, m21 = m12, m22 = m22, m23 = m32,
            m30 = m03, m31 = m13, m32 = m23, m33 = m33
        };

        /// <summary>
        /// Each element is a row of a times a column of b. With column vectors, a * b applies b
        /// first: for a translation T and a scale S, T * S scales a point and then moves it.
        /// </summary>
        public static Matrix4x4d Mul(Matrix4x4d a, Matrix4x4d b)
        {
            return new Matrix4x4d
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20 + a.m03 * b.m30,
                m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21 + a.m03 * b.m31,
                m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22 + a.m03 * b.m32,
                m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03 * b.m33,
                m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20 + a.m13 * b.m30,
                m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31,
                m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32,
                m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33,
                m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20 + a.m23 * b.m30,
                m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31,
                m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32,
                m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33,
                m30 = a.m30 * b.m00 + a.m31 * b.m10 + a.m32 * b.m20 + a.m33 * b.m30,
                m31 = a.m30 * b.m01 + a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31,
                m32 = a.m30 * b.m02 + a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32,
                m33 = a.m30 * b.m03 + a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33
            };
        }

        /// <summary>
        /// Same as Mul, so operand order matters in the same way.
        /// </summary>
        public static Matrix4x4d operator *(Matrix4x4d a, Matrix4x4d b) => Mul(a, b);
    }
}
