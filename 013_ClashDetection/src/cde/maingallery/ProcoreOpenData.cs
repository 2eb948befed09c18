namespace cde.maingallery
{
    using static amazon.lib.Procore;

    /// <summary>
    /// The class which implementation defines the behaviour of <see cref="MainGalleryWindowController"/>
    /// and other aspects after it's opened.
    /// For example: Scene it's opened in, what Shortcut is selected near the file name, 
    /// or which file is selected initially after going to new folder.
    /// </summary>
    public class ProcoreOpenData : BaseOpenData
    {
        /// <summary>
        /// Procore Folder Id.
        /// </summary>
        public long? FolderId { get; }

        #region Static method(s)

        /// <summary>
        /// Get new instance for Shortcut to Procore
        /// </summary>
        /// <param name="itemToSelect">Item to be selected in File Explorer.</param>
        /// <param name="pathSource">To which path we would return when Shortcut clicked.
        /// When null it will default to root of Procore.</param>
        /// <param name="searchData">Search parameters.</param>
        public static ProcoreOpenData GetForShortcut(IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null)
        {
            // When no path source is given the shortcut returns to the Procore root, and FolderId
            // stays null.
            if (pathSource == null)
            {
                pathSource = PathSource.CreateForProcoreShortcut();
            }

            // A null folder id here is what marks this instance as opened through the shortcut
            // rather than a specific folder.
            return new ProcoreOpenData(null, itemToSelect, pathSource, searchData);
        }

        /// <summary>
        /// Get new instance for basic navigation inside Procore.
        /// </summary>
        /// <param name="folder">Procore Folder.</param>
        /// <param name="itemToSelect">Item to be selected in File Explorer.</param>
        /// <param name="pathSource">To which path we would return when a Parent button in File Explorer is clicked.
        /// When null it will default to path described by parameter <paramref name="folder"/> - nothing more than itself.</param>
        /// <param name="searchData">Search parameters.</param>
        public static ProcoreOpenData GetForFolder(Folder folder,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null)
        {
            if (pathSource == null)
            {
                // Without a supplied path source the Parent button leads only back to this same
                // folder.
                pathSource = PathSource.CreateForProcore(folder);
            }

            // Reads folder.id directly, so a null folder throws here; callers holding only an id
            // should use the long? overload.
            return new ProcoreOpenData(folder.id, itemToSelect, pathSource, searchData);
        }

        /// <summary>
        /// Get new instance for basic navigation inside Procore.
        /// </summary>
        /// <param name="folderId">Id of Procore Folder.</param>
        /// <param name="itemToSelect">Item to be selected in File Explorer.</param>
        /// <param name="pathSource">To which path we would return when a Parent button in File Explorer is clicked.
        /// When null it will default to path described by parameter <paramref name="folderId"/> - nothing more than itself.</param>
        /// <param name="searchData">Search parameters.</param>
        public static ProcoreOpenData GetForFolder(long? folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null)
        {
            if (pathSource == null)
            {
                // Same defaulting as the Folder overload, built from the id alone.
                pathSource = PathSource.CreateForProcore(folderId);
            }

            return new ProcoreOpenData(folderId, itemToSelect, pathSource, searchData);
        }

        #endregion Static method(s)

        /// <summary>
        /// Use static method <see cref="GetForShortcut(IMainGalleryItemId, PathSource, SearchParams)">GetForShortcut</see>
        /// or <see cref="GetForFolder(Folder, IMainGalleryItemId, PathSource, SearchParams)">GetForFolder</see> instead.
        /// </summary>
        private ProcoreOpenData(long? folderId,
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null)
            : base(itemToSelect, pathSource, searchData)
        {
            FolderId = folderId;
        }

        /// <summary>
        /// Loads Procore content (files, folders) from Procore loader based on this instances properties.
        /// </summary>
        /// <param name="loader">Loader to load files from.</param>
        public override void LoadIn(IMainGalleryItemsLoader loader)
        {
            // Double dispatch: the loader picks its Procore overload from the static type of this.
            loader.LoadFrom(this);
        }

        public override BaseOpenData CloneWithSearch(SearchParams searchData)
        {
            // Keeps folder, selection and path and swaps only the search, so the clone still
            // counts as the same folder in IsSame.
            return new ProcoreOpenData(FolderId, ItemToSelect, PathSource, searchData);
        }

        public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
        {
            // Keeps folder, path and search and swaps only the selection.
            return new ProcoreOpenData(FolderId, selection, PathSource, SearchData);
        }

        public override bool IsSame(BaseOpenData otherData)
        {
            // Data of another provider type is never the same, even when the base fields match.
            var other = otherData as ProcoreOpenData;
            if (other == null)
                return false;

            // Two nulls compare equal, so two shortcut openings with equal base data count as the
            // same.
            return FolderId == other.FolderId && base.IsSame(otherData);
        }
    }
}
