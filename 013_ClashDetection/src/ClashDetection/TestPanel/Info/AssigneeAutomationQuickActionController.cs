/*
 * Quick action that shows and edits the issue-automation assignee across several selected clash
 * tests. GetViewData reads each test's assignee email, marks the field as multiple when the emails
 * differ, flags inherited assignees and warns when a shared email matches no known user. The base
 * class's edit click calls TryOpenEditView, which fills and opens a user picker dropdown. Picking
 * a user or resetting writes the choice to every test and collapses the dropdown, and the collapse
 * event clears the base class's open flag. Input is forwarded to the picker presenter.
 */
using System.Collections.Generic;
using aux;
using ClashDetection.IssueAutomation;
using info;
using input2;
using input2.tools;
using services;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
    public class AssigneeAutomationQuickActionController: BaseMultiEditFieldController<CommonEditableInfo.RefreshData, CommonEditableInfo>, IToggleConsumer
    {
        private UserInfoSinglePickerPresenter editPresenter = new UserInfoSinglePickerPresenter();
        private ListInfoPickerDropdown editView;

        public AssigneeAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests)
        {
            // These handlers are attached once for the controller's lifetime; SetView and
            // ReleaseView only bind and unbind the presenter's view.
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        protected override CommonEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.assigneeInfo;
        }

        protected override CommonEditableInfo.RefreshData GetViewData()
        {
            // IsSameFields compares every test's assignee email using IsSameAssigneeEmail; when
            // all match, assigneeEmail holds the shared value.
            var isInconsistent = !ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetAutomationAssigneeEmail, IsSameAssigneeEmail, out var assigneeEmail);
            // Inherited means every test has an issue-automation block that does not set its own
            // assignee email field.
            var isAssigneeInherited = !isInconsistent && !string.IsNullOrEmpty(assigneeEmail) && clashTests.TrueForAll(CheckAssigneeIsInherited);
            var assigneeName = Singleton<AccountController>.Instance.GetUserName(assigneeEmail);
            // The mode depends on whether a name was resolved, not on whether an email exists.
            var mode = BaseMultiModeEditableInfo.GetModeFor(isValueExist: !string.IsNullOrEmpty(assigneeName), isMultiple: isInconsistent);
            string warningCaption = null;
            // Only a single, non-empty shared email is checked. FindUser returning null means no
            // known user has that email, and the warning quotes it.
            if (!isInconsistent && !string.IsNullOrEmpty(assigneeEmail) && Singleton<AccountController>.Instance.FindUser(assigneeEmail) == null)
            {
                warningCaption = string.Format(UserText.ClashDetection_AssigneeMissing, '"' + assigneeEmail + '"');
            }
            
            return new CommonEditableInfo.RefreshData(GetBaseData(warningCaption), assigneeName, mode, isAssigneeInherited);
        }
        
        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.editView = view.assigneePicker;
            editPresenter.SetView(editView, view.dropdownItemSimple);
        }
        
        public override void ReleaseView()
        {
            editPresenter.ReleaseView();
            editView = null;
            base.ReleaseView();
        }

        protected override bool TryOpenEditView()
        {
            var items = UserSelectableData.GetListFromAccountService();
            // add assignee user even it does not listed in projects, it should be available to edit anyway
            foreach (var clashTest in clashTests)
            {
                var email = IssueAutomationHelper.GetAutomationAssigneeEmail(clashTest);
                if (!string.IsNullOrEmpty(email))
                {
                    UserSelectableData.TryFindOrAddInCollection(email, items);
                }
            }

            // The presenter gets the merged list, including assignees from outside the project's
            // users.
            editPresenter.RefreshItems(items);
            
            // Expands the dropdown under the edit button; returning true tells the base class the
            // edit view is open.
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, view.EditBtnTransform);
            return true;
        }

        private void EditPresenter_OnItemClicked(UserSelectableData selectableUser)
        {
            // Clicks apply only while this controller's edit view is open; otherwise they are
            // logged as errors and ignored.
            if (isEditViewOpen)
            {
                ApplyEditResult(selectableUser.Email);
                editView.Expanded = false;
            }
            else
            {
                Debug.LogError("Unexpected OnItemClicked when editor is not open");
            }
        }

        private void EditPresenter_OnRestoreClicked()
        {
            if (isEditViewOpen)
            {
                // Reset passes null as the email for every test.
                ApplyEditResult(null);
                editView.Expanded = false;
            }
            else
            {
                Debug.LogError("Unexpected OnRestoreClicked when editor is not open");
            }
        }
        
        /// <summary>
        /// Collapse clears the open flag and refreshes the view through the base class, whether it
        /// follows a pick, a reset or any other close.
        /// </summary>
        private void EditPresenter_OnDropdownCollapsed()
        {
            HandleEditViewClosed();
        }
        
        private void ApplyEditResult(string email)
        {
            foreach (var clashTest in clashTests)
            {
                var result = IssueAutomationHelper.SetAutomationAssignee(clashTest, email);
                // Failures are logged per test and do not stop the loop, so some tests may change
                // while others fail.
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation assignee for clash test {0} - result {1}", clashTest.Name, result);
                }
            }
        }

        private bool CheckAssigneeIsInherited(ClashTestDataWrapper clashTest)
        {
            var customization = clashTest.Data?.Revision?.Customization;
            var issueAutomation = customization?.IssueAutomation;
            // A missing customization or issue-automation block counts as not inherited.
            return issueAutomation != null && !issueAutomation.Value.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.AssigneeUserEmail);
        }

        private bool IsSameAssigneeEmail(string a, string b)
        {
            // Exact, case-sensitive comparison: two emails differing only in letter case count as
            // inconsistent.
            return a == b;
        }

        public bool IsActive
        {
            get { return editPresenter.IsActive; }
        }

        public void Consume(IReusableData inputData)
        {
            editPresenter.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Assignee quick action");
            editPresenter.Fill(log);
        }
    }
}
