/*
 * Static helpers for export geometry. They cover unit-to-metre factors, converting an object's 3x4
 * matrix plus an offset into a Matrix4, and a squared vector length.
 */
using System;
using vim;

namespace vimed
{
    public static class GeometryHelper
    {
        public enum MeasurementUnits { Meters, Feet, Inches, Millimeters, Centimeters }

        /// <summary>
        /// Metres in one of the unit.
        /// </summary>
        public static double MeasurementUnitScaleFactor(MeasurementUnits units)
        {
            switch (units)
            {
                case MeasurementUnits.Feet: return 0.3048;
                case MeasurementUnits.Inches: return 0.0254;
                case MeasurementUnits.Millimeters: return 0.001;
                case MeasurementUnits.Centimeters: return 0.01;
                // Meters, and any value outside the listed cases, give 1.
                default: return 1;
            }
        }

        /// <summary>
        /// An object's matrix as a Matrix4, moved by offset.
        /// </summary>
        public static ralveto.Matrix4 Transform(Matrix3x4f m, Vector3d offset)
        {
            // Starting from identity keeps the fourth row as 0, 0, 0, 1; only the three rows taken
            // from the 3x4 matrix are overwritten.
            var res = ralveto.Matrix4.CreateIdentity();
            // The offset is added only to the translation column. For example, m03 = 2 with
            // offset.x = 0.5 gives _14 = 2.5.
            res._11 = m.m00; res._12 = m.m01; res._13 = m.m02; res._14 = m.m03 + offset.x;
            res._21 = m.m10; res._22 = m.m11; res._23 = m.m12; res._24 = m.m13 + offset.y;
            res._31 = m.m20; res._32 = m.m21; res._33 = m.m22; res._34 = m.m23 + offset.z;
            return res;
        }

        /// <summary>
        /// No square root is taken, so (1, 2, 2) gives 9.
        /// </summary>
        public static double SquareLength(double x, double y, double z) => x * x + y * y + z * z;
    }
}
