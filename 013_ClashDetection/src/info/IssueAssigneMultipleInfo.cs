/*
 * Assignee field for a multi-issue selection. When all selected issues share one assignee, the
 * view shows that user's name; otherwise it uses the MULTIPLE mode with empty text. Editing opens
 * a user picker built from the account-service list, with each selected issue's assignee passed
 * through TryFindOrAddInCollection. The choice returns through ReturnFromEditHandler, which
 * SetAssigne also calls directly. InnerApply writes it to a given issue's marker.
 */
using System;
using aux;
using vim;


namespace info
{
    using Marker = vim.Marker;
    public class IssueAssigneMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
    {
        public IssueAssigneMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Assigned, Marker.OP.EditAssigned)
        {
        }

        /// <summary>
        /// An externally chosen user takes the same path as a return from the picker.
        /// </summary>
        public void SetAssigne(UserSelectableData data)
        {
            ReturnFromEditHandler(data);
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.ASSIGNEE;
        }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get
            {
                return ge.assigneeFieldController;
            }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            UserSelectableData email;
            bool isDifferent;
            GetCurrentValue(out email, out isDifferent);
            MarkerInfoCommonField.Mode mode;
            string textUserName = String.Empty;
            // A missing common value is shown like differing values: MULTIPLE mode and no name.
            if (isDifferent || email == null)
            {
                mode = MarkerInfoCommonField.Mode.MULTIPLE;
            }
            else
            {
                mode = MarkerInfoCommonField.Mode.NORMAL;
                textUserName = MarkersHelper.GetUserName(email.Email);
            }
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), textUserName, mode, isInherited);
        }

        protected override GUIMarkerSelectUser.RefreshData GetEditData()
        {
            var users = UserSelectableData.GetListFromAccountService();
            foreach (var issue in issues.list)
            {
                UserSelectableData.TryFindOrAddInCollection(issue.data.Assigned, users);
            }
            // The picker preselects changedValue, the pending choice, rather than a value read
            // from the issues.
            return new GUIMarkerSelectUser.RefreshData(UserText.Assignee, users, canSelectNoneOnEdit,
                changedValue, ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out UserSelectableData sameData)
        {
            sameData = null;
            string sameValue;
            // Assignee strings are compared with ==, an exact case-sensitive match, so two
            // spellings of one address count as different.
            bool sameFields = ListUtil.IsSameFields(issues.list, (MarkerComponent s) => s.data.Assigned, (string val1, string val2) => val1 == val2, out sameValue);
            if (sameFields)
            {
                // The shared assignee string is mapped back to a selectable user entry.
                sameData = UserSelectableData.GetByEmail(sameValue);
            }
            return sameFields;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // With no chosen user nothing is written; applyImmediately is passed through as is.
            if (changedValue != null)
            {
                MarkersHelper.ChangeAssignee(issue.data, changedValue.Email, applyImmediately);
            }
        }
    }
}
