/*
 * Sorts Box items for the gallery table by modification date or size, and leaves name and every
 * other column to the base comparer. The base comparer also keeps folders ahead of files and swaps
 * the arguments for descending order, so each method here only compares two items in the ascending
 * sense.
 */
namespace cde.maingallery
{
    using aux;
    using System;

    public class BoxItemComparer : MainGalleryItemComparer<BoxItemModel>
    {
        #region Singleton

        /// <summary>
        /// Presenters built from this property receive the object that LSingleton provides, along
        /// with whatever sorting state that object holds.
        /// </summary>
        public static BoxItemComparer Instance => LSingleton<BoxItemComparer>.Instance;

        #endregion Singleton

        protected override Func<BoxItemModel, BoxItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // ModificationDate is tested first, so a flag value carrying both bits sorts by date.
            if ((sortingProp & PropTypeFlags.ModificationDate) == PropTypeFlags.ModificationDate)
            {
                return CompareModificationDate;
            }
            else if ((sortingProp & PropTypeFlags.Size) == PropTypeFlags.Size)
            {
                return CompareSize;
            }

            return base.GetCompareMethod(sortingProp);
        }

        private int CompareSize(BoxItemModel a, BoxItemModel b)
        {
            // Folders count as size 0. The base comparer only calls this for two folders or for
            // two files, so folders always tie with each other here.
            var aValue = a.IsFolder ? 0 : a.Item.size;
            var bValue = b.IsFolder ? 0 : b.Item.size;
            return aValue.CompareTo(bValue);
        }

        private int CompareModificationDate(BoxItemModel a, BoxItemModel b)
        {
            // Undated items rank below dated ones: ascending puts them first, and descending, this
            // column's default, puts them last.
            if (!a.Item.ContentModifiedAt.HasValue && !b.Item.ContentModifiedAt.HasValue)
                return 0;

            if (!a.Item.ContentModifiedAt.HasValue)
                return -1;

            if (!b.Item.ContentModifiedAt.HasValue)
                return 1;

            return a.Item.ContentModifiedAt.Value.CompareTo(b.Item.ContentModifiedAt.Value);
        }
    }
}
