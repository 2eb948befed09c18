/*
 * Abstract description of what the main gallery should open: an optional item to select, optional
 * search parameters and an optional path source that subclasses may reassign. Subclasses load
 * themselves into a loader and build copies carrying a new search or selection.
 */
#nullable enable

namespace cde.maingallery {
    public abstract class BaseOpenData {
        public IMainGalleryItemId? ItemToSelect { get; }
        public SearchParams? SearchData { get; }
        public PathSource? PathSource { get; protected set; }

        public abstract void LoadIn(IMainGalleryItemsLoader loader);
        public abstract BaseOpenData CloneWithSearch(SearchParams searchData);
        public abstract BaseOpenData CloneWithSelection(IMainGalleryItemId selection);

        protected BaseOpenData(IMainGalleryItemId? itemToSelect = null, PathSource? pathSource = null, SearchParams? searchData = null) {
            ItemToSelect = itemToSelect;
            PathSource = pathSource;
            SearchData = searchData;
        }

        /// <summary>
        /// The base comparison looks only at the search parameters. Two objects with different
        /// ItemToSelect or PathSource still count as the same unless a subclass overrides this.
        /// </summary>
        public virtual bool IsSame(BaseOpenData otherData) {
            return SearchParams.IsSame(SearchData, otherData.SearchData);
        }
    }
}
