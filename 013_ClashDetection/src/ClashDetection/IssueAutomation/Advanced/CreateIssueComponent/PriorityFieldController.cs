/*
 * Handles the priority field. Its value is a RefNullable wrapper around the priority enum, a
 * reference type as the base class's DATA constraint requires. The view data carries the value,
 * the shared base data and the inherited flag. Editing passes the current value to the priority
 * editor, and applying forwards the result upward.
 */
using info;
using Evvirel.Clashes;
using vim;
using SAdvancedAutomationActionCreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue;
using SClashesTestIssueAutomation = Evvirel.Clashes.SClashesTestIssueAutomation;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	using Marker = vim.Marker;
	public class PriorityFieldController : CreateIssueSingleFieldController<RefNullable<Marker.PriorityEnum>, PriorityEditableInfo.RefreshData, PriorityEditableInfo>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Priority;

		private PriorityEditController editController;

		public void SetView(PriorityEditableInfo view, PriorityEditController editController)
		{
			SetView(view);
			this.editController = editController;
		}

		public override void ReleaseView()
		{
			base.ReleaseView();
			this.editController = null;
		}

		protected override RefNullable<Marker.PriorityEnum> GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData) =>
			IssueAutomationHelper.GetPriority(data, defaultData);

		protected override PriorityEditableInfo.RefreshData GetViewData()
		{
			var priority = this.value;

			var baseData = GetBaseData();
			var isInherited = CheckIsInherited();

			// Built with an object initializer, unlike the other fields, because this RefreshData
			// type is filled field by field.
			var data = new PriorityEditableInfo.RefreshData()
			{
				baseData = baseData,
				IsMultiple = false,
				isInherited = isInherited,
				priorityEnum = priority,
			};
			return data;
		}

		protected override bool TryOpenEditView()
		{
			// Reached only through an edit click, which happens after SetView has set
			// editController.
			return this.editController.TryOpenEdit(this.value, this.view.EditBtnTransform, EditController_OnComplete);
		}
		private void EditController_OnComplete(bool isApplyChanges, RefNullable<Marker.PriorityEnum> newValue)
		{
			if (isApplyChanges)
			{
				// The wrapper is forwarded as is; the owner's helper setter decides how it is
				// stored.
				this.ApplyEditResult(newValue);
			}
			this.HandleEditViewClosed();
		}
	}
}
