/*
 * Describes a Forge folder to open in the main gallery, with an optional selection, a breadcrumb
 * PathSource and search parameters. The factories build a default PathSource when none is passed.
 * The shortcut form opens the project root, which has no folder id and takes its title from
 * ForgeHelper. Clone methods copy every part except the one they replace.
 */
using static amazon.lib.Forge;

namespace cde.maingallery
{
	public class ForgeOpenData : BaseOpenData
	{
		public string FolderId { get; }

		public string FolderTitle { get; }

		public static ForgeOpenData GetForShortcut(IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForForgeShortcut();
			}
			return new ForgeOpenData(null, ForgeHelper.ForgeProjectTitle, itemToSelect, pathSource, searchData);
		}

		public static ForgeOpenData GetForFolder(FolderInfo folder, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForForge(folder);
			}
			return new ForgeOpenData(folder.id, ForgeHelper.GetName(folder), itemToSelect, pathSource, searchData);
		}

		/// <summary>
		/// The title may be null here, and it is not used when comparing instances.
		/// </summary>
		public static ForgeOpenData GetForFolder(string folderId, string folderTitle = null, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null)
		{
			if (pathSource == null)
			{
				pathSource = PathSource.CreateForForge(folderId);
			}
			return new ForgeOpenData(folderId, folderTitle, itemToSelect, pathSource, searchData);
		}

		private ForgeOpenData(string folderId, string folderTitle, IMainGalleryItemId itemToSelect = null, PathSource pathSource = null, SearchParams searchData = null) : base(itemToSelect, pathSource, searchData)
		{
			FolderId = folderId;
			FolderTitle = folderTitle;
		}

		public override void LoadIn(IMainGalleryItemsLoader loader)
		{
			loader.LoadFrom(this);
		}

		public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
		{
			return new ForgeOpenData(FolderId, FolderTitle, selection, PathSource, SearchData);
		}

		public override BaseOpenData CloneWithSearch(SearchParams searchData)
		{
			return new ForgeOpenData(FolderId, FolderTitle, ItemToSelect, PathSource, searchData);
		}

		/// <summary>
		/// FolderTitle is left out, so two instances with the same folder id and base state match
		/// even when their titles differ.
		/// </summary>
		public override bool IsSame(BaseOpenData otherData)
		{
			return otherData is ForgeOpenData forgeOpenData && FolderId == forgeOpenData.FolderId && base.IsSame(otherData);
		}
	}
}
