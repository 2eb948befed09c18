/*
 * Forwards four Markers2 events to one handler. Marker changes become HandleFieldChanged with the
 * change list, and the comment-added, comments-read and marker-read events pass the component
 * through unchanged. Forwarding starts only after Subscribe, and UnSubscribe detaches the same
 * four handlers.
 */
using aux;
using System.Collections.Generic;
using vim;

namespace info
{
	public class IssueInfoChangesObserver
	{
		private IRespondToIssueTagsTeamChanges handler;

		public IssueInfoChangesObserver (IRespondToIssueTagsTeamChanges handler)
		{
			this.handler = handler;
		}

		public void Subscribe ()
		{
			// Removing first keeps repeated Subscribe calls from attaching duplicates. Removing a
			// handler that was never attached is a no-op for C# events, so this is harmless on the
			// first call.
			UnSubscribe ();
			markers2.OnMarkersChanged += HandleMarkersChanged;
			markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
			markers2.OnCommentsReaded += HandleCommentsReaded;
			markers2.OnMarkerReaded += HandleMarkerReaded;
		}

		public void UnSubscribe ()
		{
			markers2.OnMarkersChanged -= HandleMarkersChanged;
			markers2.OnMarkerCommentsAdded -= HandleMarkerCommentsAdded;
			markers2.OnCommentsReaded -= HandleCommentsReaded;
			markers2.OnMarkerReaded -= HandleMarkerReaded;
		}

		/// <summary>
		/// The allIssuesPositionChanged flag is dropped, so the handler only ever sees the change
		/// list.
		/// </summary>
		private void HandleMarkersChanged (List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
		{
			handler.HandleFieldChanged (changes);
		}

		private void HandleMarkerCommentsAdded (MarkerComponent marker)
		{
			handler.HandleMarkerCommentsAdded (marker);
		}

		private void HandleCommentsReaded (MarkerComponent comp)
		{
			handler.HandleCommentsReaded (comp);
		}

		private void HandleMarkerReaded (MarkerComponent comp)
		{
			handler.HandleMarkerReaded (comp);
		}

		private Markers2 _markers2;

		/// <summary>
		/// Resolved on first use and then cached, so the singleton is not looked up at
		/// construction.
		/// </summary>
		private Markers2 markers2
		{
			get
			{
				if (_markers2 == null)
					_markers2 = Singleton<Markers2>.Instance;
				return _markers2;
			}
		}
	}
}
