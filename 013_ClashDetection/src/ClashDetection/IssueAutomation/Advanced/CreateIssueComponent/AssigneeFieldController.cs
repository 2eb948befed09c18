/*
 * Handles the assignee field, whose value is an email taken from the action data or its defaults.
 * The view shows the user name that the account controller gives for that email, and adds a
 * warning when no user is found for it. Editing opens a picker filled with the account's users.
 * Applying sends the chosen email up through OnChangeValueRequested; the field stores nothing
 * until the owner calls RefreshData again. Both apply and cancel end the editing state.
 */
using aux;
using info;
using Evvirel.Clashes;
using SAdvancedAutomationActionCreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue;
using SClashesTestIssueAutomation = Evvirel.Clashes.SClashesTestIssueAutomation;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class AssigneeFieldController : CreateIssueSingleFieldController<string, CommonEditableInfo.RefreshData, CommonEditableInfo>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Assignee;

		private AssigneeEditController editController;

		public void SetView(CommonEditableInfo view, AssigneeEditController editController)
		{
			// The base SetView redraws at once, before editController is set. That works because
			// building view data never uses the edit controller.
			SetView(view);
			this.editController = editController;
		}

		public override void ReleaseView()
		{
			base.ReleaseView();
			this.editController = null;
		}

		protected override string GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData) =>
			IssueAutomationHelper.GetAssigneeEmail(data, defaultData);

		protected override CommonEditableInfo.RefreshData GetViewData()
		{
			var email = this.value;
			var userName = Singleton<services.AccountController>.Instance.GetUserName(email);
			var isInherited = CheckIsInherited();

			// The mode depends on whether a user name was resolved, not on whether an email
			// exists. An email with no name is shown in the empty mode.
			var baseMode = BaseMultiModeEditableInfo.GetModeFor(!string.IsNullOrEmpty(userName), false);
			string warningMessage = null;
			// A warning appears only for a non-empty email with no matching user. For example, an
			// unknown "x" becomes the missing-assignee text with "\"x\"" filled in.
			if (!string.IsNullOrEmpty(email))
			{
				var foundUserByEmail = Singleton<services.AccountController>.Instance.FindUser(email);
				if (foundUserByEmail == null)
				{
					warningMessage = string.Format(UserText.ClashDetection_AssigneeMissing, $"\"{email}\"");
				}
			}
			return new CommonEditableInfo.RefreshData(GetBaseData(warningMessage), userName, baseMode, isInherited);
		}

		protected override bool TryOpenEditView()
		{
			var options = UserSelectableData.GetListFromAccountService();
			var email = this.value;
			UserSelectableData selectedOption = null;
			if (!string.IsNullOrEmpty(email))
			{
				// The current email is matched against the options so the picker opens with it
				// selected. An empty email opens it with nothing selected.
				selectedOption = UserSelectableData.TryFindOrAddInCollection(email, options);
			}
			return this.editController.TryOpenEdit(options, selectedOption, this.view.EditBtnTransform, EditController_OnComplete);
		}
		private void EditController_OnComplete(bool isApplyChanges, UserSelectableData newValue)
		{
			if (isApplyChanges)
			{
				// A null selection sends a null email upward.
				this.ApplyEditResult(newValue?.Email);
			}
			this.HandleEditViewClosed();
		}
	}
}
