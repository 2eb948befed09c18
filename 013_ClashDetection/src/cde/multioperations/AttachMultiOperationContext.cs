/*
 * Drives attaching CDE files to a marker from a multi-selection. Folders cannot be selected, and
 * every item stays interactable. Commit turns the chosen items into link data and hands them to
 * Markers2, together with the marker and the view to return to. Aborting instead sends the user
 * back to the marker without attaching anything.
 */
using System.Collections.Generic;
using aux;
using loader;

namespace cde.multioperations
{
	/// <summary>
	///     Context, containing data needed for attaching files to a marker and call to apply changes
	/// </summary>
	public class AttachMultiOperationContext : BaseMultiOperationContext
	{
		public override SuperTopToolbar.Connection SuperTopToolbarConnection { get; }

		private MarkerComponent markerComponent;

		private Markers2.eGoBackToChatModes lastView;

		public override bool IsAffectCDEItemFlags => false;

		public AttachMultiOperationContext(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView)
		{
			this.markerComponent = markerComponent;
			this.lastView = lastView;
			SuperTopToolbarConnection = new SuperTopToolbar.Connection(() => UserText.AttachCDEMultiOpDescription);
		}

		public override bool IsItemSelectable(BaseMultiOperationItem item)
		{
			return !item.IsFolder;
		}

		public override bool IsItemInteractable(BaseMultiOperationItem item)
		{
			return true;
		}

		public override void OnBeforeAbort()
		{
			Singleton<Markers2>.Instance.ToMarkerFromGallery(markerComponent.data.GUID, null, lastView);
		}

		protected override void ApplyChanges()
		{
			List<Markers2.VimCdeLinkData> list = new List<Markers2.VimCdeLinkData>();
			foreach (var item in selectedItems)
			{
				// Items whose ToCDELink yields no value are dropped, so the attached list can be
				// shorter than the selection.
				Markers2.VimCdeLinkData? vimCdeLinkData = item.ToCDELink();
				if (vimCdeLinkData.HasValue)
				{
					list.Add(vimCdeLinkData.Value);
				}
			}
			// The marker and the remembered view go along so that Markers2 can return to where the
			// user started.
			Singleton<Markers2>.Instance.UserRequestedMarkerCDELinksAttach(markerComponent, lastView, list);
		}

		public override MultiOperationType MultiOperationType
		{
			get { return MultiOperationType.Attach; }
		}
	}
}
