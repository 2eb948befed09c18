/*
 * Keeps the latest search data and view and pushes the data whenever either changes, so data set
 * before a view exists is applied once a view arrives; with no view nothing is pushed.
 */
using UnityEngine;

namespace cde.maingallery
{
    public class SearchConnection
    {
        private SearchParams searchData;
        private MainGalleryModeView view;

        public void SetView(MainGalleryModeView view)
        {
            this.view = view;
            Refresh();
        }

        public void SetSearchData(SearchParams searchData)
        {
            this.searchData = searchData;
            Refresh();
        }

        private void Refresh()
        {
            if (view != null)
                view.SetSearchData(searchData);
        }
    }
}
