/*
 * Implements a list filter whose items are boolean values captioned as grouped or ungrouped, shown
 * as multi-select dropdown items. The filter has no search, no clear and no radio group, and it
 * can be deactivated. The title caption is refreshed after every item or selection refresh.
 */
namespace ClashDetection
{
    using System;
    using System.Collections.Generic;
    public class GroupingFilterPresenter : ListFilterPresenter<DropdownItemMulti, bool, GroupingFilterItemPresenter>
    {
        public override string Title => aux.UserText.Filters_Grouping;
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => false;
        protected override bool AllowClearSelection => false;
        
        public GroupingFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs) {}

        public override void RefreshItems(IEnumerable<bool> items, IEnumerable<bool> selectedItems)
        {
            // The base refresh runs first, so the title is computed from the updated items and
            // selection.
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<bool> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override GroupingFilterItemPresenter CreatePresenterFor(bool item, DropdownItemMulti itemPrefab)
        {
            return new GroupingFilterItemPresenter(itemPrefab, item);
        }
        
        /// <summary>
        /// The title is blank once any value is selected and shows the grouping label while none
        /// is.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection())
                return String.Empty;

            return aux.UserText.Filters_Grouping;
        }
    }
    
    public class GroupingFilterItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, bool>
    {
        /// <summary>
        /// The value's ToString, True or False, is passed as the order key within the group.
        /// </summary>
        public GroupingFilterItemPresenter(DropdownItemMulti prefab, bool data) : 
            base(prefab, data, data.ToString()) { }

        protected override string GetCaption()
        {
            return data ? aux.UserText.Filters_Grouped : aux.UserText.Filters_Ungrouped;
        }

        protected override void RefreshView()
        {
            // The refresh is skipped while no view is attached; the last flag is always false for
            // these items.
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled, false);
        }
    }
}
