using aux;
using cde.maingallery;

namespace cde.homefolder
{
	/// <summary>
	/// Opens a home folder entry: the main gallery at the storage's shortcut root. Each model calls
	/// the overload for its own type (HomeFolderMode's double dispatch).
	/// </summary>
	public class HomeFolderItemOpener
	{
		public void Open(HomeFolderBoxItemModel model)
		{
			LSingleton<Gallery>.Instance.ShowMainGallery(BoxOpenData.GetForShortcut(model.Shortcut));
		}

		public void Open(HomeFolderForgeItemModel model)
		{
			LSingleton<Gallery>.Instance.ShowMainGallery(ForgeOpenData.GetForShortcut());
		}

		public void Open(HomeFolderProcoreItemModel model)
		{
			LSingleton<Gallery>.Instance.ShowMainGallery(ProcoreOpenData.GetForShortcut());
		}
	}
}
