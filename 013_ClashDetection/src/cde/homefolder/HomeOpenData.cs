
/*
 * Carries the optional item to select when the home folder opens, and compares two such requests.
 * Two requests without an item are equal, one with and one without are not, and two with items
 * defer to the ids' IsSame.
 */
namespace cde.homefolder
{
	public class HomeOpenData
	{
		public IHomeFolderItemId ItemToSelect { get; }
	
		public HomeOpenData(IHomeFolderItemId itemToSelect = null)
		{
			ItemToSelect = itemToSelect;
		}

		public bool IsSame(HomeOpenData other)
		{
			var hasItemToSelect = ItemToSelect != null;
			var otherHasItemToSelect = other.ItemToSelect != null;

			if (hasItemToSelect != otherHasItemToSelect)
			{
				return false;
			}
			else if (hasItemToSelect && otherHasItemToSelect)
			{
				return ItemToSelect.IsSame(other.ItemToSelect);
			}
			else if (!hasItemToSelect && !otherHasItemToSelect)
			{
				return true;
			}

			return false;
		}
	}
}
