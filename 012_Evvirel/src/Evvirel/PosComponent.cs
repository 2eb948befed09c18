/*
 * Converts a Rhino transform into the exporter's basis-and-origin transform.
 */
using Rhino.Geometry;
using vim;

namespace Evvirel
{
    class PosComponent
    {
        /// <summary>
        /// The first three columns of Rhino's row-major matrix become the X, Y and Z basis vectors,
        /// and the fourth column becomes the origin. A translation of (5,0,0) has M03=5, so Orig.x
        /// is 5.
        /// </summary>
        public static Transform_d GetVIM_Transform(Rhino.Geometry.Transform t)
        {
            var vim_transform = vim.Transform_d.CreateIdentity();
            vim_transform.BasisX = new vim.Vector3d { x = t.M00, y = t.M10, z = t.M20 };
            vim_transform.BasisY = new vim.Vector3d { x = t.M01, y = t.M11, z = t.M21 };
            vim_transform.BasisZ = new vim.Vector3d { x = t.M02, y = t.M12, z = t.M22 };
            vim_transform.Orig = new vim.Vector3d { x = t.M03, y = t.M13, z = t.M23 };
            return vim_transform;
        }

    }
}
