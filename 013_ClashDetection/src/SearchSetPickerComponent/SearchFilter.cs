/*
 * Applies the text typed in a filter view to a tree of search-set presenters. FilterImpl raises
 * OnFilterChanged, which runs RefreshFilter. Empty text restores each presenter's user open state
 * and unhides it. Other text hides every node that neither passes the filter nor has a passing
 * descendant, and expands exactly the nodes with a passing descendant. Each run ends by marking
 * the ListBuilder dirty, so the next Tick lays the rows out again.
 */
using System.Collections.Generic;

namespace SearchSetPickerComponent
{
	public class SearchFilter
	{
		/// <summary>
		/// True only while the filter text was non-empty at the last refresh.
		/// </summary>
		public bool IsFiltering;

		private SimpleFilterViewImpl5 filterView;

		private List<SearchSetPresenter> rows;

		private ListBuilder listBuilder;

		private FilterImpl<string> filter = new FilterImpl<string>();

		public SearchFilter(SimpleFilterViewImpl5 filterView, List<SearchSetPresenter> topLevelPresenters, ListBuilder listBuilder)
		{
			this.filterView = filterView;
			rows = topLevelPresenters;
			this.listBuilder = listBuilder;
			IsFiltering = false;
			filter.OnFilterChanged += RefreshFilter;
			filter.ConnectRequest(new StringFilterRequest5(filterView));
		}

		public void TryFocus()
		{
			if (filterView.gameObject.activeSelf && !filterView.TextField.isFocused)
			{
				filterView.TextField.ActivateInputField();
			}
		}

		public void ClearFinding()
		{
			filterView.Clear();
		}

		/// <summary>
		/// Reapplies the filter only when there is text, for example after presenters were rebuilt;
		/// with empty text it does nothing.
		/// </summary>
		public void RefreshSearch()
		{
			if (!filterView.IsNullOrEmpty)
			{
				RefreshFilter();
			}
		}

		private void RefreshFilter()
		{
			IsFiltering = !filterView.IsNullOrEmpty;
			if (filterView.IsNullOrEmpty)
			{
				foreach (SearchSetPresenter row in rows)
				{
					row.RunActionRecursive(delegate(SearchSetPresenter r)
					{
						r.ReturnToUserOpenState();
						r.isFiltered = false;
					});
				}
			}
			else
			{
				foreach (SearchSetPresenter row2 in rows)
				{
					IsFinded(row2);
				}
			}
			listBuilder.SetDirty();
		}

		/// <summary>
		/// Post-order: children are decided before their parent. |= is used instead of || so that
		/// every child is visited and gets its own isFiltered set. A folder kept only because its
		/// own name passes is collapsed, and its non-passing children are hidden.
		/// </summary>
		private bool IsFinded(SearchSetPresenter row)
		{
			bool anyChildFound = false;
			if (row.children != null)
			{
				foreach (SearchSetPresenter child in row.children)
				{
					anyChildFound |= IsFinded(child);
				}
			}
			bool isFound = anyChildFound || filter.PassFilter(row.Name);
			row.isFiltered = !isFound;
			row.SetIsExpanded(anyChildFound, false);
			return isFound;
		}
	}
}
