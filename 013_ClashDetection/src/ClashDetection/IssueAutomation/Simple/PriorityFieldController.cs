/*
 * Shows a clash test's issue-automation priority in a priority field and edits it through a
 * priority picker. The current priority is read from the clash test. It is flagged as inherited
 * when a priority resolves but the test's automation data has no Priority field of its own. A
 * confirmed picker result is written back through IssueAutomationHelper before the field leaves
 * its editing state.
 */
using amazon.lib;
using UnityEngine;
using vim;
using info;
using ClashDetection.TestPanel;

namespace ClashDetection.IssueAutomation.Simple
{
    using Marker = vim.Marker;
    public class PriorityFieldController : FieldController<PriorityEditableInfo.RefreshData, PriorityEditableInfo>
    {
        private PriorityEditController editController;

        public PriorityFieldController(PriorityEditableInfo view, PriorityEditController editController) : base(view)
        {
            this.editController = editController;
        }

        protected override PriorityEditableInfo.RefreshData GetViewData()
		{
            // With no clash test loaded, the priority is null, which also makes the field
            // non-inherited.
            var priority = GetCurrentPriority();
            return new PriorityEditableInfo.RefreshData
            {
                baseData = GetBaseData(),
                IsMultiple = false,
                isInherited = priority != null && CheckCurrentPriorityIsInherited(),
                priorityEnum = priority
            };
        }


        protected override bool TryOpenEditView()
        {
            // The picker opens with the currently resolved priority, which may be null or
            // inherited, as its starting selection.
            return editController.TryOpenEdit(GetCurrentPriority(), view.EditBtnTransform, EditController_OnComplete);
        }

        private RefNullable<Marker.PriorityEnum> GetCurrentPriority()
        {
            if (clashTest != null)
            {
                return clashTest.GetAutomationPriority();
            }
            return null;
        }

        private bool CheckCurrentPriorityIsInherited()
        {
            var automationData = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            if (automationData.HasValue)
            {
                return !automationData.Value.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Priority);
            }
            return false;
        }

        private void EditController_OnComplete(bool isApplyChanges, RefNullable<Marker.PriorityEnum> newValue)
		{
            if (isApplyChanges)
			{
                // newValue is passed as is, so a confirmed empty priority is written as null.
                IssueAutomationHelper.SetAutomationPriority(clashTest, newValue);
            }
            HandleEditViewClosed();
        }
    }
}
