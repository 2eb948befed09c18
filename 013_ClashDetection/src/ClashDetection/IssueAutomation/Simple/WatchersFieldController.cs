/*
 * Drives the watchers field of a clash test's simple issue automation. GetViewData reads the
 * unique watcher emails as separate main and inherited lists and turns them into names or emails
 * for display. When either list exists, it adds a warning from CDStateHelper. TryOpenEditView
 * builds the selectable user list and marks the main watchers as the current selection. On apply,
 * the chosen users' emails are written back through IssueAutomationHelper, and the closed-view
 * handling runs in every case.
 */
using amazon.lib;
using aux;
using info;
using System.Collections.Generic;

namespace ClashDetection.IssueAutomation.Simple {
    public class WatchersFieldController : FieldController<ListEditableInfo.RefreshData, ListEditableInfo> {
        readonly WatchersEditController editController;

        public WatchersFieldController(ListEditableInfo view, WatchersEditController editController) : base(view) {
            this.editController = editController;
        }

        protected override ListEditableInfo.RefreshData GetViewData() {
            List<string> mainWatchers = null;
            List<string> inheritedWatchers = null;
            ClashDetection.TestPanel.ClashTestDataWrapper clashTest_local = clashTest;
            // Without a clash test both lists stay null, giving an empty field and no warning
            // lookup.
            if(clashTest_local != null)
                IssueAutomationHelper.GetAutomationWatchersEmailsUniqueSeparate(clashTest_local, out mainWatchers, out inheritedWatchers);

            if(mainWatchers != null) {
                mainWatchers = MarkersHelper.GetWatchersNamesOrEmails(mainWatchers);
            }
            if(inheritedWatchers != null) {
                inheritedWatchers = MarkersHelper.GetWatchersNamesOrEmails(inheritedWatchers);
            }

            string warningMessage = null;
            // The warning is looked up only when at least one list was returned, and only a
            // warning flagged true is shown.
            if(mainWatchers != null || inheritedWatchers != null) {
                (bool isWarning, string warningText) = CDStateHelper.GetSimpleAutomationWatchersWarning(clashTest.Data.Revision.Customization.IssueAutomation);
                if(isWarning) {
                    warningMessage = warningText;
                }
            }

            var baseData = GetBaseData(warningMessage);
            return new ListEditableInfo.RefreshData {
                mainList = mainWatchers,
                inheritedList = inheritedWatchers,
                baseData = baseData};
        }

        protected override bool TryOpenEditView() {
            // allWatchers starts from the account service's users and is the list the edit view
            // offers.
            List<UserSelectableData> allWatchers = UserSelectableData.GetListFromAccountService();

            IssueAutomationHelper.GetAutomationWatchersEmailsUniqueSeparate(clashTest, out List<string> mainWatchers, out List<string> inheritedWatchers);
            List<UserSelectableData> current = null;
            if(mainWatchers != null && mainWatchers.Count > 0) {
                // Main watchers are matched against allWatchers, and the matches become the
                // preselected set.
                current = UserSelectableData.TryFindOrAddInCollection(mainWatchers, allWatchers);
            }
            if (inheritedWatchers != null && inheritedWatchers.Count > 0) {
                // Inherited watchers go through the same call against allWatchers, but the result
                // is discarded, so they are not preselected.
                _ = UserSelectableData.TryFindOrAddInCollection(inheritedWatchers, allWatchers);
            }

            bool opened = editController.TryOpenEdit(allWatchers, current, view.EditBtnTransform, EditController_OnComplete);
            return opened;
        }

        /// <summary>
        /// HandleEditViewClosed runs after any apply, whether the user applied or cancelled.
        /// </summary>
        void EditController_OnComplete(bool isApplyChanges, HashSet<UserSelectableData> selectedUserDatas) {
            if(isApplyChanges) {
                ApplyEditResult(selectedUserDatas);
            }

            HandleEditViewClosed();
        }

        private void ApplyEditResult(HashSet<UserSelectableData> selectedUserDatas) {
            List<string> selectedEmails = null;
            // An empty selection passes null, not an empty list, to SetAutomationWatchers.
            if(selectedUserDatas.Count > 0) {
                selectedEmails = new List<string>();
                foreach(UserSelectableData userData in selectedUserDatas) {
                    selectedEmails.Add(userData.Email);
                }
            }

            ResultInfo result = IssueAutomationHelper.SetAutomationWatchers(clashTest, selectedEmails);
            // A failed write is only logged; the field is not refreshed or reverted here.
            if(!result.IsOk) {
                UnityEngine.Debug.LogErrorFormat("Failed to set issue automation watchers for clash test {0} - result {1}", clashTest.Name, result);
            }
        }
    }
}
