/*
 * Feeds the read-only ID field when several issues are selected at once. The constructor
 * subscribes to the IssuesHolder's list-update event. That event and every field, comment or read
 * notification redraw the field without checking which issue they concern. With exactly one issue
 * in the holder, it reuses IssueIdSingleInfo's static view builder; otherwise it shows a
 * placeholder. The change-related members all report no changes and no edit access, and ApplyTo
 * does nothing.
 */
using System.Collections.Generic;

namespace info
{
	public class IssueIdMultipleInfo : GenericBaseInfo<MarkerInfoId.RefreshData, MarkerInfoGuiElements.IdFieldController>, IIssueMultipleInfoField, IRespondToIssueFieldChange
	{
		/// <summary>
		/// This holder is shared, not copied, and its list is read on every refresh, so calling
		/// Refresh on the holder changes what this field shows.
		/// </summary>
		private IssuesHolder issues;

		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		public IssueIdMultipleInfo (IssuesHolder issues)
		{
			this.issues = issues;
			// The holder's event keeps a reference to this object for as long as the holder lives.
			issues.OnListUpdated += Issues_OnListUpdated;
			Init ();
		}

		#endregion

		public int applyOrder
		{
			get {
				return 0;
			}
		}

		#region implemented abstract members of GenericBaseInfo

		protected override MarkerInfoGuiElements.IdFieldController Controller
		{
			get {
				return ge.idFieldController;
			}
		}
		#endregion

		#region implemented abstract members of GenericBaseInfo

		protected override bool HasDataForController ()
		{
			return issues.list.Count != 0;
		}

		void Issues_OnListUpdated ()
		{
			RefreshViewData (true);
		}

		#endregion

		#region IRespondToMarkerChanges implementation

		public void HandleFieldChanged (List<Markers2.IssueChange> changes)
		{
			RefreshViewData (true);
		}

		public void HandleMarkerCommentsAdded (MarkerComponent issue)
		{
			RefreshViewData (true);
		}

		public void HandleCommentsReaded (MarkerComponent issue)
		{
			RefreshViewData (true);
		}

		public void HandleMarkerReaded (MarkerComponent comp)
		{
			RefreshViewData (true);
		}

		#endregion

		#region implemented abstract members of GenericBaseInfo

		protected override MarkerInfoId.RefreshData GetViewData ()
		{
			// With one selected issue, the view shows its real Id and flags. With zero issues, or
			// two or more, it falls through to the placeholder with Id 0 and IsOneItem false.
			if (issues.list.Count == 1)
				return IssueIdSingleInfo.GetViewData (issues.list[0].data);

			return new MarkerInfoId.RefreshData {
				IsOneItem = false,
				Id = 0,
				IsNew = false,
				IsOffline = false,
				IsOneItemLocal = false
			};
		}

		#endregion

		#region IIssueInfoChangableField implementation

		// IssueId may not be edited even with change access
		public bool HasChanges ()
		{
			return false;
		}

		public bool HasEditAccess (MarkerComponent issue)
		{ 
			return false;
		}

		public void ApplyTo (MarkerComponent issue)
		{
		}

		public bool CanApplyChangesTo (MarkerComponent issue)
		{
			return false;
		}

		#endregion
	}
}
