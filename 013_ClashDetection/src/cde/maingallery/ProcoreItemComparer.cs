/*
 * Sorts Procore items by modification date and leaves every other column to the base comparer. The
 * base comparer puts folders first and handles descending order by swapping the arguments.
 */
namespace cde.maingallery
{
    using aux;
    using System;

    /// <summary>
    /// Class which goal is to sort items in Table View (columns) like Name or Date.
    /// </summary>
    public class ProcoreItemComparer : MainGalleryItemComparer<IProcoreItemModel>
    {
        #region Singleton

        public static ProcoreItemComparer Instance => LSingleton<ProcoreItemComparer>.Instance;

        #endregion Singleton

        protected override Func<IProcoreItemModel, IProcoreItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // There is no Size branch here, so a Size request falls through to name order.
            if ((sortingProp & PropTypeFlags.ModificationDate) == PropTypeFlags.ModificationDate)
            {
                return CompareModificationDate;
            }
            
            return base.GetCompareMethod(sortingProp);
        }

        private int CompareModificationDate(IProcoreItemModel a, IProcoreItemModel b)
        {
            // Items without a date rank below dated ones: first when ascending, last when
            // descending, which is this column's default.
            if (!a.ModificationDate.HasValue && !b.ModificationDate.HasValue)
                return 0;

            if (!a.ModificationDate.HasValue)
                return -1;

            if (!b.ModificationDate.HasValue)
                return 1;

            return a.ModificationDate.Value.CompareTo(b.ModificationDate.Value);
        }
    }
}
