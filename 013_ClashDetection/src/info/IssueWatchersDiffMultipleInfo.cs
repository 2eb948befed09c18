/*
 * Holds one side of a batch watchers edit over several issues; the subclass picks the side through
 * IsAddInfo. The edit dialog offers all account users plus any watchers found on the issues, with
 * changedValue as its starting selection. SaveChanges stores the dialog's result and raises
 * OnValueEdited so that sibling fields can drop the same users. InnerApply builds the add and
 * remove email lists once and reuses them for every issue. isApplyDataReady is cleared whenever
 * changedValue changes, so the lists are rebuilt before the next apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace info {
    public abstract class IssueWatchersDiffMultipleInfo : IssueMultipleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>> {
        public event Action<List<UserSelectableData>> OnValueEdited;
        private List<UserSelectableData> changedValue = new List<UserSelectableData>();
        /// <summary>
        /// True only while emailsToAdd and emailToRemove match the current changedValue; every
        /// change to changedValue must clear it, or InnerApply would reuse lists built from the old
        /// selection.
        /// </summary>
        private bool isApplyDataReady;
        private List<string> emailsToAdd = null;
        private List<string> emailToRemove = null;

        public IssueWatchersDiffMultipleInfo(IssuesHolder issues)
            : base(issues, vim.Marker.Field.Watchers, vim.Marker.OP.EditWatchers) {
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData() {
            // Full names are sorted alphabetically, so the order in which users were picked does
            // not affect the display.
            List<string> visibleData = changedValue.ConvertAll(w => w.FullName);
            visibleData.Sort();
            return new MarkerEditInfoListField.RefreshData() {
                mainList = visibleData,
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditWatchers.RefreshData GetEditData() {
            List<UserSelectableData> exisingUsers = UserSelectableData.GetListFromAccountService();
            foreach (MarkerComponent issue in issues.list) {
                // Only the call's effect on exisingUsers matters here; its return value is
                // discarded because the dialog starts from changedValue, not from any one issue's
                // watchers.
                UserSelectableData.TryFindOrAddInCollection(issue.data.Watchers, exisingUsers);
            }

            GUIMarkerEditWatchers.RefreshData editData = new GUIMarkerEditWatchers.RefreshData(exisingUsers, changedValue, ReturnFromEditHandler);
            return editData;
        }

        protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData) {
            BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData> dataProvider =
                new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData);

            ge.ShowWatchersEditInfo(dataProvider);
        }

        protected override void SaveChanges(List<UserSelectableData> editedData) {
            isApplyDataReady = false;
            // Taking a copy means the later RemoveAll in RemoveEmails does not change the list the
            // dialog returned; a null result becomes an empty list, which makes HasChanges false.
            changedValue = editedData != null ? new List<UserSelectableData>(editedData) : new List<UserSelectableData>();

            if (OnValueEdited != null) OnValueEdited(changedValue);
        }

        public override bool HasChanges() {
            return changedValue.Any();
        }

        protected abstract bool IsAddInfo();

        public void HandleUserWantsToRemoveThemInOtherInfo(List<string> emails) {
            if (IsAddInfo()) {
                RemoveEmails(emails);
            }
        }

        public void HandleUserWantsToAddThemInOtherInfo(List<string> emails) {
            if (!IsAddInfo()) {
                RemoveEmails(emails);
            }
        }

        private void RemoveEmails(List<string> emails) {
            // Users are matched by email. With changedValue {a, b} and emails {b}, b is removed,
            // the count is 1, the cached lists are invalidated and the view is refreshed; when
            // nothing matches, the view is left alone.
            if (changedValue.RemoveAll(u => emails.Contains(u.Email)) > 0) {
                isApplyDataReady = false;
                RefreshViewData(true);
            }
        }

        protected override void InnerApply(MarkerComponent issue) {
            if (!isApplyDataReady) {
                // For example, an add side holding users a and b gets emailsToAdd [a, b] and an
                // empty emailToRemove; the same two lists are then passed for every issue in the
                // batch.
                List<string> allEmails = changedValue.ConvertAll(u => u.Email);
                emailsToAdd = IsAddInfo() ? allEmails : new List<string>();
                emailToRemove = !IsAddInfo() ? allEmails : new List<string>();

                isApplyDataReady = true;
            }

            MarkersHelper.ChangeWatchers(issue.data, emailsToAdd, emailToRemove, applyImmediately);
        }
    }
}
