/*
 * Maps path elements to home-folder ids, and only shortcut (root) elements get one. Box keeps its
 * element id, while Forge and Procore use a fixed id per service. Non-shortcut and error elements
 * give null.
 */
using cde.homefolder;

namespace cde.maingallery
{
	public class HomeFolderPSElementIdProvider : IPathSourceElementIdProvider<IHomeFolderItemId>
	{
		public IHomeFolderItemId TryGetId(PathSource.ErrorElement errorElement)
		{
			return null;
		}

		public IHomeFolderItemId TryGetId(PathSource.BoxElement boxElement)
		{
			if (!boxElement.IsShortcut())
			{
				return null;
			}
			return new BoxHomeId(boxElement.Id);
		}

		public IHomeFolderItemId TryGetId(PathSource.ForgeElement forgeElement)
		{
			if (!forgeElement.IsShortcut())
			{
				return null;
			}
			return new ForgeHomeId();
		}

		public IHomeFolderItemId TryGetId(PathSource.ProcoreElement procoreElement)
		{
			if (!procoreElement.IsShortcut())
			{
				return null;
			}
			return new ProcoreHomeId();
		}
	}
}
