/*
 * Shows a clash test's issue-automation assignee in a field view and edits it through an assignee
 * picker. The view data resolves the stored email to a user name. It flags the value as inherited
 * when the test's automation data does not set the assignee itself. It adds a warning when the
 * email matches no known user. After the picker closes, a confirmed choice is written back with
 * IssueAutomationHelper and the field is redrawn.
 */
using amazon.lib;
using UnityEngine;
using services;
using ClashDetection.TestPanel;
using info;

namespace ClashDetection.IssueAutomation.Simple
{
	public class AssigneeFieldController : FieldController<CommonEditableInfo.RefreshData, CommonEditableInfo>
	{
        private AssigneeEditController editController;

        public AssigneeFieldController(CommonEditableInfo view, AssigneeEditController editController) : base(view)
		{
            this.editController = editController;
        }

        protected override CommonEditableInfo.RefreshData GetViewData()
		{
            string assigneeEmail = clashTest?.GetAutomationAssigneeEmail();
            string assigneeName = aux.Singleton<AccountController>.Instance.GetUserName(assigneeEmail);
            // The value counts as inherited only when there is an email and the test's own
            // automation data lacks an explicit Assignee field.
            bool isInherited = assigneeEmail != null && CheckCurrentAssigneeIsInherited();


            var mode = BaseMultiModeEditableInfo.GetModeFor(!string.IsNullOrEmpty(assigneeName));
            string warning = null;
            // A stored email with no matching account still displays, but with a warning that
            // quotes the email.
            if (!string.IsNullOrEmpty(assigneeEmail) && aux.Singleton<AccountController>.Instance.FindUser(assigneeEmail) == null)
                warning = string.Format(aux.UserText.ClashDetection_AssigneeMissing, "\"" + assigneeEmail + "\"");

            var cData = new CommonEditableInfo.RefreshData(GetBaseData(warning), assigneeName, mode, isInherited);
            return cData;
        }


        protected override bool TryOpenEditView()
		{
            // The current assignee is looked up in the account list, or added to it, so that an
            // assignee missing from the list is still shown as selected.
            var usersList = UserSelectableData.GetListFromAccountService();
            string currentEmail = clashTest?.GetAutomationAssigneeEmail();

            UserSelectableData currentSelectedUser = null;
            if (!string.IsNullOrEmpty(currentEmail))
                currentSelectedUser = UserSelectableData.TryFindOrAddInCollection(currentEmail, usersList);

            return editController.TryOpenEdit(usersList, currentSelectedUser, view.EditBtnTransform, EditController_OnComplete);
        }

        private void EditController_OnComplete(bool isApplyChanges, UserSelectableData newValue)
		{
            if (isApplyChanges)
			{
                // A confirmed empty selection passes a null email, which SetAutomationAssignee
                // receives as is. The field closes and refreshes either way.
                ApplyEditResult(newValue?.Email);
            }
            HandleEditViewClosed();
        }

        private void ApplyEditResult(string email)
        {
            var result = IssueAutomationHelper.SetAutomationAssignee(clashTest, email);
            if (!result.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation assignee for clash test {0} - result {1}", clashTest.Name, result);
            }
        }

        /// <summary>
        /// Returns false when there is no automation data, so a missing structure never shows as
        /// inherited.
        /// </summary>
        private bool CheckCurrentAssigneeIsInherited()
        {
            var automationData = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            if (automationData.HasValue)
            {
                return ! automationData.Value.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Assignee);
            }
            return false;
        }
    }
}
