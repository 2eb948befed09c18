/*
 * Generic base for info controllers that pass marker events to whichever info item is currently
 * set. On Awake it creates and subscribes a changes observer and a request observer, both pointing
 * back at this controller. Each explicit interface method forwards to currentInfoItem and does
 * nothing while it is null, so events that arrive while no item is set are dropped. Clear resets
 * that item after the base clear.
 */
using amazon.lib;

namespace info
{
	public abstract class IssueInfoControllerBase<T> : InfoControllerBase<T>, IRespondToIssueProcoreTagsTeamsChanges, IRespondToIssueProcoreChangeRequest 
		where T : IControllableInfo
	{
		#region Observers

		protected override void Awake()
		{
			base.Awake();
			
			// Only local variables hold these observers, so after Awake they are reachable only
			// through the event subscriptions they made.
			var changesObserver = new IssueInfoChangesObserver(this);
			changesObserver.Subscribe();
			
			var procoreRequestObserver = new ProcoreInfoRequestObserver(this);
			procoreRequestObserver.Subscribe();
		}
		#endregion
		
		void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateRequestedToChange(MarkerComponent marker) {
			if (currentInfoItem != null) {
				currentInfoItem.HandleProcoreAttachStateRequestedToChange(marker);
			}
		}

		void IRespondToIssueProcoreChangeRequest.HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result) {
			if (currentInfoItem != null) {
				currentInfoItem.HandleProcoreAttachStateFailedToChange(marker, result);
			}
		}
		
		#region IRespondToIssueTagsTeamChanges implementation

		void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded (MarkerComponent marker)
		{
			if (currentInfoItem != null) {
				currentInfoItem.HandleMarkerCommentsAdded (marker);
			}
		}

		void IRespondToIssueTagsTeamChanges.HandleCommentsReaded (MarkerComponent comp)
		{
			if (currentInfoItem != null) {
				currentInfoItem.HandleCommentsReaded (comp);
			}
		}

		void IRespondToIssueTagsTeamChanges.HandleMarkerReaded (MarkerComponent comp)
		{
			if (currentInfoItem != null) {
				currentInfoItem.HandleMarkerReaded(comp);
			}
		}

		#endregion

		#region Overrides of InfoControllerBase<T>

		public override void Clear ()
		{
			base.Clear ();
			// After this, every forwarded event is ignored until a new item is assigned.
			currentInfoItem = null;
		}

		#endregion

		#region IRespondToMarkerChanges implementation

		void IRespondToIssueFieldChange.HandleFieldChanged (System.Collections.Generic.List<Markers2.IssueChange> changes)
		{
			if (currentInfoItem != null) {
				currentInfoItem.HandleFieldChanged (changes);
			}
		}

		#endregion

		/// <summary>
		/// Protected so that derived controllers can assign it. Null means no item is set, and
		/// every forwarding method then returns without doing anything.
		/// </summary>
		protected IRespondToIssueProcoreTagsTeamsChanges currentInfoItem;
	}
}
