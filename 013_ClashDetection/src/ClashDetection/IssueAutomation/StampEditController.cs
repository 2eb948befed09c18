/*
 * Runs one stamp edit session on a list picker dropdown and reports its outcome to the caller's
 * callback. TryOpenEdit checks that no session is pending, fills the presenter with the stamps and
 * the current one, then expands the view and places it beside the button. Clicking a stamp or
 * reset records a result and collapses the view. The presenter's collapse event then hands the
 * flag and stamp to the callback and clears it, which frees the controller for the next open.
 */
using System;
using System.Collections.Generic;
using info;
using input2;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    public class StampEditController: IToggleConsumer
    {
        private ListInfoPickerDropdown editView;
        private StampInfoPickerPresenter editPresenter = new StampInfoPickerPresenter();
        private Action<bool, StampSelectableData> callback;
        private bool isApplyCurrentResult;
        private StampSelectableData currentResult;


        public StampEditController(ListInfoPickerDropdown editView, StampDropdownItem editItemView)
        {
            this.editView = editView;
            editPresenter.SetView(editView, editItemView);
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        public bool TryOpenEdit(List<StampSelectableData> selectableStamps, StampSelectableData currentStamp,
            RectTransform openBtnTransform, Action<bool, StampSelectableData> callback)
        {
            // A new session is refused while the previous callback is unreported or the view is
            // still open.
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }

            this.callback = callback;

            // The defaults mean cancel, so if the dropdown closes without a click the callback
            // gets (false, null).
            isApplyCurrentResult = false;
            currentResult = null;
            editPresenter.RefreshItems(selectableStamps);
            editPresenter.RefreshSelection(currentStamp);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);

            return true;
        }

        public void CollapseDropdown()
        {
            // This closes the dropdown from outside, and clearing the result first makes the
            // collapse report a cancel.
            isApplyCurrentResult = false;
            currentResult = null;
            editView.Expanded = false;

        }

        private void EditPresenter_OnItemClicked(StampSelectableData stampSelectable)
        {
            isApplyCurrentResult = true;
            currentResult = stampSelectable;
            editView.Expanded = false;
        }

        private void EditPresenter_OnRestoreClicked()
        {
            // Reset reports (true, null), so the caller can tell it from a cancel by the flag.
            isApplyCurrentResult = true;
            currentResult = null;
            editView.Expanded = false;

        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            callback?.Invoke(isApplyCurrentResult, currentResult);
            callback = null;
            
        }

        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData) => editPresenter.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Stamp Edit Controller");
            editPresenter.Fill(log);
        }
    }
}
