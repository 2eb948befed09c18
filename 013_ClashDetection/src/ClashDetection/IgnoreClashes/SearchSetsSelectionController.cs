/*
 * Drives one shared search-set picker dropdown for several callers. OpenEdit fills the dropdown
 * with all sets and the current selection, expands it beside the clicked edit button and stores
 * the caller's callback. Each later selection change from the dropdown goes to whichever callback
 * was stored last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
    public class SearchSetsSelectionController
    {
        public SearchSetsSelectionController(info.SimpleSearchSetPickerDropdown editView)
        {
            this.editView = editView;
            this.editView.OnSelectionChanged += EditSelectedSetsChangedHandler;
        }

        public void OpenEdit(List<vim.MarkerSearchSet> allSets, List<ralveto.Project.Props5.Search.SetRef> selectedSets, RectTransform editButtonRT, bool multiSelectionEnabled, Action<List<vim.MarkerSearchSet>> callback)
        {
            // Replaces any earlier callback, so the previous opener stops receiving changes.
            this.callback = callback;

            this.editView.Refresh(allSets, selectedSets, multiSelectionEnabled);
            this.editView.Expanded = true;

            DropdownOpener.UpdatePositionBySquareButton(this.editView.RectTransform, editButtonRT);
        }

        private void EditSelectedSetsChangedHandler(List<vim.MarkerSearchSet> sets)
        {
            this.callback?.Invoke(sets);
        }

        private info.SimpleSearchSetPickerDropdown editView = default;
        private Action<List<vim.MarkerSearchSet>> callback = default;
    }
}
