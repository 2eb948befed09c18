/*
 * Defaults for the scene descriptor: a camera at the origin looking along +X with +Y up, and units
 * in inches.
 */
using vim.Vimexp2;

namespace Beldelin
{
	internal class SceneDesc : SceneDescriptor
	{
		public static SceneDesc NewSceneDesc()
		{
			return new SceneDesc();
		}

		public SceneDesc()
		{
			data.cam_pos = new vim.Vector3 { x = 0, y = 0, z = 0 };
			data.cam_dir = new vim.Vector3 { x = 1, y = 0, z = 0 };
			data.cam_up = new vim.Vector3 { x = 0, y = 1, z = 0 };
			data.units = vimexp.Units.INCHES;
		}
	}
}
