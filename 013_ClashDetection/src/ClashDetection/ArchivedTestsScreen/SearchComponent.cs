/*
 * Marks archived-test presenters as filtered or not from the text in a filter view. The
 * constructor subscribes RefreshFilter to the filter's change event and connects a request whose
 * MatchFilter tries the wildcard pattern on the name and on the number, date, time and user
 * captions. RefreshFilter sets isFiltered on every presenter in the list it was given, then raises
 * OnSearchingEnded. The list is held by reference, so presenters added to it later are included in
 * the next refresh.
 */
using System;
using System.Collections.Generic;

using ui6;

namespace ClashDetection.ArchivedTestsScreen
{
	public class SearchComponent
	{
		private class PresenterFilterRequest : SearchRequest5<ArchivedTestPresenter>
		{
			public PresenterFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
			{
			}

			public override bool MatchFilter(ArchivedTestPresenter item)
			{
				// An empty request string matches every row.
				if (StringRequest == string.Empty) return true;

				return false
					|| wildcardRegex.IsMatch(item.Data.Name ?? string.Empty)
					|| wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.CreatedAtDateCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.CreatedAtTimeCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.CreatedByCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.DeletedAtDateCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.DeletedAtTimeCaption ?? string.Empty)
					|| wildcardRegex.IsMatch(item.DeletedByCaption ?? string.Empty);
			}

		}



		public event Action OnSearchingEnded;


		FilterImpl<ArchivedTestPresenter> filter = new FilterImpl<ArchivedTestPresenter>();


		SimpleFilterViewImpl5 filterView;

		List<ArchivedTestPresenter> presenters;


		public SearchComponent(SimpleFilterViewImpl5 filterView, List<ArchivedTestPresenter> presenters)
		{
			this.filterView = filterView;
			this.presenters = presenters;

			filter.OnFilterChanged += RefreshFilter;
			filter.ConnectRequest(new PresenterFilterRequest(filterView));
		}

		public void Clear()
		{
			filterView.Clear();
		}

		private void RefreshFilter()
		{
			// With no filter text, every row is cleared without running the match.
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
					item.isFiltered = !filter.PassFilter(item);
				}
			}

			OnSearchingEnded?.Invoke();
		}
	}
}
