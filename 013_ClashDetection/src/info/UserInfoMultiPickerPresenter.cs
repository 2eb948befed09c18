/*
 * Picks several users from a dropdown with apply and cancel buttons. Each user becomes a presenter
 * that uses the full name as both caption and ordering key. Subscribe and Unsubscribe extend the
 * base wiring, so SetView and ReleaseView also connect and disconnect the apply, cancel and
 * clear-selection buttons, which are forwarded as this class's own events. RefreshSelection can
 * also show the clear-selection button only while at least one user is selected.
 */
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.groups_list;
using ui6;

namespace info
{
    public class UserInfoMultiPickerPresenter : ListInfoMultiPickerPresenter<DropdownItemMulti, UserSelectableData, UserInfoMultiSelectablePresenter>
    {
        public event Action OnApplyClicked;
        public event Action OnCancelClicked;
        public event Action OnClearSelectionClicked;

        protected override UserInfoMultiSelectablePresenter CreatePresenterFor(UserSelectableData item) {
            return new UserInfoMultiSelectablePresenter(itemPrefab, item);
        }

        protected override void ConfigureView() {
            // The clear-selection button starts hidden and is shown only through RefreshSelection
            // with updateClearSelectionAvailable.
            dropdown.SetBottomBarButtonsActive(false, true, true);
            dropdown.SetClearSelectionButtonActive(false);
        }

        public void RefreshSelection(IEnumerable<UserSelectableData> selectedItems, bool updateClearSelectionAvailable)
        {
            RefreshSelection(selectedItems);

            if (updateClearSelectionAvailable) {
                // A null or empty selection hides the button. The content height is then
                // recomputed, since the visible controls have changed.
                dropdown.SetClearSelectionButtonActive(selectedItems != null && selectedItems.Any());
                RefreshContentHeight();
            }
        }

        protected override void Subscribe()
        {
            base.Subscribe();

            dropdown.OnApplyClicked += Dropdown_OnApplyClicked;
            dropdown.OnCancelClicked += Dropdown_OnCancelClicked;
            dropdown.OnClearSelectionClicked += Dropdown_OnClearSelectionClicked;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();

            dropdown.OnApplyClicked -= Dropdown_OnApplyClicked;
            dropdown.OnCancelClicked -= Dropdown_OnCancelClicked;
            dropdown.OnClearSelectionClicked -= Dropdown_OnClearSelectionClicked;
        }

        private void Dropdown_OnApplyClicked()
        {
            OnApplyClicked?.Invoke();
        }

        private void Dropdown_OnCancelClicked()
        {
            OnCancelClicked?.Invoke();
        }

        private void Dropdown_OnClearSelectionClicked()
        {
            OnClearSelectionClicked?.Invoke();
        }
    }

    public class UserInfoMultiSelectablePresenter : ListItemPresenter6<DropdownItemMulti, UserSelectableData>
    {
        /// <summary>
        /// The full name serves as the ordering key within the group, so users sort by full name.
        /// </summary>
        public UserInfoMultiSelectablePresenter(DropdownItemMulti prefab, UserSelectableData data) : base(prefab, data, data.FullName) {
        }

        protected override string GetCaption() {
            return data.FullName;
        }

        protected override void RefreshView() {
            if (View != null) {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
