/*
 * Feeds a CategoryPicker from a PropertyConditionDataSource by reacting to the picker's expand and
 * search events. Opening clears the picker and loads all categories once the source is idle, and
 * closing cancels any pending work. Search text shorter than SearchRequestCharacterThreshold is
 * filtered locally. Longer text waits SearchRequestDelaySeconds and for the source to be idle,
 * then requests matching properties. Only one pending operation is held in currentLoader, and each
 * result callback compares its cancelation with it, so late results are dropped.
 */
using System.Collections.Generic;

using loader;
using aux;


public class CategoryPickerDataLoader
{
    public CategoryData current { get { return picker.current; } }

    PropertyConditionDataSource dataSource;
    CategoryPicker picker;
    /// <summary>
    /// Holds the DelayedCall handle at first, then the request's cancelation once the request
    /// starts; null when nothing is pending.
    /// </summary>
    ICancelable currentLoader = null;

    //Public
    public CategoryPickerDataLoader(CategoryPicker picker, PropertyConditionDataSource dataSource)
    {
        this.picker = picker;
        this.dataSource = dataSource;

        picker.OnExpandedChanged += CategoryPicker_OnExpandedChanged;
        picker.OnSearchRequest += CategoryPicker_OnSearchRequest;
    }

    public void Select(CategoryData category)
    {
        picker.Select(category);
    }

    //Private
    private void CategoryPicker_OnExpandedChanged(bool isExpanded)
    {
        if (isExpanded)
        {
            TryLoadAllCategories();
        }
        else
        {
            TryStopLoaders();
        }
    }

    private void CategoryPicker_OnSearchRequest(string value)
    {
        // For example, with a threshold of 3, "ab" filters the loaded rows locally while "abc"
        // schedules a property search.
        if (value.Length < picker.Params.SearchRequestCharacterThreshold)
        {
            ProcessFilterLocally(value);
        }
        else
        {
            TrySearchForPairs(value);
        }
    }

    private void TryStopLoaders()
    {
        if (currentLoader != null)
        {
            currentLoader.Cancel();
            currentLoader = null;
        }
    }

    private void ProcessFilterLocally(string value)
    {
        // Earlier property rows are dropped before filtering, and the pending search is then
        // cancelled, so its results can no longer be applied.
        picker.RefreshPairsData(null);
        picker.ProcessFilter(value);
        TryStopLoaders();
    }

    private void TryLoadAllCategories()
    {
        picker.Clear();
        TryStopLoaders();

        currentLoader = new DelayedCall().WaitUntilTrue(()=> !dataSource.IsBusy).Start(LoadAllCategories);
    }

    private void TrySearchForPairs(string value)
    {
        // Rows already loaded are filtered at once while the remote search waits; the previous
        // pending search is cancelled before a new one is scheduled.
        picker.ProcessFilter(value);
        TryStopLoaders();

        currentLoader = new DelayedCall().WaitSeconds(picker.Params.SearchRequestDelaySeconds).WaitUntilTrue(() => !dataSource.IsBusy).
        Start(() => SearchForProperties(value));
    }

    private void LoadAllCategories()
    {
        picker.ShowLoading();

        var loader = new TreeModelCancelation();
        // Replacing currentLoader here lets a later cancel reach the running request.
        currentLoader = loader;
        dataSource.GetAllCategories(HandleCategoriesLoaded, loader);
    }

    private void SearchForProperties(string searchStr)
    {
        picker.ShowLoading();

        var loader = new TreeModelCancelation();
        currentLoader = loader;
        dataSource.GetPropertiesBySearch(searchStr, HandlePropertiesSearched, loader);
    }

    private void HandleCategoriesLoaded(List<CategoryData> allCategories, TreeModelCancelation cancelation)
    {
        // Only the latest request may apply its results; a superseded or cancelled one leaves the
        // picker untouched.
        if (currentLoader == cancelation)
        {
            currentLoader = null;
            List<CategoryData> recentCategories = dataSource.GetRecentCategories();

            picker.AddCategoriesData(recentCategories, allCategories);
        }
    }

    private void HandlePropertiesSearched(List<PropertyData> properties, TreeModelCancelation cancelation)
    {
        if (currentLoader == cancelation)
        {
            currentLoader = null;
            picker.RefreshPairsData(properties);
        }
    }
}
