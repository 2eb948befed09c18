/*
 * Holds the issue list shared by the multi-issue fields. Refresh replaces the list and raises
 * OnListUpdated, while the constructor sets it without raising the event.
 */
using System;
using System.Collections.Generic;

namespace info
{
	public class IssuesHolder
	{
		public List<MarkerComponent> list;

		public IssuesHolder (List<MarkerComponent> issuesList = null)
		{
			InnerRefresh (issuesList);
		}

		public void Refresh (List<MarkerComponent> issuesList = null)
		{
			InnerRefresh (issuesList);
			if (OnListUpdated != null)
				OnListUpdated ();
		}

		public event Action OnListUpdated;

		protected virtual void InnerRefresh (List<MarkerComponent> issuesList = null)
		{
			// A null argument becomes an empty list, so in this class list is never null after
			// construction or Refresh.
			list = issuesList ?? new List<MarkerComponent>();
		}
	}
}
