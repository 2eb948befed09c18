/*
 * Handles the deadline field, whose value is a DerivativeDateData taken from the action data or
 * its defaults. The view shows the value's own caption. Editing passes the current value to the
 * deadline editor, and applying forwards the result upward as is, including null.
 */
using aux;
using Date;
using info;
using Evvirel.Clashes;
using SAdvancedAutomationActionCreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue;
using SClashesTestIssueAutomation = Evvirel.Clashes.SClashesTestIssueAutomation;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class DeadlineFieldController : CreateIssueSingleFieldController<DerivativeDateData, CommonEditableInfo.RefreshData, CommonEditableInfo>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Deadline;

		private DeadlineEditController editController;

		public void SetView(CommonEditableInfo view, DeadlineEditController editController)
		{
			SetView(view);
			this.editController = editController;
		}

		public override void ReleaseView()
		{
			base.ReleaseView();
			this.editController = null;
		}

		protected override DerivativeDateData GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData) =>
			IssueAutomationHelper.GetDeadline(data, defaultData);

		protected override CommonEditableInfo.RefreshData GetViewData()
		{
			var deadlineData = this.value;

			// A null deadline gives null content and the empty mode.
			string content = deadlineData?.GetCaption();
			var isInherited = CheckIsInherited();

			var baseMode = BaseMultiModeEditableInfo.GetModeFor(deadlineData != null, false);
			return new CommonEditableInfo.RefreshData(GetBaseData(), content, baseMode, isInherited);
		}

		protected override bool TryOpenEditView()
		{
			// Reached only through an edit click, which happens after SetView has set
			// editController.
			return this.editController.TryOpenEdit(this.value, this.view.EditBtnTransform, EditController_OnComplete);
		}
		private void EditController_OnComplete(bool isApplyChanges, DerivativeDateData newValue)
		{
			if (isApplyChanges)
			{
				// Forwarded as is, so a null result is sent upward as null.
				this.ApplyEditResult(newValue);
			}
			this.HandleEditViewClosed();
		}
	}
}
