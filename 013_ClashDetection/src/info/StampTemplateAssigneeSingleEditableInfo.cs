/*
 * Shows and edits the assignee of a stamp template. The view resolves the assigned email from
 * mainData and parentData, along with a flag for whether it is inherited. It then shows the user's
 * name, or an empty field when there is no email. The edit screen gets the account's user list,
 * with the current assignee appended when it is not a member. The chosen user's email, or null for
 * none, is written back as a nullable assignee.
 */
using System.Collections.Generic;
using vim;
using RTLTMPro;
using markup;
using static ralveto.Project;
using aux;

namespace info 
{
	using Marker = vim.Marker;
	public class StampTemplateAssigneeSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
	{
		public StampTemplateAssigneeSingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null) 
			: base(mainData, parentData)
		{
		}
		
		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			bool isInherited;
			string value;
			// The value is resolved across both presets, and isInherited is passed straight into
			// the view data.
			StampsHelper.GetTotalClassSingleValue<string>(Marker.Field.Assigned, (p) => p.Assigned, mainData, parentData, out value, out isInherited);
			// A null value gives a null caption and EMPTY mode. Otherwise the caption is the user
			// name looked up from the email.
			string caption = value != null ? MarkersHelper.GetUserName(value) : null;
			MarkerInfoCommonField.Mode mode = value != null ? MarkerInfoCommonField.Mode.NORMAL : MarkerInfoCommonField.Mode.EMPTY;
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), caption, mode, isInherited);
		}

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.assigneeFieldController;

		protected override GUIMarkerSelectUser.RefreshData GetEditData()
		{
			// Only mainData is read here, so the editor starts from the template's own assignee
			// rather than an inherited one.
			string currentEmail = StampsHelper.GetTotalClassSingleValue<string>(Marker.Field.Assigned, (p) => p.Assigned, mainData);
			List<UserSelectableData> users = UserSelectableData.GetListFromAccountService();
			// An email missing from the account list is appended to users, so a non-null current
			// is always an element of the list given to the editor. A null or empty email gives a
			// null current.
			UserSelectableData current = UserSelectableData.TryFindOrAddInCollection(currentEmail, users);

			// If email is not a member of account, it's OK
			// Event if email is string.Empty 
			return new GUIMarkerSelectUser.RefreshData(UserText.Assignee,   // caption
													   users,               // teamUsers
													   canSelectNoneOnEdit, // canSelectNone
													   current,             // current    
													   ReturnFromEditHandler);
		}

		protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
		}

		protected override void ApplyChanges(UserSelectableData editedData)
		{
			// Choosing none arrives as null editedData and is passed on as a null email.
			string email = editedData != null ? editedData.Email : null;
			
			// If email is not a member of account, it's OK
			// Event if email is string.Empty 
			StampsHelper.ChangeNullableAssignee(mainData, email, true);
		}
	}
}
