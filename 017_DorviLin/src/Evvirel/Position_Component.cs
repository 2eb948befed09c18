/*
 * Builds a placement component from a transform, either from a flat 12-value array or from a bare
 * position with identity rotation. Scale is always set to one.
 */
using System;

namespace Evvirel
{
    public class Position_Component : vim.Vimexp2.vPos_component
    {
        /// <summary>
        /// Expects 12 boxed doubles: a 3x3 rotation in row order (m00 to m22), then x, y, z; other
        /// element types make the casts throw.
        /// </summary>
        public Position_Component(object obj_transform)
        {
            Id = vimexp.Guid.NewGuid();
            var trn_arr = (obj_transform as Array);
            // A non-array argument leaves rotation, position and scale unset; only Id is assigned.
            if (trn_arr != null)
            {
                data.rotationD = new vimexp.Matrix3x3d()
                {
                    m00 = (double)trn_arr.GetValue(0),
                    m01 = (double)trn_arr.GetValue(1),
                    m02 = (double)trn_arr.GetValue(2),
                    m10 = (double)trn_arr.GetValue(3),
                    m11 = (double)trn_arr.GetValue(4),
                    m12 = (double)trn_arr.GetValue(5),
                    m20 = (double)trn_arr.GetValue(6),
                    m21 = (double)trn_arr.GetValue(7),
                    m22 = (double)trn_arr.GetValue(8)
                };
                data.position = new vimexp.Vector3d()
                {
                    x = (double)trn_arr.GetValue(9),
                    y = (double)trn_arr.GetValue(10),
                    z = (double)trn_arr.GetValue(11)
                };
                // Scale is never read from the array, so any scale baked into the rotation rows
                // stays there.
                data.scale = vim.Vector3.ONE;
            }
        }

        /// <summary>
        /// Places the prop at (x, y, z) without rotation.
        /// </summary>
        public Position_Component(double x, double y, double z, vimexp.Guid propId)
        {
            data.rotationD = new vimexp.Matrix3x3d()
            {
                m00 = 1,
                m01 = 0,
                m02 = 0,
                m10 = 0,
                m11 = 1,
                m12 = 0,
                m20 = 0,
                m21 = 0,
                m22 = 1
            };
            data.position = new vimexp.Vector3d()
            {
                x = x,
                y = y,
                z = z
            };
            data.prop_id = propId;
            data.scale = vim.Vector3.ONE;
        }
    }
}
