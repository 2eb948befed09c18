/*
 * Presents the grid filter, which combines a scope radio group with a custom view that lists grid
 * members; both are built from the shared prefabs. Radio clicks and the view's select or unselect
 * requests are only forwarded as events. The owner decides the result and pushes items, selection
 * and scope back through the Refresh methods, which also update the selection caption and header
 * toggle. Opening the dropdown focuses the search field, and closing it clears the search and
 * raises OnSelectionCompleted, which marks the end of one selection session.
 */
using aux;
using input2;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class GridFilterPresenter : CustomFilterPresenter<GridFilterCustomViewPresenter>, IListFilterPresenter<GridMem>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private GridFilterCustomViewPresenter customViewPresenter;

        public event Action<ClashResultFilterScope> OnScopeClicked;
        public event Action<IEnumerable<GridMem>, bool> OnChangeSelectItemsRequested;
        public event Action OnSelectionCompleted;

        public override string Title => UserText.Filters_Grid;
        protected override bool AllowDeactivate => false;
        protected override GridFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public GridFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            customViewPresenter = new GridFilterCustomViewPresenter(prefabs);
            customViewPresenter.OnChangeSelectItemsRequested += CustomViewPresenter_OnChangeSelectItemsRequested;
        }

        public void RefreshItems(IEnumerable<GridMem> allItems, IEnumerable<GridMem> selectedItems)
        {
            customViewPresenter.RefreshItems(allItems, selectedItems);
            RefreshSelectionCaption();
            // The header toggle is on only for a non-null selection that has at least one item.
            RefreshHeaderToggleState(selectedItems != null && selectedItems.Any());
        }

        public void RefreshSelection(IEnumerable<GridMem> selectedItems, bool reGroup)
        {
            // The reGroup flag is passed through unchanged to the view.
            customViewPresenter.RefreshSelection(selectedItems, reGroup);
            RefreshSelectionCaption();
            RefreshHeaderToggleState(selectedItems != null && selectedItems.Any());
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }

        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }

        private void CustomViewPresenter_OnChangeSelectItemsRequested(IEnumerable<GridMem> items, bool state)
        {
            OnChangeSelectItemsRequested?.Invoke(items, state);
        }

        protected override string GetSelectionCaption()
        {
            return customViewPresenter.GetSelectionCaption();
        }

        /// <summary>
        /// Any selection makes the title caption null; with no selection, the base caption is used.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (customViewPresenter.CheckHasAnySelection())
            {
                return null;
            }

            return base.GetTitleCaption();
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();

            // The lists are active only while the dropdown is expanded.
            customViewPresenter.SetListsActive(dropdown.Expanded);
            if (dropdown.Expanded)
            {
                customViewPresenter.TryFocusSearch();
            }
            else
            {
                // The search is cleared before OnSelectionCompleted is raised, so handlers see an
                // empty search.
                customViewPresenter.ClearSearch();
                OnSelectionCompleted?.Invoke();
            }
        }

        public override void Consume(IReusableData inputData)
        {
            base.Consume(inputData);
            // Input goes to the custom view without the IsActive check that the advanced
            // automation and search set filters use.
            customViewPresenter.Consume(inputData);
        }

        public override void Fill(Input2Log log)
        {
            // The log holds a heading, then the base state, then the view's state indented by one
            // tab; AddTab and RemoveTab must stay paired so later entries are not left indented.
            log.Add("Grid filter");
            base.Fill(log);
            log.AddTab();
            customViewPresenter.Fill(log);
            log.RemoveTab();
        }

    }
}
