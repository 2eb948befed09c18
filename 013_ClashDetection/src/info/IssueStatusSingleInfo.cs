/*
 * Shows and edits the status of one issue. The view and the edit dialog start from the marker's
 * current status, Closed is offered only when MarkersHelper.CanCloseIssue allows it, and the
 * chosen status is applied at once.
 */
using static vim.Marker;
using vim;

namespace info
{
	public class IssueStatusSingleInfo : IssueSingleEditableInfo<
		MarkerInfoStatus.RefreshData, GUIMarkerEditStatus.RefreshData, RefNullable<StatusEnum>>
	{
		public IssueStatusSingleInfo(MarkerComponent issue) : base(issue, Field.Status, OP.EditStatus) { }

		protected override MarkerInfoStatus.RefreshData GetViewData()
		{
			return new MarkerInfoStatus.RefreshData
			{
				statusEnum = new RefNullable<StatusEnum>(this.marker.Status),
				isInherited = this.isInherited,
				IsMultiple = this.isMultiple,
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerInfoStatus.RefreshData> Controller => ge.statusFieldController;

		protected override GUIMarkerEditStatus.RefreshData GetEditData()
		{
			return new GUIMarkerEditStatus.RefreshData
			{
				canClose = MarkersHelper.CanCloseIssue(marker),
				canSelectNone = this.canSelectNoneOnEdit,
				toSelect = new RefNullable<StatusEnum>(this.marker.Status),
				OnReturn = ReturnFromEditHandler
			};
		}

		protected override void OpenEdit(GUIMarkerEditStatus.RefreshData editData)
		{
			ge.ShowStatusEditInfo(new BaseGenericDataProvider<GUIMarkerEditStatus.RefreshData>(editData));
		}

		protected override void ApplyChanges(RefNullable<StatusEnum> editedData)
		{
			// A null edit result leaves the status untouched.
			if (editedData != null)
				MarkersHelper.ChangeStatus(marker, editedData.Value, true);
		}

		protected override bool HasDataForController()
		{
			// Returns false, withholding controller data, when there is no issue or when RFI
			// integration is active and ProcoreHelper.IsProcore accepts the marker.
			// IssueSingleEditItem adds a ProcoreStatusSingleInfo for those markers.
			return (issue != null) && !(ProcoreHelper.IsRFIIntegrationActive && ProcoreHelper.IsProcore(issue.data));
		}
	}
}
