/*
 * Lets a caller open the priority picker for one edit and receive an apply flag and a priority,
 * where a null RefNullable means no priority. The selection and reset handlers record the result
 * and collapse the view. The view's expanded-changed event then delivers that result to the
 * callback once, on the collapse side only, and clears it.
 */
using System;
using info;
using input2;
using UnityEngine;
using vim;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    using Marker = vim.Marker;
    public class PriorityEditController: IToggleConsumer
    {
        private PriorityPickerDropdown editView;
        private Action<bool, RefNullable<Marker.PriorityEnum>> callback;

        /// <summary>
        /// Holds the result of the current session; the defaults describe a cancel.
        /// </summary>
        private bool isApplyCurrentResult = false;
        private RefNullable<Marker.PriorityEnum> currentResult = null;

        public PriorityEditController(PriorityPickerDropdown editView)
        {
            this.editView = editView;
            editView.OnExpandedChanged += EditView_OnExpandedChanged;
            editView.OnUserSelectedPriority += EditView_OnUserSelectedPriority;
            editView.OnUserSelectedReset += EditView_OnUserSelectedReset;
        }

        public bool TryOpenEdit(RefNullable<Marker.PriorityEnum> currentPriority, RectTransform openBtnTransform,
            Action<bool, RefNullable<vim.Marker.PriorityEnum>> callback)
        {
            // A pending callback or an open view means a previous edit has not finished, so the
            // new one is refused.
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }

            this.callback = callback;

            // These are cleared before expanding so that closing without a choice reports (false,
            // null).
            isApplyCurrentResult = false;
            currentResult = null;

            editView.RefreshSelection(currentPriority);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
            return true;
        }

        public void CollapseDropdown()
        {
            isApplyCurrentResult = false;
            currentResult = null;
            editView.Expanded = false;
        }

        private void EditView_OnUserSelectedPriority(vim.Marker.PriorityEnum priority)
        {
            // The chosen priority is wrapped so that it is non-null, which separates it from the
            // null that reset reports.
            currentResult = new RefNullable<vim.Marker.PriorityEnum>(priority);
            isApplyCurrentResult = true;
            editView.Expanded = false;
        }

        private void EditView_OnUserSelectedReset()
        {
            currentResult = null;
            isApplyCurrentResult = true;
            editView.Expanded = false;
        }

        private void EditView_OnExpandedChanged()
        {
            // The event also fires on the expand transition. Checking Expanded keeps that
            // transition from invoking and clearing the callback.
            if (!editView.Expanded)
            {
                callback?.Invoke(isApplyCurrentResult, currentResult);
                callback = null;
            }
        }

        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(IReusableData inputData) => editView.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Priority Edit Controller");
            editView.Fill(log);
        }
    }
}
