/*
 * Adapts the list picker to pick one item at a time. The list sorts groups and items with the
 * natural-order comparer and has multi-item operations turned off. A toggle is reported as
 * OnItemClicked with the item's data, and RefreshSelection marks the presenter whose data matches
 * the given selection using the subclass's IsSameData.
 */
using aux;
using System;
using System.Collections.Generic;
using ui;
using ui.groups_list;
using ui6;

namespace info
{
    public abstract class ListInfoSinglePickerPresenter<VIEW, DATA, PRESENTER> :
        ListInfoPickerPresenter<VIEW, DATA, PRESENTER>
        where VIEW : class, IClickable, IViewPrefab, IHasHeight
        where PRESENTER : class, IListItemPresenter6<DATA>
    {
        public event Action<DATA> OnItemClicked;
        
        protected override GroupsListGeneric<PRESENTER> CreateItemsList()
        {
            var comparer = NaturalOrderComparer.Instance;
            // One comparer instance orders both the groups and the items within each group.
            var result = new GroupsListGeneric<PRESENTER>(dropdown.ListBuilder, groupsComparer: comparer, orderInGroupComparer: comparer);
            result.ToggleMultiOpertaions(false);

            return result;
        }

        protected override void ConfigureView() {
            dropdown.SetClearSelectionButtonActive(false);
            dropdown.SetBottomBarButtonsActive(true, false, false);
        }

        protected override void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            // Only 1 item at most is expected

            DATA dataOfTheSelectedItem = toggledItems[0].data.data;
            // Only the first entry's data is reported, matching the single-item mode set in
            // CreateItemsList.
            OnItemClicked?.Invoke(dataOfTheSelectedItem);
        }

        protected abstract bool IsSameData(DATA a, DATA b);

        /// <summary>
        /// Every presenter is set explicitly, so a previously toggled item is untoggled when the
        /// selection changes. A selection that matches nothing leaves every presenter untoggled.
        /// </summary>
        public void RefreshSelection(DATA selection)
        {
            foreach (var presenter in allPresenters)
            {
                var shouldToggle = IsSameData(presenter.data, selection);
                presenter.Toggle(shouldToggle);
            }
        }
    }
}
