/*
 * Multi-edit quick action that shows and sets the issue automation deadline for several clash
 * tests at once. GetViewData checks whether all tests share one deadline, captions that value, and
 * marks it inherited when every test has issue automation without its own DEADLINE field. Opening
 * the edit view expands the deadline picker, seeds it with the common value or marks it as mixed,
 * and positions it next to the edit button. On Apply, the deadline is written to each test in
 * turn, and the close is handled after every selection. While active, it forwards input
 * consumption and logging to the picker.
 */
using amazon.lib;
using ClashDetection.IssueAutomation;
using Date;
using info;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

namespace ClashDetection.TestPanel.Info
{
    /// <summary>
    /// For multi-editing only
    /// </summary>
    public class DeadlineAutomationQuickActionController : BaseMultiEditFieldController<CommonEditableInfo.RefreshData, CommonEditableInfo>,
        input2.IToggleConsumer, input2.IConsumer
    {
        /// <summary>
        /// Set in SetView and nulled in ReleaseView, so it is null whenever no view is bound.
        /// </summary>
        private SimpleDeadlinePickerDropdown editView;

        public DeadlineAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests) { }

        protected override CommonEditableInfo GetView(ClashTestSettingsPanel view) => view.multiActionsInfo.deadlineInfo;

        protected override CommonEditableInfo.RefreshData GetViewData()
        {
            // mayHaveConflicts is true when the tests' deadlines differ under IsSameDeadline. For
            // example, two tests with equal deadlines yield false and that shared deadline.
            bool mayHaveConflicts = !aux.ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetAutomationDeadline, IsSameDeadline, out var deadline);
            string stringValueToShow = deadline != null ? DateDataHelper.GetCaption(deadline) : null;
            // A deadline is inherited only when there are no conflicts, a value exists, and every
            // test lacks its own DEADLINE field.
            bool isInherited = !mayHaveConflicts && deadline != null && clashTests.TrueForAll(CheckDeadlineIsInherited);

            // The display mode is chosen from two flags: whether a value exists and whether the
            // tests disagree.
            var mode = BaseMultiModeEditableInfo.GetModeFor(deadline != null, mayHaveConflicts);
            var viewData = new CommonEditableInfo.RefreshData(GetBaseData(), stringValueToShow, mode, isInherited);
            return viewData;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            editView = view.deadlinePicker;
            editView.OnUserSelectionDone += EditView_OnUserSelectionDone;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();

            editView.OnUserSelectionDone -= EditView_OnUserSelectionDone;
            editView = null;
        }

        protected override bool TryOpenEditView()
        {
            editView.Expanded = true;
            // With a common value, the picker starts on it. Otherwise it starts empty, with the
            // second argument set to true to signal differing values.
            if (aux.ListUtil.IsSameFields(clashTests, GetDeadline, IsSameDeadline, out var deadline))
            {
                editView.Refresh(deadline, false);
            }
            else
            {
                editView.Refresh(null, true);
            }
            // Places the dropdown relative to the panel's edit button.
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, this.view.EditBtnTransform);
            return true;
        }

        private void EditView_OnUserSelectionDone(SimpleDeadlinePickerDropdown.eUserSelectionResult selectionResult, DerivativeDateData dateData)
        {
            if (selectionResult == SimpleDeadlinePickerDropdown.eUserSelectionResult.Apply)
            {
                foreach (var clashTest in clashTests)
                {
                    // Each test is set independently, so one failure is logged and the remaining
                    // tests are still updated.
                    ResultInfo result = IssueAutomationHelper.SetAutomationDeadline(clashTest, dateData);
                    if (!result.IsOk)
                    {
                        Debug.LogErrorFormat("Failed to set issue automation deadline for clash test {0} - result {1}", clashTest.Name, result);
                    }
                }
            }
            // Runs for Apply and for every other selection result, so the close is always handled.
            HandleEditViewClosed();
        }

        private DerivativeDateData GetDeadline(ClashTestDataWrapper clashTest)
        {
            // Returns null when there is no issue automation, the DEADLINE field is not set, or
            // the deadline itself is null.
            var IssueAutomation = clashTest.Data?.Revision?.Customization?.IssueAutomation;
            if (IssueAutomation != null
                && IssueAutomation.Value.IsExist(SClashesTestIssueAutomation.Field.DEADLINE))
            {
                var deadline = IssueAutomation.Value.Deadline;
                return deadline != null ? DateDataHelper.GetDateData(deadline) : null;
            }
            return null;
        }

        /// <summary>
        /// Two nulls compare equal. A null a against a non-null b compares unequal. Otherwise
        /// a.IsSame(b) decides.
        /// </summary>
        private bool IsSameDeadline(DerivativeDateData a, DerivativeDateData b) => a == null && b == null || (a?.IsSame(b) ?? false);

        /// <summary>
        /// A test with no issue automation counts as not inherited. Only an existing automation
        /// without a DEADLINE field counts as inherited.
        /// </summary>
        private bool CheckDeadlineIsInherited(ClashTestDataWrapper clashTest)
        {
            var IssueAutomation = clashTest.Data?.Revision?.Customization?.IssueAutomation;
            return IssueAutomation != null
                && !IssueAutomation.Value.IsExist(SClashesTestIssueAutomation.Field.DEADLINE);
        }


        /// <summary>
        /// False when no picker is bound.
        /// </summary>
        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(input2.IReusableData inputData)
        {
            editView?.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            // Labels this consumer in the input log before the picker adds its own entries.
            log.Add("Deadline quick action");
            editView?.Fill(log);
        }
    }
}
