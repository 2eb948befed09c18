/*
 * Runs one single-choice assignee edit session on a shared list dropdown and hands the outcome to
 * a caller callback. TryOpenEdit stores the callback, fills the presenter with the users and the
 * current one, then expands the view and places it beside the button. The item and reset handlers
 * record a result and collapse the view. The presenter's collapse event is the one place the
 * callback fires and is cleared, while input and logging go straight to the presenter.
 */
using System;
using System.Collections.Generic;
using info;
using input2;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    public class AssigneeEditController: IToggleConsumer
    {
        private ListInfoPickerDropdown editView;
        private UserInfoSinglePickerPresenter editPresenter = new UserInfoSinglePickerPresenter();
        private Action<bool, UserSelectableData> callback;
        private bool isApplyCurrentResult;
        private UserSelectableData currentResult;

        public AssigneeEditController(ListInfoPickerDropdown editView, DropdownItemSimple editItemView)
        {
            this.editView = editView;
            editPresenter.SetView(editView, editItemView);
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        public bool TryOpenEdit(List<UserSelectableData> selectableAssignees, UserSelectableData currentAssignee,
            RectTransform openBtnTransform, Action<bool, UserSelectableData> callback)
        {
            // Only one session runs at a time. A pending callback or an expanded view means the
            // last session has not reached the collapse handler, so the request is refused with
            // false.
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }

            this.callback = callback;

            // These are reset before opening so that a collapse with no click reports (false,
            // null), meaning not applied.
            isApplyCurrentResult = false;
            currentResult = null;
            editPresenter.RefreshItems(selectableAssignees);
            editPresenter.RefreshSelection(currentAssignee);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);

            return true;
        }

        public void CollapseDropdown()
        {
            // Clearing the result first makes an outside close report a cancel to any pending
            // caller.
            isApplyCurrentResult = false;
            currentResult = null;
            editView.Expanded = false;

        }

        private void EditPresenter_OnItemClicked(UserSelectableData AssigneeSelectable)
        {
            isApplyCurrentResult = true;
            currentResult = AssigneeSelectable;
            editView.Expanded = false;
        }

        private void EditPresenter_OnRestoreClicked()
        {
            // Reset counts as applied with a null result, so the callback receives (true, null),
            // which the flag separates from the (false, null) of a cancel.
            isApplyCurrentResult = true;
            currentResult = null;
            editView.Expanded = false;

        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            callback?.Invoke(isApplyCurrentResult, currentResult);
            // Clearing the callback here is what lets TryOpenEdit accept the next session.
            callback = null;
            
        }

        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData) => editPresenter.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Assignee Edit Controller");
            editPresenter.Fill(log);
        }
    }
}
