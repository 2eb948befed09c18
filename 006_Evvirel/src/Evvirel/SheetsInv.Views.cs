using System;
using Inventor;

namespace Evvirel
{
    partial class SheetsInv
    {
        /// <summary>
        /// A view is isometric when its camera looks along no model axis and no model plane: every
        /// component of the viewing direction is non-zero, e.g. (1, 1, 1) but not (0, 0, -1) or (1, 1, 0).
        /// </summary>
        static bool isViewIsometric(DrawingView dw)
        {
            const double eps = 1e-6;
            double x = dw.Camera.Target.X - dw.Camera.Eye.X, y = dw.Camera.Target.Y - dw.Camera.Eye.Y, z = dw.Camera.Target.Z - dw.Camera.Eye.Z;
            return Math.Abs(x) > eps && Math.Abs(y) > eps && Math.Abs(z) > eps;
        }

        /// <summary>
        /// Places the viewport's crop box (sheet x along X, sheet y along Z, y = 0) in the model: X is
        /// the view's right, Z its up and Y its viewing direction, and the view's centre on the sheet
        /// lands on the camera target. Sheet lengths are divided by the view scale, giving model
        /// centimetres.
        /// </summary>
        static vim.Transform_d CalculateTransformForViewport(DrawingView dw)
        {
            double[] m = new double[16];
            dw.Camera.ViewToWorld.GetMatrixData(ref m);
            var right = new vim.Vector3d { x = m[0], y = m[4], z = m[8] };
            var up = new vim.Vector3d { x = m[1], y = m[5], z = m[9] };
            var forward = new vim.Vector3d { x = -m[2], y = -m[6], z = -m[10] };
            double s = 1.0 / dw.Scale;
            return new vim.Transform_d
            {
                BasisX = new vim.Vector3d { x = right.x * s, y = right.y * s, z = right.z * s },
                BasisY = new vim.Vector3d { x = forward.x * s, y = forward.y * s, z = forward.z * s },
                BasisZ = new vim.Vector3d { x = up.x * s, y = up.y * s, z = up.z * s },
                Orig = new vim.Vector3d
                {
                    x = dw.Camera.Target.X - s * (dw.Center.X * right.x + dw.Center.Y * up.x),
                    y = dw.Camera.Target.Y - s * (dw.Center.X * right.y + dw.Center.Y * up.y),
                    z = dw.Camera.Target.Z - s * (dw.Center.X * right.z + dw.Center.Y * up.z)
                }
            };
        }

        /// <summary>
        /// The matrix row by row, four numbers a row, rows separated by "; " (for the log).
        /// </summary>
        public static string MartixToString(Matrix matrix)
        {
            double[] m = new double[16];
            matrix.GetMatrixData(ref m);
            var rows = new string[4];
            for (int r = 0; r < 4; r++)
                rows[r] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3}", m[r * 4], m[r * 4 + 1], m[r * 4 + 2], m[r * 4 + 3]);
            return string.Join("; ", rows);
        }
    }
}
