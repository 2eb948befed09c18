/*
 * Wraps a search-set picker component in a dropdown that shows or hides its canvas. Refresh
 * supplies the available sets and the current selection, from either of two reference types. The
 * selection mode is set before the list is refreshed, and a null or empty selection clears any
 * previous picks. Opening marks the component's list dirty and focuses its search, and closing
 * clears the search. Apply raises OnSelectionChanged with the component's selected sets and then
 * collapses. Cancel collapses without raising anything. Input is delegated to the component.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using aux;
using ui.groups_list;
using ui;
using vim;
using ui6;
using Daltalia.Localization;
using ralveto;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class SimpleSearchSetPickerDropdown : Dropdown, IToggleConsumer
    {
        [Header("SimpleSearchSetPickerDropdown")]

        [SerializeField]
        private RectTransform rt;
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private SearchSetPickerComponent.SearchSetPickerComponentController searchSetPickerComponent;

        [SerializeField]
        private Button buttonApply;
        [SerializeField]
        private Button buttonCancel;

        public event Action<List<MarkerSearchSet>> OnSelectionChanged;

        public RectTransform RectTransform => rt;

        public override bool Expanded {
            get => base.Expanded;
            set {
                base.Expanded = value;
                canvas.enabled = value;

                // This canvas refresh runs on both expand and collapse.
                HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);

                // Activates or deactivates the component together with the dropdown, before the
                // list work below runs.
                searchSetPickerComponent.SetIsActive(value);

                if (value) {
                    searchSetPickerComponent.SetListDirty();
                    searchSetPickerComponent.TryFocusSearch();
                }
                else {
                    searchSetPickerComponent.ClearSearch();
                }
            }
        }

        private void Awake() {
            // Multiselect is the default until a Refresh call sets a mode.
            searchSetPickerComponent.SetSelectionModeToMultiselect();

            buttonApply.onClick.AddListener(ButtonApplyClickedHandler);
            buttonCancel.onClick.AddListener(ButtonCancelClickedHandler);
        }

        public void Refresh(List<MarkerSearchSet> availableSets, List<SetRef> selectedSets, bool isMultiSelectionEnabled = true) {
            RefreshAvailableSetsAndSelectionMode(availableSets, isMultiSelectionEnabled);

            // A null or empty selection clears what was selected before, instead of leaving old
            // picks in place.
            if (selectedSets == null || selectedSets.Count == 0) {
                searchSetPickerComponent.ClearSelection();
                return;
            }

            searchSetPickerComponent.SelectSearchSets(selectedSets);
        }

        public void Refresh(List<MarkerSearchSet> availableSets, List<Evvirel.Clashes.SSearchSetRef> selectedSets, bool isMultiSelectionEnabled = true) {
            RefreshAvailableSetsAndSelectionMode(availableSets, isMultiSelectionEnabled);

            if (selectedSets == null || selectedSets.Count == 0) {
                searchSetPickerComponent.ClearSelection();
                return;
            }

            searchSetPickerComponent.SelectSearchSets(selectedSets);
        }

        /// <summary>
        /// The mode is set before the list refresh, so the new sets are loaded under the chosen
        /// mode.
        /// </summary>
        private void RefreshAvailableSetsAndSelectionMode(List<MarkerSearchSet> availableSets, bool isMultiSelectionEnabled) {
            if (isMultiSelectionEnabled) {
                searchSetPickerComponent.SetSelectionModeToMultiselect();
            }
            else {
                searchSetPickerComponent.SetSelectionModeToToggleableSingleSelect();
            }

            searchSetPickerComponent.Refresh(availableSets);
        }

        public List<MarkerSearchSet> GetSelectedSets() {
            return searchSetPickerComponent.GetSelectedSets();
        }

        private void ButtonApplyClickedHandler() {
            // The selection is read and reported before collapsing, because collapsing clears the
            // search.
            OnSelectionChanged?.Invoke(searchSetPickerComponent.GetSelectedSets());
            Expanded = false;
        }

        private void ButtonCancelClickedHandler() {
            Expanded = false;
        }

        public bool IsActive => Expanded;

        public void Consume(IReusableData inputData)
        {
            searchSetPickerComponent.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            searchSetPickerComponent?.Fill(log);
        }
    }
}
