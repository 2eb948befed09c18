/*
 * Builds the scene descriptor from the active Navisworks viewpoint. Camera position, up vector and
 * view direction are converted from Z-up to Y-up by mapping (x, y, z) to (x, z, -y), and units
 * come from the shared unit info.
 */
using vim.Vimexp2;

namespace Evvirel
{
    using amazon.lib;
    using Autodesk.Navisworks.Api;
    using static vimexp.Utils;

    internal class SceneDesc : SceneDescriptor
    {
        public static SceneDesc NewSceneDesc() => new SceneDesc();
        
        /// <summary>
        /// The constructor body runs after this initialiser, so the camera position is always
        /// divided by 1.0 there.
        /// </summary>
        public double m_scale = 1.0;

        public SceneDesc()
        {
            var vp = (Viewpoint)Application.ActiveDocument.CurrentViewpoint;

            var d = data;
            d.cam_pos = new vim.Vector3
            {
                x = (float)(vp.Position.X / m_scale),
                y = (float)(vp.Position.Z / m_scale),
                z = (float)(-vp.Position.Y / m_scale)
            };
            data.location = new vimexp.ProjectLocation
            {
                Angle = 0f
            };

            if (vp.HasWorldUpVector)
            {
                d.cam_up = new vim.Vector3
                {
                    x = (float)vp.WorldUpVector.X,
                    y = (float)vp.WorldUpVector.Z,
                    z = -(float) vp.WorldUpVector.Y
                };
            }
            else
            {
                // Without a world up vector, the camera uses +Y, which is the up axis after
                // conversion.
                d.cam_up = new vim.Vector3
                {
                    x = 0,
                    y = 1,
                    z = 0
                };
            }

            var rot = vp.Rotation;
            var baseRot = new Rotation3D(0, 0, -1, 0);
            var invRot = rot.Invert();
            // Rotates the base direction (0, 0, -1) by the viewpoint rotation as rot · v · rot⁻¹.
            // The result's A, B and C give the view direction, swapped to Y-up like the position.
            var tmp = Utils.MultiplyRotation3D(baseRot, invRot);
            var res = Utils.MultiplyRotation3D(rot, tmp);

            d.cam_dir = new vim.Vector3
            {
                x = (float)res.A,
                y = (float)res.C,
                z = (float)-res.B
            };

            data.units = vimexp.Utils.UnitInfo.Get().units;
        }
    }
}
