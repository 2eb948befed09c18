/*
 * Scene descriptor that sets a default camera at the origin looking along +X with +Y up and
 * millimetre units. It sets m_scale to 304.8, which GetScale also returns as a constant.
 */
using vimexp;
using Vector3 = vim.Vector3;

namespace Evvirel
{
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public double m_scale = 1.0;
        public SceneDesc()
        {
            this.data.cam_pos = new Vector3() { x = 0, y = 0, z = 0 };
            this.data.cam_up = new Vector3() { x = 0, y = 1, z = 0 };
            this.data.cam_dir = new Vector3() { x = 1, y = 0, z = 0 };
            this.data.units = Units.MILLIMETERS;
            this.m_scale = 304.8;
        }

        public static void GetUIScale() {
        }
        public static double GetScale() {
            return 304.8;
        }
    }
}
