/*
 * Builds the read-only ID view for one marker. The constructor stores the component and its marker
 * data before Init. GetViewData delegates to a public static builder, which IssueIdMultipleInfo
 * also calls when the selection has one item. Field changes always redraw the field, while comment
 * notifications redraw it only when the notified component has the same GuidString as the held
 * one.
 */
using System.Collections.Generic;
using vim;

namespace info
{
	public class IssueIdSingleInfo : GenericBaseInfo<MarkerInfoId.RefreshData, MarkerInfoGuiElements.IdFieldController>, IRespondToIssueFieldChange, ISingleInfoField
	{
		MarkerComponent issue;
		/// <summary>
		/// Taken from issue.data once at construction; later views read this reference rather than
		/// issue.data.
		/// </summary>
		vim.Marker data;

		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		public IssueIdSingleInfo (MarkerComponent issue)
		{
			this.issue = issue;
			data = issue.data;
			Init ();
		}

		#endregion

		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		protected override bool HasDataForController ()
		{
			return true;
		}

		#endregion

		protected override MarkerInfoGuiElements.IdFieldController Controller {
			get {
				return ge.idFieldController;
			}
		}

		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		protected override MarkerInfoId.RefreshData GetViewData ()
		{
			return GetViewData (data);
		}

		#endregion

		/// <summary>
		/// A marker with Id 0 is flagged as local-only. For example, Id 0 gives IsOneItemLocal
		/// true, while Id 42 gives false and shows 42.
		/// </summary>
		public static MarkerInfoId.RefreshData GetViewData (vim.Marker data)
		{
			return new MarkerInfoId.RefreshData {
				IsOneItem = true,
				Id = data.Id,
				IsNew = MarkersHelper.IsNew (data),
				IsOffline = MarkersHelper.IsOffline (data),
				IsOneItemLocal = (data.Id == 0),
				url = ProcoreHelper.GetRFIUrl(data)
			};
		}

		#region ISingleEditableInfoField implementation

		void IRespondToIssueFieldChange.HandleFieldChanged (List<Markers2.IssueChange> changes)
		{
			RefreshViewData (true);
		}

		public void HandleMarkerCommentsAdded (MarkerComponent issue)
		{
			// The comparison is by GuidString, so two different component objects for the same
			// marker both match.
			if (issue.GuidString == this.issue.GuidString) {
				RefreshViewData (true);
			}
		}

		public void HandleCommentsReaded (MarkerComponent issue)
		{
			if (issue.GuidString == this.issue.GuidString) {
				RefreshViewData (true);
			}
		}

		public void HandleMarkerReaded (MarkerComponent comp)
		{
			if (this.issue.GuidString == this.issue.GuidString) {
				RefreshViewData (true);
			}
		}

		#endregion

	}
}
