/*
 * Implements a list filter over user entries, with search and clear enabled and a radio group for
 * the result scope. Scope clicks are forwarded as OnScopeClicked. The title caption is refreshed
 * after scope, item or selection updates.
 */
namespace ClashDetection
{
    using System;
    using System.Collections.Generic;
    using ResultsPanel;
    
    public class IgnoredByFilterPresenter : ListFilterPresenter<
        DropdownItemMulti, 
        UserCoreFilterData, 
        UserFilterItemPresenter>
    {
        public event Action<ClashResultFilterScope> OnScopeClicked = delegate { };
        ClashResultFilterScopeRadioGroup scopeRadioGroup;
        
        public override string Title => aux.UserText.Filters_IgnoredBy;
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true;
        
        public IgnoredByFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(
                commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            // A click is only forwarded; the option shown changes when RefreshScope is called.
            scopeRadioGroup.OnOptionClicked += (mode) => OnScopeClicked(mode);
            AddRadioGroup(scopeRadioGroup);
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            // The option is set first and the title refreshed after it, so both show the same
            // scope.
            scopeRadioGroup.RefreshCurrentOption(scope);
            RefreshTitleCaption();
        }

        public override void RefreshItems(IEnumerable<UserCoreFilterData> items, IEnumerable<UserCoreFilterData> selectedItems)
        {
            // The base refresh runs before the title caption, so the caption reflects the new
            // items and selection.
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<UserCoreFilterData> selectedItems, bool reGroup)
        {
            // The same order applies to selection changes: the base updates first, then the title.
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override UserFilterItemPresenter CreatePresenterFor(UserCoreFilterData item, DropdownItemMulti itemPrefab)
        {
            return new UserFilterItemPresenter(itemPrefab, item);
        }
    }
}
