/*
 * Presents the filter by current selection, which has scope and match radio groups plus a custom
 * view with the selection count, clear and update actions and an auto-update toggle. Each user
 * action is forwarded as an event, and the owner pushes state back through the Refresh methods.
 * The filter's active flag is the only state kept here, and it alone drives the selection caption
 * and header toggle.
 */
using aux;
using input2;
using System;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class SelectionFilterPresenter : CustomFilterPresenter<SelectionFilterCustomViewPresenter>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private ClashResultEntitiesMatchRadioGroup matchRadioGroup;
        private SelectionFilterCustomViewPresenter customViewPresenter;
        /// <summary>
        /// Set only by RefreshIsFilterActive; false gives the caption None and true gives On.
        /// </summary>
        private bool isFilterActive;
        
        public event Action OnClearSelectionRequested;
        public event Action OnUpdateSelectionClicked;
        public event Action OnToggleAutoUpdateModeClicked;
        public event Action<ClashResultFilterScope> OnScopeClicked;
        public event Action<ClashResultEntitiesMatch> OnMatchClicked;

        public override string Title => UserText.Filters_BySelection;
        protected override bool AllowDeactivate => false;
        protected override SelectionFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public SelectionFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            matchRadioGroup = new ClashResultEntitiesMatchRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            matchRadioGroup.OnOptionClicked += MatchRadioGroup_OnOptionClicked;
            AddRadioGroup(matchRadioGroup);

            customViewPresenter = new SelectionFilterCustomViewPresenter(prefabs.customFilters.selectionView);
            customViewPresenter.OnClearSelectionClick += CustomViewPresenter_OnClearSelectionClick;
            customViewPresenter.OnUpdateSelectionClick += CustomViewPresenter_OnUpdateSelectionClick;
            customViewPresenter.OnToggleAutoUpdateModeClicked += CustomViewPresenter_OnToggleAutoUpdateModeClicked;
        }

        public void RefreshSelection(int selectionCount)
        {
            // The count updates only the view; the caption and header toggle follow
            // isFilterActive, not the count.
            customViewPresenter.Refresh(selectionCount);
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }

        public void RefreshMatch(ClashResultEntitiesMatch match)
        {
            matchRadioGroup.RefreshCurrentOption(match);
        }
        
        public void RefreshIsAutoUpdateMode(bool isAutoUpdateMode)
        {
            customViewPresenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
        }

        public void RefreshIsFilterActive(bool isFilterActive)
        {
            this.isFilterActive = isFilterActive;
            customViewPresenter.RefreshIsFilterActive(isFilterActive);
            RefreshSelectionCaption();
            // The header toggle mirrors the active flag directly.
            RefreshHeaderToggleState(isFilterActive);
        }

        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }

        private void MatchRadioGroup_OnOptionClicked(ClashResultEntitiesMatch match)
        {
            OnMatchClicked?.Invoke(match);
        }

        private void CustomViewPresenter_OnUpdateSelectionClick()
        {
            OnUpdateSelectionClicked?.Invoke();
            // The update request is raised while the dropdown is still expanded, and the dropdown
            // is collapsed afterwards.
            dropdown.Expanded = false;
        }

        private void CustomViewPresenter_OnClearSelectionClick()
        {
            OnClearSelectionRequested?.Invoke();
            // Clearing closes the dropdown after raising the request, just as the update action
            // does.
            dropdown.Expanded = false;
        }

        private void CustomViewPresenter_OnToggleAutoUpdateModeClicked()
        {
            // Toggling auto-update leaves the dropdown open, unlike the clear and update actions.
            OnToggleAutoUpdateModeClicked?.Invoke();
        }

        protected override string GetSelectionCaption()
        {
            if (!isFilterActive)
            {
                return UserText.None;
            }

            return UserText.Filters_On;
        }
    }
}
