/*
 * Filters a tree of ScenePresenters against the search text, and RefreshFilter runs whenever the
 * filter changes. With empty text, every node is marked found again, gets back its user-chosen
 * expansion and has its view released, then a scroll to the selection is requested. With text,
 * each root is walked and nodes are hidden unless they match or have a matching descendant. Nodes
 * with a matching descendant are expanded. OnFilteringEnded fires after either branch.
 */
using System;
using System.Collections.Generic;

namespace ui.screens.SceneAndScheduler
{
	public class SceneAndSchedulerSearch
	{
		public bool IsFindStringEmpty => filterView.IsNullOrEmpty;

		private readonly FilterImpl<ScenePresenter>     filter = new FilterImpl<ScenePresenter>();
		private readonly SimpleFilterViewImpl5          filterView;
		private readonly List<ScenePresenter>           presenters;
		public event      Action                        OnFilteringEnded;
		public event      Action                        OnScrollToSelectedPresenterRequested;

		public SceneAndSchedulerSearch(SimpleFilterViewImpl5 filterView, List<ScenePresenter> list)
		{
			this.filterView = filterView;
			presenters = list;

			filter.OnFilterChanged += RefreshFilter;
			filter.ConnectRequest(new ScenePresenterFilterRequest(filterView));
		}

		public void ClearSearching()
		{
			filterView.Clear();
		}

		public void Presenter_OnClicked(ScenePresenter presenter)
		{
			// During a search, a click expands every ancestor as a user expansion, so the path
			// stays open after the search is cleared and user expansion is restored.
			if (!IsFindStringEmpty)
				ExpandPathToPresenter(presenter);
		}

		private void ExpandPathToPresenter(ScenePresenter presenter)
		{
			while (presenter != null)
			{
				presenter.SetIsExpanded(true, true);
				presenter = presenter.parent;
			}
		}

		private void RefreshFilter()
		{
			if (filterView.IsNullOrEmpty)
			{
				foreach (var presenter in presenters)
					RefreshState(presenter);

				OnScrollToSelectedPresenterRequested?.Invoke();
			}
			else
			{
				foreach (var presenter in presenters)
					passFilter(presenter);
			}

			OnFilteringEnded?.Invoke();
		}

		/// <summary>
		/// Post-order walk: children are filtered first so a parent knows whether any descendant
		/// passed. The |= always evaluates the call, so every node gets its flags even after a
		/// match is found.
		/// </summary>
		private bool passFilter(ScenePresenter presenter)
		{
			var hasFoundChild = false;

			foreach (var child in presenter.Children)
				hasFoundChild |= passFilter(child);

			var matchFilter    = filter.PassFilter(presenter);
			var passFilterPath = hasFoundChild || matchFilter;
			presenter.isFiltered = !passFilterPath;
			// Expansion set here counts as app expansion, leaving the user's own choice intact for
			// RefreshState to restore.
			presenter.SetIsExpanded(hasFoundChild, false);
			return passFilterPath;
		}

		void RefreshState(ScenePresenter presenter)
		{
			presenter.SetIsFinded(true);
			presenter.RefreshIsExpandedByUser();
			presenter.Release();

			foreach (var child in presenter.Children)
				RefreshState(child);
		}

		IEnumerable<ScenePresenter> GetEnumerationOFSelfAndChild(ScenePresenter presenter)
		{
			yield return presenter;

			foreach (var child in presenter.Children)
			{
				var enumeration = GetEnumerationOFSelfAndChild(child);

				foreach (var childChild in enumeration)
					yield return childChild;
			}
		}
	}

	class ScenePresenterFilterRequest: SearchRequest5<ScenePresenter>
	{
		public ScenePresenterFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0)
			: base(filter, orderBy, false)
		{ }

		public override bool MatchFilter(ScenePresenter item)
		{
			// Blank or whitespace text matches every item; otherwise any one of the six data
			// fields matching the wildcard pattern is enough.
			if (MarkersHelper.IsNullOrWhiteSpace(StringRequest))
				return true;

			return wildcardRegex.IsMatch(item.data.Name)            ||
			       wildcardRegex.IsMatch(item.data.Exported)        ||
			       wildcardRegex.IsMatch(item.data.ExportedBy)      ||
			       wildcardRegex.IsMatch(item.data.Synced)          ||
			       wildcardRegex.IsMatch(item.data.SyncedBy)        ||
			       wildcardRegex.IsMatch(item.data.Size);
		}
	}
}
