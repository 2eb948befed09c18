/*
 * Sorts Forge items for the gallery table by modification date or size, and leaves name and any
 * other column to the base comparer. The base comparer also puts folders before files and swaps
 * the arguments for descending order, so the methods here compare in the ascending sense only.
 */
namespace cde.maingallery
{
    using static amazon.lib.Forge;
    using aux;
    using System;

    public class ForgeItemComparer : MainGalleryItemComparer<IForgeItemModel>
    {
        #region Singleton

        public static ForgeItemComparer Instance => LSingleton<ForgeItemComparer>.Instance;

        #endregion Singleton

        protected override Func<IForgeItemModel, IForgeItemModel, int> GetCompareMethod(PropTypeFlags sortingProp)
        {
            // Date wins when a flag value carries both bits.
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

        private int CompareSize(IForgeItemModel a, IForgeItemModel b)
        {
            // An item without a size is treated as size 0. It ties with empty files and sorts
            // before any non-empty file in ascending order.
            var aValue = !a.Size.HasValue ? 0 : a.Size.Value;
            var bValue = !b.Size.HasValue ? 0 : b.Size.Value;
            return aValue.CompareTo(bValue);
        }

        private int CompareModificationDate(IForgeItemModel a, IForgeItemModel b)
        {
            // Undated items rank lowest: first when ascending, last when descending, which is this
            // column's default.
            if (!a.ContentModifiedAt.HasValue && !b.ContentModifiedAt.HasValue)
                return 0;

            if (!a.ContentModifiedAt.HasValue)
                return -1;

            if (!b.ContentModifiedAt.HasValue)
                return 1;

            return a.ContentModifiedAt.Value.CompareTo(b.ContentModifiedAt.Value);
        }
    }
}
