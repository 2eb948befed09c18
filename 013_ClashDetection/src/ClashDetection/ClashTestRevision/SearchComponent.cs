/*
 * Applies the text in a filter view to a list of revision presenters. A FilterImpl wired to a
 * RevisionFilterRequest raises OnFilterChanged. RefreshFilter then sets each presenter's
 * isFiltered flag and raises OnSearchingEnded so the owner can redraw. A revision passes when the
 * search pattern matches its number, date, time or author caption, or, for an archived revision,
 * the archived label.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.ClashTestRevision
{
    public class SearchComponent
    {
        public event Action OnSearchingEnded;
        
        private SimpleFilterViewImpl5 filterView;
        /// <summary>
        /// The list is held by reference, so presenters added to it later are covered by the next
        /// refresh.
        /// </summary>
        private List<RevisionPresenter> presenters;

        private FilterImpl<RevisionPresenter> filter = new FilterImpl<RevisionPresenter>();
       
        public SearchComponent(SimpleFilterViewImpl5 filterView, List<RevisionPresenter> presenters)
        {
            this.filterView = filterView;
            this.presenters = presenters;

            filter.OnFilterChanged += RefreshFilter;
            filter.ConnectRequest(new RevisionFilterRequest(filterView));
        }

        public void Clear()
        {
            // Only the view is cleared here. Presenter flags change when the filter next reports a
            // change.
            filterView.Clear();
        }

        private void RefreshFilter()
        {
            // With no search text, every row is shown without asking the filter.
            if (filterView.IsNullOrEmpty)
            {
                foreach (RevisionPresenter t in presenters)
                {
                    t.isFiltered = false;
                }
            }
            else
            {
                foreach (RevisionPresenter t in presenters)
                {
                    // isFiltered true means hidden, so it is the negation of passing the filter.
                    t.isFiltered = !filter.PassFilter(t);
                }
            }
                
            OnSearchingEnded?.Invoke();
        }
        
        private class RevisionFilterRequest : SearchRequest5<RevisionPresenter>
        {
            public RevisionFilterRequest(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
            {
            }

            public override bool MatchFilter(RevisionPresenter item)
            {
                // An empty request matches every item.
                if (StringRequest == string.Empty) return true;

                bool isMatch = false;
                
                // Null captions are matched as empty strings. A single matching caption is enough
                // for the row to pass.
                isMatch |= wildcardRegex.IsMatch(item.NumberCaption ?? string.Empty);
                isMatch |= wildcardRegex.IsMatch(item.DateCaption ?? string.Empty);
                isMatch |= wildcardRegex.IsMatch(item.TimeCaption ?? string.Empty);
                isMatch |= wildcardRegex.IsMatch(item.AuthorCaption ?? string.Empty);

                // The archived label is tested only when no caption matched and the revision is
                // archived, so searching for that label lists archived rows.
                if (isMatch == false && item.IsArchived)
                {
                    string archivedCaption = aux.UserText.Archived;
                    isMatch |= wildcardRegex.IsMatch(archivedCaption);
                }
                
                return isMatch;
            }
        }
    }
}
