/*
 * Shows and edits the watchers of a single issue. The view lists the watchers' names or emails,
 * sorted. The edit dialog offers all account users, with the issue's current watchers already
 * selected. On return, ApplyChanges passes the chosen emails to MarkersHelper.ChangeWatchers as
 * one complete list.
 */
using System;
using System.Collections.Generic;
using M = MarkerComponent;

namespace info {
    public class IssueWatchersSingleEditableInfo : IssueSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>> {
        public IssueWatchersSingleEditableInfo(M issue)
            : base(issue, vim.Marker.Field.Watchers, vim.Marker.OP.EditWatchers) {
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData() {
            List<string> visibleData = MarkersHelper.GetWatchersNamesOrEmails(marker.Watchers);
            // Sorting keeps the display order the same whatever order the watchers are stored in.
            visibleData.Sort();
            return new MarkerEditInfoListField.RefreshData() {
                mainList = visibleData,
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoWatchersSingleController;

        protected override GUIMarkerEditWatchers.RefreshData GetEditData() {
            List<UserSelectableData> exisingUsers =
                UserSelectableData.GetListFromAccountService();

            // The returned entries are the issue's current watchers as found in exisingUsers, and
            // they become the dialog's starting selection.
            List<UserSelectableData> selected =
                UserSelectableData.TryFindOrAddInCollection(marker.Watchers, exisingUsers);

            GUIMarkerEditWatchers.RefreshData editData = new GUIMarkerEditWatchers.RefreshData(exisingUsers, selected, ReturnFromEditHandler);
            return editData;
        }

        protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData) {
            BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData> dataProvider =
                new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData);

            ge.ShowWatchersEditInfo(dataProvider);
        }

        protected override void ApplyChanges(List<UserSelectableData> editedData) {
            // A null result leaves the watchers untouched, while an empty list is still passed on.
            if (editedData != null) {
                List<string> userEmails = editedData.ConvertAll(s => s.Email);
                // The whole email list is passed in one call, where the batch form passes separate
                // add and remove lists.
                MarkersHelper.ChangeWatchers(marker, userEmails, true);
            }
        }
    }
}
