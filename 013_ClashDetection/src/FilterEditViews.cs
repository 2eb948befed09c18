/*
 * Binds at most one filter at a time to either the shared list view or the shared date view.
 * Showing a filter first calls ClearView on the previous one and forgets it, then gives the new
 * filter its view through SetView.
 */
using UnityEngine;


using iGUI;

using issue.filter;
using issue.sorting;

using fts;

using aux;

public class FilterEditViews : MonoBehaviour
{
    [SerializeField]
    ListFilterView listView;

    [SerializeField]
    DateFilterView dateView;

    IFilterViewSupport currentHandler;

    public void ShowListView(IFilterListViewSupport filter)
    {
        RefreshHandler(filter);

        filter.SetView(listView);
    }

    public void ShowDateView(IFilterDateViewSupport filter)
    {
        RefreshHandler(filter);

        filter.SetView(dateView);
    }

    public void ClearCurrentView()
    {
        // Does nothing when no filter is bound.
        if (currentHandler != null)
        {
            currentHandler.ClearView();

            currentHandler = null;
        }
    }

    void RefreshHandler(IFilterViewSupport filter)
    {
        // Clearing before the assignment makes the old filter release its view before the new
        // filter takes one.
        ClearCurrentView();

        currentHandler = filter;
    }

    public void SetContainersPassive(bool passive)
    {
        // Only the list view's container is affected; the date view is untouched.
        listView.SetContainerPassive(passive);
    }
}
