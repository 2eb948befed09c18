/*
 * Maps path elements to main-gallery item ids, the reverse of the home-folder mapping. Ordinary
 * folder elements get a Box, Forge or Procore item id from their element id. Shortcut roots and
 * error elements give null.
 */
namespace cde.maingallery
{
	public class MainGalleryPSElementIdProvider : IPathSourceElementIdProvider<IMainGalleryItemId>
	{
		public IMainGalleryItemId TryGetId(PathSource.ErrorElement errorElement)
		{
			return null;
		}

		public IMainGalleryItemId TryGetId(PathSource.BoxElement boxElement)
		{
			if (!boxElement.IsShortcut())
			{
				return new BoxItemId(boxElement.Id);
			}
			return null;
		}

		public IMainGalleryItemId TryGetId(PathSource.ForgeElement forgeElement)
		{
			if (!forgeElement.IsShortcut())
			{
				return new ForgeItemId(forgeElement.Id);
			}
			return null;
		}

		public IMainGalleryItemId TryGetId(PathSource.ProcoreElement procoreElement)
		{
			if (!procoreElement.IsShortcut())
			{
				return new ProcoreItemId(procoreElement.Id);
			}
			return null;
		}
	}
}
