using Bentley.DgnPlatformNET;

namespace Evvirel
{
    /// <summary>
    /// The scene's units: feet, as Utils.UnitsToScale gives the model's storage unit in feet
    /// (m_scale), and m_UorPerStorage the UORs in one foot, which model coordinates are divided by.
    /// </summary>
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public double m_scale = 1.0;
        public double m_UorPerStorage = 1.0;

        public SceneDesc(DgnModel model)
        {
            data.cam_pos = new vim.Vector3 { x = 0, y = 0, z = 0 };
            data.cam_up = new vim.Vector3 { x = 0, y = 1, z = 0 };
            data.cam_dir = new vim.Vector3 { x = 1, y = 0, z = 0 };
            data.units = vimexp.Units.FEET;
            ModelInfo info = model.GetModelInfo();
            m_scale = Utils.UnitsToScale(info.GetStorageUnit());
            m_UorPerStorage = info.UorPerStorage * m_scale;
        }

        public static SceneDesc NewSceneDesc(DgnModel model)
        {
            return new SceneDesc(model);
        }
    }
}
