namespace cde.maingallery
{
    using cde.util;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Sorts folders before files whatever the direction, then compares by the chosen property. One
    /// comparer is shared, so its sort state is kept across views.
    /// </summary>
    public abstract class MainGalleryItemComparer<T> : IMainGalleryItemComparer, IComparer<T> where T : IMainGalleryItemModel
    {
        #region IMainGalleryItemComparer implementation

        public PropTypeFlags SortingProp { get; private set; }

        public bool IsAscending { get; private set; }

        #endregion IMainGalleryItemComparer implementation

        public MainGalleryItemComparer()
        {
            SortingProp = PropTypeFlags.NONE;
            // SortingProp is NONE here, so this starts ascending by name.
            IsAscending = GetDefaultAscendingForCurrentProp();
        }

        public void ToggleSorting(PropTypeFlags prop)
        {
            // Clicking the active column flips the direction; a new column starts in its own
            // default direction.
            if (SortingProp == prop)
            {
                IsAscending = !IsAscending; // Toggle asc/desc
            }
            else
            {
                SortingProp = prop;
                IsAscending = GetDefaultAscendingForCurrentProp();
            }
        }

        #region IComparer implementation

        public int Compare(T a, T b)
        {
            // Only items of the same kind go through the property comparison and its direction.
            if (a.IsFolder == b.IsFolder)
            {
                var compareMethodForProp = GetCompareMethod(SortingProp);
                // Descending swaps the arguments instead of negating, so the null-date rules
                // reverse with the direction.
                return IsAscending ? compareMethodForProp(a, b) : compareMethodForProp(b, a);
            }

            // Folders stay on top in both directions.
            return a.IsFolder ? -1 : 1;
        }

        #endregion IComparer implementation

        protected int CompareByName(T a, T b)
        {
            return aux.NaturalOrderComparer.Instance.Compare(a.Name, b.Name);
        }

        /// <summary>
        /// Get comparator for a single given prop (within <paramref name="sortingProp"/>).
        /// </summary>
        /// <param name="sortingProp"><see cref="PropTypeFlags"/>.</param>
        /// <returns>Comparator(comparison method like CompareA(A, B): int) which would compare just given prop.</returns>
        protected virtual Func<T, T, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // The fallback for NONE and any unhandled flag is to sort by name.
            return CompareByName;
        }

        /// <summary>
        /// If <see cref="SortingProp">SortingProp</see> is <b>not</b> one of: Size, ModificationDate - sorting should sort
        /// on the first table click in "natural" order (from A to Z, from small value to big), so let "IsAscending" be True.
        /// For Size and ModificationDate we return false. This can change when different sorting props are added.
        /// </summary>
        /// <returns>Default value for IsAscending.</returns>
        private bool GetDefaultAscendingForCurrentProp()
        {
            // Exact matches only, so a combined flag value defaults to ascending.
            switch (SortingProp)
            {
                case PropTypeFlags.ModificationDate:
                    return false;

                case PropTypeFlags.Size:
                    return false;

                default:
                    return true;
            }
        }
    }
}
