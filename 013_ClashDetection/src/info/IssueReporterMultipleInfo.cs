/*
 * Edits the reporter across a multi-issue selection. The common reporter is found by comparing
 * email strings and is shown as a user name, or in MULTIPLE mode when issues differ. The editor
 * offers the account service's user list after each selected issue's reporter is run through
 * TryFindOrAddInCollection. InnerApply writes the pending user's email to each issue.
 */
using vim;
using aux;
using RTL;

namespace info
{
	using Marker = vim.Marker;
	public class IssueReporterMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
	{
		public IssueReporterMultipleInfo (IssuesHolder issues)
			: base (issues, Marker.Field.Reporter, Marker.OP.EditReporter)
		{
		}

		protected override InfoFieldsApplyOrder GetApplyOrder ()
		{
			return InfoFieldsApplyOrder.REPORTER;
		}

		#region implemented abstract members of IssueMultipleInfoWithEditBase

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
		{
			get {
				return ge.reporterFieldController;
			}
		}
		#endregion

		#region implemented abstract members of IssueMultipleInfoWithEditBase

		protected override MarkerInfoCommonField.RefreshData GetViewData ()
		{
			UserSelectableData totalValue;
			bool IsMultiple;
			GetCurrentValue(out totalValue, out IsMultiple);
			MarkerInfoCommonField.Mode mode;
			string viewText = string.Empty;
			// Mode is MULTIPLE for mixed values and also whenever totalValue is null, even if
			// IsMultiple is false; viewText then stays empty.
			if (IsMultiple || totalValue == null)
				mode = MarkerInfoCommonField.Mode.MULTIPLE;
			else {
				mode = MarkerInfoCommonField.Mode.NORMAL;
				viewText = MarkersHelper.GetUserName (totalValue.Email);
			}

			return new MarkerInfoCommonField.RefreshData (GetBaseEditData(), viewText, mode, isInherited);
		}

		protected override GUIMarkerSelectUser.RefreshData GetEditData ()
		{
			var users = UserSelectableData.GetListFromAccountService ();
			// Passes every issue's reporter against the same list, so the list handed to the
			// editor reflects all selected issues.
			foreach (var issue in issues.list) {
				UserSelectableData.TryFindOrAddInCollection(issue.data.Reporter, users);
			}
			return new GUIMarkerSelectUser.RefreshData (UserText.Reporter, users, canSelectNoneOnEdit,
				changedValue ?? null, ReturnFromEditHandler);
		}

		protected override void OpenEdit (GUIMarkerSelectUser.RefreshData editData)
		{
			ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData)
			                   );
		}

		protected override bool IsSameFileds (IssuesHolder issues, out UserSelectableData sameData)
		{
			sameData = null;
			string sameVal;
			// Compares raw email strings with ==, which is ordinal and case-sensitive, so two
			// emails that differ only in letter case count as different reporters.
			bool sameFields = ListUtil.IsSameFields (issues.list, (s) => s.data.Reporter, (val1, val2) => val1 == val2, out sameVal);
			if (sameFields)
				sameData = UserSelectableData.GetByEmail (sameVal);
			return sameFields;
		}

		protected override void InnerApply (MarkerComponent issue)
		{
			// Only the email is written; each issue's reporter becomes changedValue.Email.
			if (changedValue != null)
				MarkersHelper.ChangeReporter (issue.data, changedValue.Email, applyImmediately);
		}

		#endregion

	}
}
