/*
 * Modal picker that lets the user choose one search set as a zone and reports the choice through
 * the callback given to Open. Open stores the callback, reloads all search sets into the picker,
 * preselects the given set if it is loaded, and shows that set's warning. Each selection change
 * re-evaluates the warning through CDStateHelper and disables OK while a warning is visible.
 * Closing with OK or Cancel hides the popup and the picker and then invokes the callback with a
 * Result.
 */
using System;
using System.Collections.Generic;
using aux;
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class EvvirelZonePickerPopup : PopupBase
    {
        /// <summary>
        /// Only Cancel sets IsCanceled. OK leaves it false and puts the selected set in SetRef,
        /// which is null unless exactly one set is selected.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public ralveto.Project.Props5.Search.SetRef SetRef;
        }
        
        [SerializeField] private EvvirelZonePickerPopupViewer view;

        /// <summary>
        /// The toggleable single-select mode is applied on the first Open and then kept for later
        /// openings of the same instance.
        /// </summary>
        private bool searchSetPickerSelectionModeSetted;
        /// <summary>
        /// Replaced on each Open, so a close reports only to the latest caller.
        /// </summary>
        private Action<Result> callback;

        public static EvvirelZonePickerPopup Instance => Singleton<EvvirelZonePickerPopup>.Instance;

        protected override PopupBaseView baseView => view;

        /// <summary>
        /// Reads the warning object's active state, so it reflects the last RefreshWarningMessage
        /// call or hide.
        /// </summary>
        private bool hasWarningMessage => view.WarningContent.activeSelf;

        protected override void Awake()
        {
            base.Awake();

            view.SearchSetPickerComponent.OnSelectionChanged += SearchSetComponent_SelectionChangedHandler;
            // Marks sets as broken by the first value of CDStateHelper's warning check, called
            // with true as its second argument, while the warning text uses false.
            view.SearchSetPickerComponent.SetCustomIsSetBrokenChecker(IsSetBrokenChecker);
        }

        private bool IsSetBrokenChecker(SearchSetPickerComponent.SearchSetPresenter presenter)
        {
            var (isBroken, _, _) =
                CDStateHelper.GetCantUseZonesWarning(vim.Marker.api.SearchSets.GetSetRef(presenter.MarkerSearchSet),
                    true);
            return isBroken;
        }

        public void Open(ralveto.Project.Props5.Search.SetRef setRef, Action<Result> callback)
        {
            this.callback = callback;

            view.SearchSetPickerComponent.SetMode(SearchSetPickerComponent.SearchSetPickerComponentController.eMode
                .Default);

            var allSets = new List<vim.MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(allSets);

            view.SearchSetPickerComponent.SetIsActive(true);
            view.SearchSetPickerComponent.Refresh(allSets);

            if (!searchSetPickerSelectionModeSetted)
            {
                view.SearchSetPickerComponent.SetSelectionModeToToggleableSingleSelect();
                searchSetPickerSelectionModeSetted = true;
            }

            if (setRef != null)
            {
                var loadedMarkerSearchSet = vim.Marker.api.SearchSets.GetLoaded(setRef, true);
                if (loadedMarkerSearchSet != null)
                    view.SearchSetPickerComponent.SelectSearchSets(new List<vim.MarkerSearchSet>
                        { loadedMarkerSearchSet });
                // The warning is refreshed from setRef whether or not the set was found loaded.
                RefreshWarningMessage(setRef);
            }
            else
            {
                // With no preset, this hides any warning left over from a previous opening.
                view.WarningContent.SetActive(false);
            }

            SetIsActive(true);
        }

        private void RefreshWarningMessage(ralveto.Project.Props5.Search.SetRef setRef)
        {
            var (showWarning, message, selected) = CDStateHelper.GetCantUseZonesWarning(setRef, false);
            view.WarningContent.SetActive(showWarning);
            view.WarningText.text = message;
        }

        private void SearchSetComponent_SelectionChangedHandler()
        {
            var selectedSearchSets = view.SearchSetPickerComponent.GetSelectedSets();
            if (selectedSearchSets.Count > 0)
            {
                var markerSearchSet = selectedSearchSets[0];
                var setRef = vim.Marker.api.SearchSets.GetSetRef(markerSearchSet);
                RefreshWarningMessage(setRef);
            }
            else
            {
                view.WarningContent.SetActive(false);
            }

            // OK is blocked while a warning shows. Clearing the selection hides the warning and
            // enables OK, so OK can return a null SetRef.
            view.ButtonOk.interactable = !hasWarningMessage;
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            view.SearchSetPickerComponent.SetIsActive(false);

            callback?.Invoke(new Result { IsCanceled = true });
        }

        protected override void OnCloseWithOkHandler()
        {
            ralveto.Project.Props5.Search.SetRef setRef = null;
            var selectedSearchSets = view.SearchSetPickerComponent.GetSelectedSets();
            
            // Any selection count other than one returns a null SetRef with IsCanceled false.
            if (selectedSearchSets.Count == 1)
                setRef = vim.Marker.api.SearchSets.GetSetRef(selectedSearchSets[0]);

            SetIsActive(false);
            view.SearchSetPickerComponent.SetIsActive(false);

            callback?.Invoke(new Result { SetRef = setRef });
        }

        public override void Consume(input2.IReusableData inputData)
        {
            // Input goes to the picker first, then to the popup base.
            view.SearchSetPickerComponent.Consume(inputData);
            base.Consume(inputData);
        }
    }
}
