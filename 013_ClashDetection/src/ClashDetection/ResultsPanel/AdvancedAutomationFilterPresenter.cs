/*
 * Presents the advanced automation rule filter in the filters panel by wrapping a custom view
 * presenter that owns the rule list and the filter mode. The view's test-rules, selection-change
 * and mode-change events are re-raised from here, so outside code never subscribes to the inner
 * view. Callers push rule lists and selections in through RefreshItems and RefreshSelection, and
 * each refresh also updates the title caption, selection caption and header toggle. The selection
 * is not stored here; captions are read back from the view each time. Input reaches the view only
 * while it is active.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationFilterPresenter : CustomFilterPresenter<AdvancedAutomationFilterCustomViewPresenter>
    {
        private AdvancedAutomationFilterCustomViewPresenter customViewPresenter;

        public event Action OnTestAutomationRulesClicked;
        public event Action<IEnumerable<AdvancedAutomationRuleWrapper>, bool> OnItemsSelectionStateChanged;
        public event Action<ListFilterMode> OnListFilterModeChanged;

        public override string Title => UserText.Filters_AdvancedAutomation;
        /// <summary>
        /// Unlike the grid, search set and selection filters, this filter returns true here, so the
        /// base presenter may deactivate it.
        /// </summary>
        protected override bool AllowDeactivate => true;
        protected override AdvancedAutomationFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public AdvancedAutomationFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            customViewPresenter = new AdvancedAutomationFilterCustomViewPresenter(prefabs);
            // The lambdas read this presenter's events when they run, not when they are attached,
            // so subscribers added after construction are still reached.
            customViewPresenter.OnTestAutomationRulesClicked += () => OnTestAutomationRulesClicked?.Invoke();
            customViewPresenter.OnItemsSelectionStateChanged += (items, state) => OnItemsSelectionStateChanged?.Invoke(items, state);
            customViewPresenter.OnFilterModeChanged += FilterModeChangedHandler;
        }

        /// <summary>
        /// The plain filter name is used when nothing is selected, a negated name in NoneOf mode,
        /// and an empty string for a selection in any other mode.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (!customViewPresenter.HasAnySelectedItem())
            {
                return UserText.Filters_AdvancedAutomation;
            }

            if (customViewPresenter.CurrentFilterMode == ListFilterMode.NoneOf)
            {
                return UserText.Filters_AdvancedAutomationNot;
            }

            return string.Empty;
        }

        public void SetMode(ListFilterMode mode)
        {
            customViewPresenter.SetFilterMode(mode);
            // The title caption depends on the current mode, so it is refreshed after the mode is
            // set.
            RefreshTitleCaption();
        }
        
        public void SetNoAdavancedAutomationValue(bool value)
        {
            customViewPresenter.SetNoAdavancedAutomationValue(value);
        }

        public void RefreshSelection(IEnumerable<AdvancedAutomationRuleWrapper> selection, bool reGroup)
        {
            customViewPresenter.RefreshSelection(selection, reGroup);
            RefreshTitleCaption();
            RefreshSelectionCaption();
            // The header toggle is on only when the view reports at least one selected rule.
            RefreshHeaderToggleState(customViewPresenter.HasAnySelectedItem());
        }

        public void RefreshItems(IEnumerable<AdvancedAutomationRuleWrapper> rules)
        {
            customViewPresenter.RefreshItems(rules);  
            RefreshTitleCaption();
            RefreshSelectionCaption();
            // A new rule list turns the header toggle off without asking the view whether any rule
            // is still selected, unlike RefreshSelection.
            RefreshHeaderToggleState(false);
        }

        public void SetDefaultState(bool value)
        {
            CustomViewPresenter.SetDefaultState(value);
        }

        protected override string GetSelectionCaption()
        {
            if (customViewPresenter.HasAnySelectedItem())
            {
                return customViewPresenter.GetSelectionCaption();
            }

            return UserText.None;
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();

            // The list builder runs only while the dropdown is expanded.
            customViewPresenter.SetIsListBuilderActive(dropdown.Expanded);
        }

        private void FilterModeChangedHandler(ListFilterMode mode)
        {
            OnListFilterModeChanged?.Invoke(mode);
        }

        public override void Consume(IReusableData inputData)
        {
            base.Consume(inputData);
            
            // The base presenter handles input first; the custom view gets the same input only
            // while it is active.
            if (customViewPresenter.IsActive)
            {
                customViewPresenter.Consume(inputData);
            }
        }
    }
}
