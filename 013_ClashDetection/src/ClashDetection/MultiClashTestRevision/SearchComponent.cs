/*
 * Marks revision presenters as filtered or not from the text in a filter view, like the
 * archived-test search but with one extra match. MatchFilter tries the wildcard pattern on the
 * name, number, date, time and author captions in turn. For archived revisions that matched none
 * of these, it also tries the UserText.Archived label, so typing that label finds archived rows.
 * RefreshFilter updates isFiltered on each presenter in the list it was given and then raises
 * OnSearchingEnded.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using ui6;

using aux;

namespace ClashDetection.MultiClashTestRevision
{
	public class SearchComponent
	{

		private class RevisionFilterRequest : SearchRequest5<MultiRevisionPresenter>
		{
			public RevisionFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
			{
			}

			public override bool MatchFilter(MultiRevisionPresenter item)
			{
				if (StringRequest == string.Empty) return true;

				bool result = false;

				// Each step tests only while result is still false, so the first field that
				// matches settles it.
				result = result || wildcardRegex.IsMatch(item.Name ?? string.Empty);
				result = result || wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty);
				result = result || wildcardRegex.IsMatch(item.DateCaption ?? string.Empty);
				result = result || wildcardRegex.IsMatch(item.TimeCaption ?? string.Empty);
				result = result || wildcardRegex.IsMatch(item.Author ?? string.Empty);
				if (!result && item.IsArchived)
				{
					string archived = UserText.Archived;
					result = result || wildcardRegex.IsMatch(archived);
				}

				return result;
			}
		}



		public event Action OnSearchingEnded;


		FilterImpl<MultiRevisionPresenter> filter = new FilterImpl<MultiRevisionPresenter>();


		SimpleFilterViewImpl5 filterView;

		List<MultiRevisionPresenter> presenters;


		public SearchComponent(SimpleFilterViewImpl5 filterView, List<MultiRevisionPresenter> presenters)
		{
			this.filterView = filterView;
			this.presenters = presenters;

			filter.OnFilterChanged += RefreshFilter;
			filter.ConnectRequest(new RevisionFilterRequest(filterView));
		}

		public void Clear()
		{
			filterView.Clear();
		}

		private void RefreshFilter()
		{
			// With no filter text, isFiltered is cleared on every presenter without running the
			// match.
			if (filterView.IsNullOrEmpty)
			{
				foreach (var item in presenters)
				{
					item.isFiltered = false;
				}
			}
			else
			{
				foreach (var item in presenters)
				{
					// isFiltered is true for rows that fail the filter.
					item.isFiltered = !filter.PassFilter(item);
				}
			}

			OnSearchingEnded?.Invoke();
		}
	}
}
