/*
 * Describes a Box folder to open in the main gallery, along with an optional item to select, a
 * breadcrumb PathSource and search parameters. The factories accept a shortcut, a folder, a short
 * item or a bare id. When no PathSource is passed, each factory builds one that matches its input.
 * Instances do not change after construction, and each Clone method copies every part but the one
 * it replaces.
 */
using static amazon.lib.Box;
using static vim.ProjectExternalLinks;

namespace cde.maingallery
{
	public class BoxOpenData : BaseOpenData
	{
		public string FolderId { get; }

		/// <summary>
		/// A shortcut opens the folder named by its path_id, and its default PathSource starts as a
		/// ready root element with nothing to load.
		/// </summary>
		public static BoxOpenData GetForShortcut(Shortcut shortcut, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForBoxShortcut(shortcut);
			}
			return new BoxOpenData(shortcut.path_id, itemToSelect, pathSource, searchData);
		}

		public static BoxOpenData GetForFolder(Folder folder, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForBox(folder);
			}
			return new BoxOpenData(folder.id, itemToSelect, pathSource, searchData);
		}

		public static BoxOpenData GetForFolder(ItemShort itemShort, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForBox(itemShort.id);
			}
			return new BoxOpenData(itemShort.id, itemToSelect, pathSource, searchData);
		}

		public static BoxOpenData GetForFolder(string folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForBox(folderId);
			}
			return new BoxOpenData(folderId, itemToSelect, pathSource, searchData);
		}

		private BoxOpenData(string folderId, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null) : base(itemToSelect, pathSource, searchData)
		{
			FolderId = folderId;
		}

		/// <summary>
		/// Calls the loader's BoxOpenData overload, so each open-data kind reaches its own loading
		/// code.
		/// </summary>
		public override void LoadIn(IMainGalleryItemsLoader loader)
		{
			loader.LoadFrom(this);
		}

		public override BaseOpenData CloneWithSearch(SearchParams searchData)
		{
			return new BoxOpenData(FolderId, ItemToSelect, PathSource, searchData);
		}

		public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
		{
			return new BoxOpenData(FolderId, selection, PathSource, SearchData);
		}

		/// <summary>
		/// The folder id must match, as well as the shared parts that the base class compares.
		/// </summary>
		public override bool IsSame(BaseOpenData otherData)
		{
			return otherData is BoxOpenData boxOpenData && FolderId == boxOpenData.FolderId && base.IsSame(otherData);
		}
	}
}
