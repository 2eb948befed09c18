/*
 * Applies the text typed into a filter view to a tree of picker rows. When the filter text
 * changes, rows are marked filtered or not and folders are expanded, and the list builder is
 * marked dirty to redraw. An empty filter restores each row's user-chosen open state and shows
 * every row.
 */
using System.Collections.Generic;

namespace SSet
{
    public class PickerFindField
    {
        public bool IsFilterEnabled;

        private SimpleFilterViewImpl5 filterView;

        private List<SearchSetPickerData> rows;
        private SearchSetPickerListBuilder listBuilder;

        /// <summary>
        /// for searching changes
        /// </summary>
        private FilterImpl<string> filter = new FilterImpl<string>();

        public PickerFindField(SimpleFilterViewImpl5 filterView, List<SearchSetPickerData> topLevelPresenters, SearchSetPickerListBuilder listBuilder)
        {
            this.filterView = filterView;
            rows = topLevelPresenters;
            this.listBuilder = listBuilder;

            IsFilterEnabled = false;

            filter.OnFilterChanged += RefreshFilter;
            // From here on, changes in the view's text reach RefreshFilter through
            // OnFilterChanged.
            filter.ConnectRequest(new StringFilterRequest5(filterView));
        }

        public void ClearFinding()
        {
            filterView.Clear();
        }

        /// <summary>
        /// Re-applies the current text, for example after the rows change. Nothing happens while
        /// the text is empty.
        /// </summary>
        public void RefreshSearch()
        {
            if (filterView.IsNullOrEmpty)
                return;
            RefreshFilter();
        }

        private void RefreshFilter()
        {
            IsFilterEnabled = !filterView.IsNullOrEmpty;

            if (filterView.IsNullOrEmpty)
            {
                foreach (SearchSetPickerData row in rows)
                {
                    row.RunActionRecursive(r =>
                    {
                        r.ReturnToUserOpenState();
                        r.isFiltered = false;
                    });
                }
            }
            else
            {
                foreach (SearchSetPickerData row in rows)
                {
                    IsFinded(row);
                }
            }

            listBuilder.SetDirty();
        }

        /// <summary>
        /// Children are visited before their parent, and the |= operator visits every child even
        /// after one has matched, so each child gets its own flags. A row stays visible if its name
        /// passes or any descendant matched. It is expanded only when a descendant matched.
        /// Example: folder "Walls" holding "Door" with filter "door" stays visible and opens.
        /// </summary>
        private bool IsFinded(SearchSetPickerData row)
        {
            bool hasMatchedout = false;
            if (row.children != null)
            {
                foreach (SearchSetPickerData r in row.children)
                {
                    hasMatchedout |= IsFinded(r);
                }
            }
            bool isMatched = hasMatchedout || filter.PassFilter(row.Name);
            row.isFiltered = !isMatched;
            row.SetIsExpanded(hasMatchedout, false);
            return isMatched;
        }
    }
}
