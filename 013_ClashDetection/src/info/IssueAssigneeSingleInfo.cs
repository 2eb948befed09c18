/*
 * Assignee field for one issue. The view shows the assigned user's name. Editing opens the user
 * picker with the current assignee's entry preselected. A non-null choice is applied to the marker
 * immediately (third argument true); a null return changes nothing.
 */
using aux;


namespace info
{
    public class IssueAssigneeSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
    {
        public IssueAssigneeSingleInfo(MarkerComponent issue) : base(issue, vim.Marker.Field.Assigned, vim.Marker.OP.EditAssigned)
        {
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
            string assigned = MarkersHelper.GetUserName(marker.Assigned);
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), assigned, false, false);
        }

        protected override GUIMarkerSelectUser.RefreshData GetEditData()
        {
            var users = UserSelectableData.GetListFromAccountService();
            // The entry returned for the current assignee becomes the picker's preselected value,
            // together with the users list it was checked against.
            UserSelectableData current = UserSelectableData.TryFindOrAddInCollection(marker.Assigned, users);
            return new GUIMarkerSelectUser.RefreshData(UserText.Assignee, users, canSelectNoneOnEdit,
                current, ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
        }

        protected override void ApplyChanges(UserSelectableData editedData)
        {
            // A null result from the picker, meaning no user was chosen, leaves the marker's
            // assignee as it is.
            if (editedData != null)
                MarkersHelper.ChangeAssignee(marker, editedData.Email, true);
        }
    }

}
