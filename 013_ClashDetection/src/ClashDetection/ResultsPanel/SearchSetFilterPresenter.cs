/*
 * Presents the search set filter, which has scope and match radio groups plus a custom view
 * listing the available search sets. Radio clicks are forwarded at once, but set picking is
 * batched: the view's selection is read and sent through OnApplySelectionRequested only when the
 * dropdown closes. The owner then calls RefreshSelection, which stores the list here because the
 * selection caption and warning caption are built from it rather than from the view. Warnings flag
 * sets that are no longer loaded and sets whose status string is not empty.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.ResultsPanel
{
    using Marker = vim.Marker;
    public class SearchSetFilterPresenter : CustomFilterPresenter<SearchSetFilterCustomViewPresenter>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private ClashResultEntitiesMatchRadioGroup matchRadioGroup;
        private SearchSetFilterCustomViewPresenter customViewPresenter;
        /// <summary>
        /// The last list passed to RefreshSelection, kept by reference; null or empty means no sets
        /// are selected.
        /// </summary>
        private List<SetRef> selectedSets;

        public event Action<List<SetRef>> OnApplySelectionRequested;
        public event Action<ClashResultFilterScope> OnScopeClicked; 
        public event Action<ClashResultEntitiesMatch> OnMatchClicked; 
        
        public override string Title => UserText.Filters_SearchSets;
        protected override bool AllowDeactivate => false;
        protected override SearchSetFilterCustomViewPresenter CustomViewPresenter => customViewPresenter;

        public SearchSetFilterPresenter(FiltersPanel.Prefabs prefabs) : base(prefabs.header, prefabs.customFilters.dropdown)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);

            matchRadioGroup = new ClashResultEntitiesMatchRadioGroup(prefabs.radio.group, prefabs.radio.groupItem);
            matchRadioGroup.OnOptionClicked += MatchRadioGroup_OnOptionClicked;
            AddRadioGroup(matchRadioGroup);

            customViewPresenter = new SearchSetFilterCustomViewPresenter(prefabs.customFilters.searchSetView);
        }

        public void RefreshAvailableSets(List<MarkerSearchSet> mssList)
        {
            customViewPresenter.RefreshAvailableSets(mssList);
        }

        public void RefreshSelection(List<SetRef> setRefs)
        {
            selectedSets = setRefs;
            customViewPresenter.RefreshSelection(setRefs);
            RefreshSelectionCaption();
            RefreshWarningCaption();
            // The header toggle is on for any non-null, non-empty selection.
            RefreshHeaderToggleState(setRefs != null && setRefs.Any());
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
        }

        public void RefreshMatch(ClashResultEntitiesMatch match)
        {
            matchRadioGroup.RefreshCurrentOption(match);
        }

        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }

        private void MatchRadioGroup_OnOptionClicked(ClashResultEntitiesMatch match)
        {
            OnMatchClicked?.Invoke(match);
        }

        protected override void Dropdown_OnExpandedChanged()
        {
            base.Dropdown_OnExpandedChanged();

            var expanded = dropdown.Expanded;
            customViewPresenter.SetListActive(expanded);

            // Closing sends the view's current selection out and then clears the search; opening
            // tries to focus the search field.
            if (!expanded)
            {
                var newSelection = customViewPresenter.GetCurrentSelection();
                OnApplySelectionRequested?.Invoke(newSelection);
                customViewPresenter.ClearSearch();                
            }
            else
            {
                customViewPresenter.TryFocusSearch();
            }
        }

        protected override string GetSelectionCaption()
        {
            if (selectedSets == null || selectedSets.Count == 0)
            {
                return UserText.None;
            }

            // Each selected set contributes its name through HelperV5.GetSearchSetName.
            return ListUtil.FormStringGeneric(selectedSets, null, HelperV5.GetSearchSetName);
        }

        protected override string GetWarningCaption()
        {
            if (selectedSets == null || selectedSets.Count == 0)
            {
                return null;
            }

            List<string> warnings = null;
            foreach(var selectedSet in selectedSets)
            {
                // Each selected set is looked up by GUID among the loaded sets. A set that is not
                // found produces a missing warning, a loaded set adds its status string, and empty
                // strings are skipped.
                var setRef = Marker.api.SearchSets.GetLoaded(selectedSet.GUID);
                string caption;
                if (setRef == null)
                {
                    // setRef is always null on this branch, so only the stored selection entry can
                    // supply the name.
                    var displayName = HelperV5.TryGetSearchSetDisplayName(setRef, selectedSet);
                    caption = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), displayName);
                }
                else
                {
                    caption = HelperV5.searchSetStatusUtil.GetNodeStatusString(setRef);
                }

                if (!string.IsNullOrEmpty(caption))
                {
                    if (warnings == null)
                    {
                        warnings = new List<string>();
                    }
                    warnings.Add(caption);
                }
            }

            // Returns null when no set produced a warning; otherwise the warnings are joined one
            // per line.
            return warnings != null ? ListUtil.FormStringGeneric(warnings, "\n", null) : null;
        }

        public override void Consume(IReusableData inputData)
        {
            base.Consume(inputData);

            if (customViewPresenter.IsActive)
            {
                // The view gets input only while it is active, after the base presenter has
                // handled it.
                customViewPresenter.Consume(inputData);
            }
        }

        public override void Fill(Input2Log log)
        {
            log.Add("Search set filter");
            base.Fill(log);
            // Unlike the grid filter, the view's log entries are written without extra
            // indentation.
            customViewPresenter.Fill(log);
        }
    }
}
