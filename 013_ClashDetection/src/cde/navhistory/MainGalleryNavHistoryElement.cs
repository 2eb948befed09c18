/*
 * History entry for a main-gallery view. It keeps the open data returned by
 * CloneWithSelection(null) instead of the passed object, so the selection is not part of the
 * entry. Sameness checks and reopening both use that stored data.
 */
using cde.maingallery;

namespace cde.navhistory
{
	public class MainGalleryNavHistoryElement : INavHistoryElement
	{
		private BaseOpenData openData;

		public MainGalleryNavHistoryElement(BaseOpenData openData)
		{
			this.openData = openData.CloneWithSelection(null);
		}

		public void OpenIn(INavHistoryElementOpener opener)
		{
			opener.ShowMainGallery(openData);
		}

		public bool IsSame(INavHistoryElement otherElement)
		{
			MainGalleryNavHistoryElement mainGalleryNavHistoryElement = otherElement as MainGalleryNavHistoryElement;
			if (mainGalleryNavHistoryElement == null)
			{
				return false;
			}
			return openData.IsSame(mainGalleryNavHistoryElement.openData);
		}
	}
}
