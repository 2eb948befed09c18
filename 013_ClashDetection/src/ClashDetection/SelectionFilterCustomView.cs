/*
 * A view for the "filter by selection" options. It switches between an empty state and a normal
 * state, shows or hides the update and clear buttons, and sets their labels from the filter state.
 * Its three buttons only raise events, and the presenter decides what they do.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class SelectionFilterCustomView : MonoBehaviour
    {
        [SerializeField] private GameObject emptyViewHolder;
        [SerializeField] private GameObject normalViewHolder;

        [SerializeField] private ZText updateBtnLabel;
        [SerializeField] private ZText selectionStateLabel;

        [SerializeField] private ToggleButton6 autoUpdateBtn;

        [SerializeField] private Button updateBtn;
        [SerializeField] private Button clearBtn;

        public event Action OnUpdateSelectionClick;
        public event Action OnClearSelectionClick;
        public event Action OnToggleAutoUpdateClick;

        private void Awake()
        {
            updateBtn.onClick.AddListener(UpdateBtn_OnClick);
            clearBtn.onClick.AddListener(ClearBtn_OnClick);
            autoUpdateBtn.OnClick.AddListener(AutoUpdateBtn_OnClick);
        }


        /// <summary>
        /// Example: with the filter active on 5 objects in auto-update mode, the normal view is
        /// shown, the clear button appears, the update button is hidden, and the state label is
        /// formatted with 5.
        /// </summary>
        public void Refresh(bool isFilterActive, int selectionCount, bool isAutoUpdateMode)
        {
            // The empty state is shown only when the filter is off and nothing is selected. A zero
            // or negative count with the filter off counts as empty.
            bool isEmptyViewState = !isFilterActive && selectionCount <= 0;
            emptyViewHolder.SetActive(isEmptyViewState);
            normalViewHolder.SetActive(!isEmptyViewState);

            clearBtn.gameObject.SetActive(isFilterActive);
            // The update button is hidden only when the filter is active and auto-update is on.
            updateBtn.gameObject.SetActive(!isFilterActive || !isAutoUpdateMode);

            if (!isFilterActive)
            {
                // With the filter off, the update button's label depends on the mode: in
                // auto-update mode it offers to activate the filter, and in manual mode it offers
                // to use the current selection.
                if (isAutoUpdateMode)
                {
                    updateBtnLabel.text = aux.UserText.Filters_BySelection_Activate;
                }
                else
                {
                    updateBtnLabel.text = aux.UserText.Filters_BySelection_UseCurrent;
                }

                selectionStateLabel.text = aux.UserText.Filters_BySelection_FilterNotActive;
            }
            else
            {
                selectionStateLabel.text = string.Format(aux.UserText.Filters_BySelection_CurrentlyActiveForXObjectsFormat, selectionCount);
                updateBtnLabel.text = aux.UserText.Filters_BySelection_UpdateWithCurrent;
            }

            autoUpdateBtn.SetState(isAutoUpdateMode);
        }


        private void UpdateBtn_OnClick()
        {
            OnUpdateSelectionClick?.Invoke();
        }


        private void ClearBtn_OnClick()
        {
            OnClearSelectionClick?.Invoke();
        }


        private void AutoUpdateBtn_OnClick()
        {
            OnToggleAutoUpdateClick?.Invoke();
        }
    }
}
