/*
 * Opens the search set picker for a caller and returns the final selection when the picker closes.
 * The selection handler keeps the latest list from the view. When the view collapses, that list is
 * passed with an apply flag to the callback, and the callback is then cleared.
 */
using System;
using System.Collections.Generic;
using info;
using input2;
using Evvirel.Clashes;
using UnityEngine;
using vim;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    public class SearchSetsEditController : IToggleConsumer
    {
        SimpleSearchSetPickerDropdown editView;
        Action<bool, List<MarkerSearchSet>> callback;
        List<MarkerSearchSet> selectedSets;
        bool isApplyCurrentSelection;

        public SearchSetsEditController(SimpleSearchSetPickerDropdown editView)
        {
            this.editView = editView;
            editView.OnSelectionChanged += EditView_OnSelectionChanged;
            editView.OnExpandedChanged += EditView_OnExpandedChanged;
        }

        public bool TryOpenEdit(List<MarkerSearchSet> allSets, List<SSearchSetRef> selectedSets, RectTransform openBtnTransform,
            Action<bool, List<MarkerSearchSet>> callback)
        {
            // A pending callback or an expanded view blocks a new session.
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }

            this.callback = callback;

            // The flag starts true, so any close other than CollapseDropdown reports the selection
            // as applied.
            isApplyCurrentSelection = true;

            editView.Refresh(allSets, selectedSets, true);
            editView.Expanded = true;
            // The selection is read after Refresh so that the initial selection is reported even
            // when the user changes nothing.
            this.selectedSets = editView.GetSelectedSets();
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
            return true;
        }

        public void CollapseDropdown()
        {
            isApplyCurrentSelection = false;
            editView.Expanded = false;
        }

        /// <summary>
        /// The list instance the view sends is kept and later passed to the callback as it is.
        /// </summary>
        private void EditView_OnSelectionChanged(List<MarkerSearchSet> selectedSets) => this.selectedSets = selectedSets;

        private void EditView_OnExpandedChanged()
        {
            // Only a collapse ends the session; the expand transition is ignored.
            if (!editView.Expanded)
            {
                callback?.Invoke(isApplyCurrentSelection, selectedSets);
                callback = null;
            }
        }

        public bool IsActive => editView.IsActive;

        public void Consume(IReusableData inputData) => editView.Consume(inputData);

        public void Fill(Input2Log log) => editView.Fill(log);
    }
}
