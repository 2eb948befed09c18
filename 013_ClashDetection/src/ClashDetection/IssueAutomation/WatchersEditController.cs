/*
 * Runs one multi-select watchers edit on a list dropdown, keeping the working selection in a hash
 * set and reporting it with an apply flag when the dropdown collapses. TryOpenEdit copies the
 * caller's selection into the set. The presenter's change and clear requests then edit the set and
 * refresh the checkmarks, and they reposition the dropdown on the same side of the button when the
 * selection empties. The apply, reset, cancel and external collapse paths only set the flag and
 * close. The collapse handler invokes and clears the callback and resets the stored side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using info;
using input2;
using UnityEngine;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    public class WatchersEditController: IToggleConsumer
    {
        private ListInfoPickerDropdown editView;
        private UserInfoMultiPickerPresenter editPresenter = new UserInfoMultiPickerPresenter();
        /// <summary>
        /// This is the working selection for the current session. The same instance is handed to
        /// the callback and is cleared by the next TryOpenEdit, so a caller that keeps it past the
        /// callback should copy it.
        /// </summary>
        private HashSet<UserSelectableData> selectedUserDatas = new HashSet<UserSelectableData>();
        private Action<bool, HashSet<UserSelectableData>> callback;
        private RectTransform openBtnTransform;
        /// <summary>
        /// Records the side chosen by the last repositioning. It is set only by
        /// UpdateDropdownPosition and reset to bottom-left on collapse.
        /// </summary>
        private DropdownHelper.PositioningSide lastPositioning;
        private bool isApplyCurrentResult;

        public WatchersEditController(ListInfoPickerDropdown editView, DropdownItemMulti editItemView)
        {
            this.editView = editView;
            editPresenter.SetView(editView, editItemView);
            editPresenter.OnChangeSelectItemsRequested += EditPresenter_OnChangeSelectItemsRequested;
            editPresenter.OnClearSelectionClicked += EditPresenter_OnClearSelectionClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnCancelClicked += EditPresenter_OnCancelClicked;
            editPresenter.OnApplyClicked += EditPresenter_OnApplyClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        public bool TryOpenEdit(List<UserSelectableData> selectableUsers, List<UserSelectableData> selectedUsers, RectTransform openBtnTransform,
            Action<bool, HashSet<UserSelectableData>> callback)
         {
            if (this.callback != null || editView.Expanded)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }
            
            this.callback = callback;

            this.openBtnTransform = openBtnTransform;

            // The flag starts true, so a close by any route other than cancel or CollapseDropdown
            // applies the working set.
            isApplyCurrentResult = true;
            selectedUserDatas.Clear();
            // A null selection starts the session with an empty set, while duplicates in the list
            // collapse to one entry.
            if (selectedUsers != null)
            {
                foreach (var selectedUser in selectedUsers)
                {
                    selectedUserDatas.Add(selectedUser);
                }
            }

            editPresenter.RefreshItems(selectableUsers);
            editPresenter.RefreshSelection(selectedUsers);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);

            return true;
        }

        public void CollapseDropdown()
        {
            isApplyCurrentResult = false;
            editView.Expanded = false;
        }

        private void EditPresenter_OnChangeSelectItemsRequested(IEnumerable<UserSelectableData> changedUsers,
            bool changedValue)
        {
            // Adding a user already present or removing one that is absent leaves the set
            // unchanged.
            foreach (var changedUser in changedUsers)
            {
                if (changedValue)
                    selectedUserDatas.Add(changedUser);
                else
                    selectedUserDatas.Remove(changedUser);
            }

            // When the set becomes empty, the presenter is refreshed with the flag set and the
            // dropdown is repositioned.
            var noUsersSelected = !selectedUserDatas.Any();

            editPresenter.RefreshSelection(selectedUserDatas, noUsersSelected);

            if (noUsersSelected)
                UpdateDropdownPosition();
        }

        private void EditPresenter_OnClearSelectionClicked()
        {
            selectedUserDatas.Clear();
            editPresenter.RefreshSelection(selectedUserDatas, true);
            UpdateDropdownPosition();
        }

        private void EditPresenter_OnRestoreClicked()
        {
            isApplyCurrentResult = true;
            // Reset applies an empty set, so the callback gets true with no users.
            selectedUserDatas.Clear();
            editView.Expanded = false;

        }

        private void EditPresenter_OnApplyClicked()
        {
            isApplyCurrentResult = true;
            editView.Expanded = false;
        }

        private void EditPresenter_OnCancelClicked()
        {
            isApplyCurrentResult = false;
            editView.Expanded = false;
        }

        private void UpdateDropdownPosition()
        {
            // The dropdown is kept on its previous side: a bottom placement is redone with the
            // default call, and any other placement with the top-preferring call.
            if (DropdownHelper.IsBottom(lastPositioning))
                lastPositioning = DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
            else
                lastPositioning =
                    DropdownOpener.UpdatePositionBySquareButtonPreferTop(editView.RectTransform, openBtnTransform);
        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            callback?.Invoke(isApplyCurrentResult, selectedUserDatas);
            callback = null;
            lastPositioning = DropdownHelper.PositioningSide.BOTTOM_LEFT;
            
        }

        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData) => editPresenter.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Watchers Edit Controller");
            editPresenter.Fill(log);
        }
    }
}
