/*
 * Watchers field of a create-issue automation action; its stored values are email addresses.
 * GetViewData turns the emails into display names and adds a warning computed from the merged
 * list. TryOpenEditView matches the emails against the account list and preselects only the main
 * watchers. On confirmation the chosen users' emails are written back through the base
 * ApplyEditResult, and closing is reported either way.
 */
using System.Collections.Generic;
using Evvirel.Clashes;
using info;
using aux;


namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public class WatchersFieldController : CreateIssueMultiFieldController
    {
        // Public methods.

        public void SetView(ListEditableInfo view, WatchersEditController editController)
        {
            SetView(view);
            this.editController = editController;
        }

        /// <summary>
        /// Dropping the edit controller after the base release means a new one must come through
        /// SetView before the next edit.
        /// </summary>
        public override void ReleaseView()
        {
            base.ReleaseView();
            editController = null;
        }


        // Protected methods.

        protected override void GetValueFromData(SAdvancedAutomationActionCreateIssue data,
            SAdvancedAutomationActionCreateIssue defaultData, out List<string> mainList, out List<string> inheritedList)
        {
            IssueAutomationHelper.GetWatchersEmailsUniqueSeparate(data, defaultData, out mainList, out inheritedList);
        }

        /// <summary>
        /// Only the displayed lists are converted to names; mainList and inheritedList keep their
        /// email values.
        /// </summary>
        protected override ListEditableInfo.RefreshData GetViewData()
        {
            // Build watchers names data only.

            List<string> namesMain = null, namesInherited = null;

            if (mainList != null)
                namesMain = MarkersHelper.GetWatchersNamesOrEmails(mainList);

            if (inheritedList != null)
                namesInherited = MarkersHelper.GetWatchersNamesOrEmails(inheritedList);

            // GetBaseData.

            string warning = null;
            // The warning check uses the merged email values, not the names, and is skipped when
            // the merged list is null.
            var mergedList = IssueAutomationHelper.GetMergedValuesList(mainList, inheritedList);

            if (mergedList != null)
            {
                var warningData = CDStateHelper.GetWatchersWarning(mergedList);
                // Item1 tells whether a warning applies and Item2 holds its text; otherwise
                // warning stays null.
                if (warningData.Item1)
                    warning = warningData.Item2;
            }

            var baseData = GetBaseData(warning);

            // Assign data.

            var refreshData = new ListEditableInfo.RefreshData()
            {
                mainList = namesMain,
                inheritedList = namesInherited,
                baseData = baseData
            };

            return refreshData;
        }

        protected override bool TryOpenEditView()
        {
            var accountsDataList = UserSelectableData.GetListFromAccountService();
            List<UserSelectableData> selectedDatasList = null;

            if (mainList != null && mainList.Count > 0)
            {
                // Only the result for mainList becomes the preselection.
                selectedDatasList = UserSelectableData.TryFindOrAddInCollection(mainList, accountsDataList);
            }

            if (inheritedList != null && inheritedList.Count > 0)
            {
                // The result of the call for inheritedList is not used.
                UserSelectableData.TryFindOrAddInCollection(inheritedList, accountsDataList);
            }

            return editController.TryOpenEdit(accountsDataList, selectedDatasList, view.EditBtnTransform, EditController_OnComplete);
        }

        private void EditController_OnComplete(bool isApplyChanges, HashSet<UserSelectableData> selectedUsers)
        {
            if (isApplyChanges)
                ApplyEditResult(selectedUsers);

            HandleEditViewClosed();
        }

        private void ApplyEditResult(HashSet<UserSelectableData> selectedUserDatas)
        {
            List<string> values = null;

            // An empty selection becomes null rather than an empty list, so clearing every watcher
            // passes null to the base method.
            if (selectedUserDatas.Count > 0)
            {
                values = new List<string>();

                foreach (var userData in selectedUserDatas)
                {
                    values.Add(userData.Email);
                }
            }

            // Resolves to the base overload that takes the list of email strings.
            ApplyEditResult(values);
        }


        // Fields.

        private WatchersEditController editController;
    }
}
