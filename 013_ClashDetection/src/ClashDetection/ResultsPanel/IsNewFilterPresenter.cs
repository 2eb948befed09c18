/*
 * Runs the "is new" filter: a fixed true/false list plus a scope radio group. Deactivating,
 * searching and clearing the selection are turned off through the overridden flags. Every change
 * of items, selection or scope recomputes the title caption. While something is selected, the
 * caption includes the current scope.
 */
using aux;

namespace ClashDetection.ResultsPanel
{
    public class IsNewFilterPresenter : ListFilterPresenter<DropdownItemMulti, bool, IsNewFilterItemPresenter>
    {
        public override string Title { get { return UserText.Filters_IsNew; } }

        protected override bool AllowDeactivate { get { return false; } }

        protected override bool AllowSearchItems { get { return false; } }
        
        protected override bool AllowClearSelection { get { return false; } }

        /// <summary>
        /// Radio group for the "Scope" filter.
        /// </summary>
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        /// <summary>
        /// Raised with the clicked scope; the radio group is not updated here, and the owner must
        /// call RefreshScope.
        /// </summary>
        public event System.Action<ClashResultFilterScope> OnScopeClicked;

        public IsNewFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
            // The group is built from shared radio prefabs and registered with the base through
            // AddRadioGroup.
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += (scope) => { OnScopeClicked?.Invoke(scope); };
            AddRadioGroup(scopeRadioGroup);
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
            RefreshTitleCaption();
        }

        /// <summary>
        /// The caption is recomputed after the base has applied the items, so CheckHasAnySelection
        /// sees the new state.
        /// </summary>
        public override void RefreshItems(System.Collections.Generic.IEnumerable<bool> items, System.Collections.Generic.IEnumerable<bool> selectedItems)
        {
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(System.Collections.Generic.IEnumerable<bool> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override IsNewFilterItemPresenter CreatePresenterFor(bool item, DropdownItemMulti itemPrefab)
        {
            return new IsNewFilterItemPresenter(itemPrefab, item);
        }

        /// <summary>
        /// With a selection, the scope caption is inserted into Filters_XIsNewFormat; without one,
        /// the plain filter name is shown.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection())
            {
                var scopeCaption = ClashDetectionDataHelper.GetCaption(scopeRadioGroup.Value);
                return string.Format(UserText.Filters_XIsNewFormat, scopeCaption);
            }

            return UserText.Filters_IsNew;
        }
    }
}
