/*
 * Edits the reporter of one marker. The view shows the user name for the stored reporter email in
 * NORMAL mode. The editor opens on the account service's list, with the result of looking up the
 * current reporter passed as the preselected user. ApplyChanges writes the chosen email
 * immediately.
 */
using vim;
using aux;

namespace info
{
	using Marker = vim.Marker;
	public class IssueReporterSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
	{
		#region CommonSingleInfo<MarkerInfoUser.RefreshData,GUIMarkerSelectUser.RefreshData>

		public IssueReporterSingleInfo (MarkerComponent issue)
			: base (issue, Marker.Field.Reporter, Marker.OP.EditReporter)
		{
		}

		#endregion

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
		{
			get {
				return ge.reporterFieldController;
			}
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData ()
		{
			string viewText = MarkersHelper.GetUserName (marker.Reporter);
			return new MarkerInfoCommonField.RefreshData (GetBaseEditData(), viewText, MarkerInfoCommonField.Mode.NORMAL, isInherited);
		}

		protected override GUIMarkerSelectUser.RefreshData GetEditData ()
		{
			var users = UserSelectableData.GetListFromAccountService ();
			// The lookup result is the preselected user passed to the editor.
			var userSelected = UserSelectableData.TryFindOrAddInCollection (marker.Reporter, users);
			return new GUIMarkerSelectUser.RefreshData (UserText.Reporter, users, canSelectNoneOnEdit, userSelected, ReturnFromEditHandler);
		}

		protected override void OpenEdit (GUIMarkerSelectUser.RefreshData editData)
		{
			ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData)
			                   );
		}

		protected override void ApplyChanges (UserSelectableData editedData)
		{
			// A null selection leaves the reporter unchanged rather than clearing it.
			if (editedData != null)
				MarkersHelper.ChangeReporter (marker, editedData.Email, true);
		}
	}
}
