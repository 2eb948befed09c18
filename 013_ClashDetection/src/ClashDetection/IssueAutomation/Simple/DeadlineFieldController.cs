/*
 * Shows a clash test's issue-automation deadline as a caption and edits it through a deadline
 * picker. A deadline counts as inherited when one exists but the test's automation data has no
 * Deadline field of its own. After the picker closes, a confirmed value is stored with
 * IssueAutomationHelper, any failure is logged, and the field returns to its non-editing state.
 */
using amazon.lib;
using Date;
using UnityEngine;
using ClashDetection.TestPanel;
using info;

namespace ClashDetection.IssueAutomation.Simple
{
    public class DeadlineFieldController : FieldController<CommonEditableInfo.RefreshData, CommonEditableInfo>
    {
        private DeadlineEditController editController;

        public DeadlineFieldController(CommonEditableInfo view, DeadlineEditController editController) : base(view)
        {
            this.editController = editController;
        }

        protected override CommonEditableInfo.RefreshData GetViewData()
		{
            DerivativeDateData deadline = clashTest?.GetAutomationDeadline();
            string deadlineStr = deadline?.GetCaption();
            // Both conditions must hold: a deadline must resolve for the test, and the test must
            // not set one explicitly.
            bool isInherited = deadline != null && CheckCurrentDeadlineIsInherited();
            
            
            // The field's display mode depends only on whether any deadline, own or inherited,
            // resolves.
            var mode = BaseMultiModeEditableInfo.GetModeFor(deadline != null);
            var cData = new CommonEditableInfo.RefreshData(GetBaseData(), deadlineStr, mode, isInherited);
            return cData;
        }


        protected override bool TryOpenEditView()
        {
            DerivativeDateData currentSelectedDate = clashTest?.GetAutomationDeadline();

            return editController.TryOpenEdit(currentSelectedDate, view.EditBtnTransform, EditController_OnComplete);
        }

        private void EditController_OnComplete(bool isApplyChanges, DerivativeDateData newValue)
        {
            if (isApplyChanges)
            {
                // newValue is passed as is, including null. A failed write is logged and does not
                // keep the editor open.
                var result = IssueAutomationHelper.SetAutomationDeadline(clashTest, newValue);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation deadline for clash test {0} - result {1}", clashTest.Name, result);
                }
            }
            HandleEditViewClosed();
        }

        /// <summary>
        /// With no automation data the deadline is treated as not inherited.
        /// </summary>
        private bool CheckCurrentDeadlineIsInherited()
        {
            var automationData = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            if (automationData.HasValue)
            {
                return ! automationData.Value.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Deadline);
            }
            return false;
        }
    }
}
