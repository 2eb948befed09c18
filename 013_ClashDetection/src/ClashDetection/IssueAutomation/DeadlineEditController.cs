/*
 * Wraps a deadline picker dropdown so a caller can open it for one edit and get back the apply
 * flag and the chosen date. The view reports completion through OnUserSelectionDone, which is the
 * only place the callback fires and is cleared. CollapseDropdown asks the view itself to cancel
 * and collapse rather than setting Expanded directly.
 */
using System;
using Date;
using info;
using input2;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    public class DeadlineEditController: IToggleConsumer
    {
        private SimpleDeadlinePickerDropdown editView;

        private Action<bool, DerivativeDateData> callback;

        public DeadlineEditController(SimpleDeadlinePickerDropdown editView)
        {
            this.editView = editView;
            editView.OnUserSelectionDone += EditView_OnUserSelectionDone;
        }

        public bool TryOpenEdit(DerivativeDateData currentDeadline, RectTransform openBtnTransform,
            Action<bool, DerivativeDateData> callback)
        {
            // A second open is refused while a callback is still pending or the view is still
            // expanded.
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }

            this.callback = callback;
            
            editView.Refresh(currentDeadline);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
            return true;
        }

        public void CollapseDropdown()
        {
            editView.ForceCancelAndCollapse();
        }

        private void EditView_OnUserSelectionDone(SimpleDeadlinePickerDropdown.eUserSelectionResult result,
            DerivativeDateData dateData)
        {
            // Only the Apply result counts as applied. Every other result value is passed on as
            // false, together with whatever date the view sent.
            var editResult = result == SimpleDeadlinePickerDropdown.eUserSelectionResult.Apply;
            callback?.Invoke(editResult, dateData);
            // Clearing here frees the controller for the next TryOpenEdit.
            callback = null;
        }

        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(IReusableData inputData) => editView.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Deadline Edit Controller");
            editView.Fill(log);
        }
    }
}
