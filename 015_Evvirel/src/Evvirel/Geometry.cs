/*
 * Holds math helpers for moving Navisworks rotations and vectors into vim types. It converts a 3x3
 * rotation matrix to a quaternion, builds camera forward and up vectors from a rotation,
 * multiplies quaternions, and copies or remaps vector components to single-precision vim vectors.
 */
using System;

namespace Evvirel
{
    public static class Geometry
    {
        /// <summary>
        /// Named m followed by row then column. ToQuaternion reads them that way, for example x
        /// from m21 minus m12.
        /// </summary>
        public struct Matrix3x3
        {
            public double m00;
            public double m01;
            public double m02;
            public double m10;
            public double m11;
            public double m12;
            public double m20;
            public double m21;
            public double m22;
        }

        /// <summary>
        /// Returns the largest of the three values. On ties the result is one of the tied inputs,
        /// which is exactly equal to the maximum.
        /// </summary>
        public static double max3(double a, double b, double c)
        {
            if (a > b)
                if (a > c)
                    return a;
                else
                    return c;
            else if (b > c)
                return b;
            else
                return c;
        }

        /// <summary>
        /// Uses the trace when it is non-negative. Otherwise it builds from the largest diagonal
        /// element, so the square-root argument stays large and the divisor does not get close to
        /// zero. Example: the identity matrix gives sum 3, t = 2, w = 1, then t = 0.25 and x = y =
        /// z = 0, which yields (0,0,0,1).
        /// </summary>
        public static Autodesk.Navisworks.Api.Rotation3D ToQuaternion(Matrix3x3 m)
        {
            double w, x, y, z;
            double sum = m.m00 + m.m11 + m.m22;
            // In the branches below, w first holds the square root, then the reciprocal factor,
            // and only gets its final scalar value on the last line.
            if (sum >= 0.0)
            {
                double t = Math.Sqrt(sum + 1.0);
                w = t * 0.5;
                t = 0.5 / t;
                x = (m.m21 - m.m12) * t;
                y = (m.m02 - m.m20) * t;
                z = (m.m10 - m.m01) * t;
            }
            else
            {
                double max = max3(m.m00, m.m11, m.m22);
                // Exact equality is reliable here because max3 returns one of its own inputs
                // unchanged.
                if (max == m.m00)
                {
                    w = Math.Sqrt(m.m00 - (m.m11 + m.m22) + 1.0);
                    x = w * 0.5;
                    w = 0.5 / w;
                    y = (m.m01 + m.m10) * w;
                    z = (m.m20 + m.m02) * w;
                    w = (m.m21 - m.m12) * w;
                }
                else if (max == m.m11)
                {
                    w = Math.Sqrt(m.m11 - (m.m22 + m.m00) + 1.0);
                    y = w * 0.5;
                    w = 0.5 / w;
                    z = (m.m12 + m.m21) * w;
                    x = (m.m01 + m.m10) * w;
                    w = (m.m02 - m.m20) * w;
                }
                else
                {
                    w = Math.Sqrt(m.m22 - (m.m00 + m.m11) + 1.0);
                    z = w * 0.5;
                    w = 0.5 / w;
                    x = (m.m20 + m.m02) * w;
                    y = (m.m12 + m.m21) * w;
                    w = (m.m10 - m.m01) * w;
                }
            }
            // The constructor takes the vector part first and the scalar last. MultiplyRotation3D
            // likewise treats D as the scalar part.
            return new Autodesk.Navisworks.Api.Rotation3D(x, y, z, w);
        }

        /// <summary>
        /// Forward is the vector part of oRot ⊗ (0,0,-1,0) ⊗ oRot⁻¹, which is the -Z axis rotated
        /// by oRot. Up is found by taking Forward's horizontal projection and turning it 90° in the
        /// XY plane to (y,-x,0). Crossing that horizontal perpendicular with Forward gives a vector
        /// at right angles to both.
        /// </summary>
        public static void GetCameraVectors(Autodesk.Navisworks.Api.Rotation3D oRot, out Autodesk.Navisworks.Api.Vector3D Forward,
                                            out Autodesk.Navisworks.Api.Vector3D Up)
        {
            Autodesk.Navisworks.Api.Rotation3D vr = new Autodesk.Navisworks.Api.Rotation3D(0, 0, -1, 0);
            Autodesk.Navisworks.Api.Rotation3D INV = oRot.Invert();
            Autodesk.Navisworks.Api.Rotation3D vrx = MultiplyRotation3D(vr, INV);
            Autodesk.Navisworks.Api.Rotation3D vrf = MultiplyRotation3D(oRot, vrx);
            Forward = new Autodesk.Navisworks.Api.Vector3D(vrf.A, vrf.B, vrf.C);
            Up = new Autodesk.Navisworks.Api.Vector3D(Forward.X, Forward.Y, 0);
            Up = Up.Normalize();
            Up = new Autodesk.Navisworks.Api.Vector3D(Up.Y, -Up.X, 0);
            Up = Up.Cross(Forward);
            Up = Up.Normalize();

            return;
        }

        /// <summary>
        /// Computes the Hamilton product r2 ⊗ r1 with D as the scalar part. As a rotation, the
        /// result applies r1 first and then r2.
        /// </summary>
        public static Autodesk.Navisworks.Api.Rotation3D MultiplyRotation3D(Autodesk.Navisworks.Api.Rotation3D r2, Autodesk.Navisworks.Api.Rotation3D r1)
        {
            Autodesk.Navisworks.Api.Rotation3D rot = new Autodesk.Navisworks.Api.Rotation3D(r2.D * r1.A + r2.A * r1.D + r2.B * r1.C - r2.C * r1.B,
                                                                                            r2.D * r1.B + r2.B * r1.D + r2.C * r1.A - r2.A * r1.C,
                                                                                            r2.D * r1.C + r2.C * r1.D + r2.A * r1.B - r2.B * r1.A,
                                                                                            r2.D * r1.D - r2.A * r1.A - r2.B * r1.B - r2.C * r1.C);
            rot.Normalize();

            return rot;
        }

        /// <summary>
        /// Remaps the axes as (X,Y,Z) → (-X, Z, -Y) and narrows to float. For example, (1,2,3)
        /// becomes (-1,3,-2).
        /// </summary>
        public static vim.Vector3 toSVector3(Autodesk.Navisworks.Api.Vector3D xyz)
        {
            vim.Vector3 v3 = new vim.Vector3();
            v3.x = (float)(-xyz.X);
            v3.y = (float)(xyz.Z);
            v3.z = (float)(-xyz.Y);
            return v3;
        }
        /// <summary>
        /// Unlike toSVector3, this extension copies the components in their original order,
        /// changing only the precision.
        /// </summary>
        public static vim.Vector3 ToVector3(
            this Autodesk.Navisworks.Api.UnitVector3D xyz)
        {
            vim.Vector3 v3 = new vim.Vector3();
            v3.x = (float)(xyz.X);
            v3.y = (float)(xyz.Y);
            v3.z = (float)(xyz.Z);
            return v3;
        }
    }
}
