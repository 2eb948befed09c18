// New in the build: the members of vim.Vector3 that its callers use beyond the shared file
// 002_vimexp/src/vim/Vector3.cs (compiled into vim).
using System;

namespace vim
{
    public partial struct Vector3
    {
        public Vector3(float _x, float _y, float _z) : this()
        {
            x = _x;
            y = _y;
            z = _z;
        }

        /// <summary>
        /// From doubles, rounded to single precision.
        /// </summary>
        public Vector3(double _x, double _y, double _z) : this((float)_x, (float)_y, (float)_z)
        {
        }

        public float X => x;
        public float Y => y;
        public float Z => z;

        public static bool IsEquals(Vector3 v0, Vector3 v1, float epsilon)
        {
            return Math.Abs(v0.x - v1.x) < epsilon && Math.Abs(v0.y - v1.y) < epsilon && Math.Abs(v0.z - v1.z) < epsilon;
        }

        /// <summary>
        /// Mutates this and returns the new value, as Vector3d.Normalise does.
        /// </summary>
        public Vector3 Normalise()
        {
            float len = (float)Math.Sqrt(x * x + y * y + z * z);
            x /= len;
            y /= len;
            z /= len;
            return this;
        }

        public float LengthSquared()
        {
            return x * x + y * y + z * z;
        }

        public Vector3d ToVector3d()
        {
            return new Vector3d(x, y, z);
        }

        /// <summary>
        /// Viewer axes to BCF (Navis) axes, as Vector3d.ConvertToNavis: (x, y, z) becomes (-x, -z, y).
        /// </summary>
        public Vector3 ToBCF()
        {
            return new Vector3 { x = -x, y = -z, z = y };
        }

        /// <summary>
        /// BCF (Navis) axes to viewer axes, the inverse of ToBCF.
        /// </summary>
        public Vector3 FromBCF()
        {
            return new Vector3 { x = -x, y = z, z = -y };
        }

        /// <summary>
        /// Native (CAD) axes to viewer axes in single precision, as Vector3d.FromNative: (x, y, z) becomes (-x, z, -y).
        /// </summary>
        public static Vector3 FromNative(Vector3d v)
        {
            return Vector3d.FromNative(v).ToVector3();
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3 { x = a.x + b.x, y = a.y + b.y, z = a.z + b.z };
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3 { x = a.x - b.x, y = a.y - b.y, z = a.z - b.z };
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3 { x = -v.x, y = -v.y, z = -v.z };
        }

        public float Dot(Vector3 b)
        {
            return x * b.x + y * b.y + z * b.z;
        }

        public static Vector3 operator *(Vector3 v, float k)
        {
            return new Vector3 { x = v.x * k, y = v.y * k, z = v.z * k };
        }

        /// <summary>
        /// A double factor (a plane's distance) is taken in single precision.
        /// </summary>
        public static Vector3 operator *(Vector3 v, double k)
        {
            return v * (float)k;
        }

        /// <summary>
        /// Each coordinate within eps of the other's.
        /// </summary>
        public bool AlmostEqual(Vector3 other, float eps)
        {
            return System.Math.Abs(x - other.x) <= eps && System.Math.Abs(y - other.y) <= eps && System.Math.Abs(z - other.z) <= eps;
        }

        public static Vector3 operator /(Vector3 v, float k)
        {
            return new Vector3 { x = v.x / k, y = v.y / k, z = v.z / k };
        }
    }
}
