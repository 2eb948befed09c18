/*
 * Shows one marker's public flag as a toggle that flips the stored value directly, with no
 * separate editor and no pending state. The view is rebuilt only when a change list touches this
 * issue's Visibility field.
 */
using RTL;
using System.Collections.Generic;
using vim;

namespace info
{
	using Marker = vim.Marker;
	public class IssueIsPublicSingleInfo : GenericBaseInfo<ToggleInfoSingleField.RefreshData, MarkerInfoGuiElements.ToggleFieldController>, IRespondToIssueFieldChange, ISingleInfoField
	{
		protected MarkerComponent issue;
		protected vim.Marker marker;

		#region implemented abstract members of GenericBaseInfo

		protected override MarkerInfoGuiElements.ToggleFieldController Controller
		{
			get {
				return ge.publicToggleSingleController;
			}
		}
		#endregion

		public IssueIsPublicSingleInfo (MarkerComponent issue)
		{
			this.issue = issue;
			marker = issue.data;
			Init ();
		}

		#region IRespondToMarkerChanges implementation

		void IRespondToIssueFieldChange.HandleFieldChanged (List<Markers2.IssueChange> changes)
		{
			if (MarkersHelper.HasChange(changes, issue, Marker.Field.Visibility))
				RefreshViewData (true);
		}

		#endregion
		#region implemented abstract members of GenericBaseInfo

		protected override bool HasDataForController ()
		{
			return true;
		}

		protected override ToggleInfoSingleField.RefreshData GetViewData ()
		{
			// The toggle is interactive only when change operations are globally enabled and the
			// marker allows EditVisibility. state is the current IsPublic value.
			return new ToggleInfoSingleField.RefreshData {
					EditHandler = HandleToggle,
					isIntercatable = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(vim.Marker.OP.EditVisibility, marker),
					state = MarkersHelper.IsPublic(marker)
				};
		}

		#endregion
		/// <summary>
		/// Looked up on every access, unlike the cached reference in IssueInfoChangesObserver.
		/// </summary>
		protected Markers2 markers2
		{
			get
			{
				return aux.Singleton<Markers2>.Instance;
			}
		}

		/// <summary>
		/// Writes the inverse value with the immediate flag true. No redraw is requested here; the
		/// view updates through HandleFieldChanged if a Visibility change is reported.
		/// </summary>
		void HandleToggle ()
		{
			MarkersHelper.SetAccess (marker, !MarkersHelper.IsPublic (marker), true);
		}
	}
}
