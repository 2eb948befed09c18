/*
 * Feeds a PropertyPicker from a PropertyConditionDataSource. With a category set, opening the
 * picker loads all of its properties, and typing then filters them locally. Without a category,
 * typing searches the data source once the text reaches the character threshold, after a delay.
 * One loader slot holds either the pending delayed call or the cancellation token of the running
 * request. Starting new work cancels the old, and a response is applied only if its token is still
 * in the slot, so late answers are dropped.
 */
using System.Collections.Generic;
using aux;
using loader;
using UnityEngine;

public class PropertyPickerDataLoader {
    private PropertyConditionDataSource dataSource;
    private PropertyPicker picker;

    /// <summary>
    /// Either the pending DelayedCall or, once the request is running, its TreeModelCancelation.
    /// Null when idle.
    /// </summary>
    private ICancelable currentLoader;
    private CategoryData selectedCategory;

    public PropertyData current => picker.current;

    public PropertyPickerDataLoader(PropertyPicker picker, PropertyConditionDataSource dataSource) {
        this.picker = picker;
        this.dataSource = dataSource;

        picker.OnExpandedChanged += Picker_OnExpandedChanged;
        picker.OnSearchRequest += Picker_OnSearchRequest;
    }

    public void SetSelectedCategory(CategoryData category) {
        selectedCategory = category;
    }

    public void Select(PropertyData property) {
        picker.Select(property);
    }

    /// <summary>
    /// Opening without a category shows an empty list and the threshold hint. Closing cancels any
    /// pending or running load.
    /// </summary>
    private void Picker_OnExpandedChanged(bool isExpanded) {
        if (isExpanded) {
            if (selectedCategory == null) {
                picker.Clear();
                ShowPickerHintAboutCharacterThreshold();
            } else {
                TryLoadAllProperties();
                picker.ShowSearchHint(null);
            }
        } else {
            TryStopLoaders();
            picker.ShowSearchHint(null);
        }
    }

    /// <summary>
    /// Example with a threshold of 3: "wa" clears the list, shows the hint and cancels loading,
    /// while "wal" starts a delayed search.
    /// </summary>
    private void Picker_OnSearchRequest(string searchString) {
        if (selectedCategory == null) {
            if (searchString.Length  >= picker.Params.SearchRequestCharacterThreshold) {
                TrySearchProperties(searchString);
                picker.ShowSearchHint(null);
            } else {
                picker.ClearListAndRefresh(false);
                ShowPickerHintAboutCharacterThreshold();
                TryStopLoaders();
            }
        } else {
            picker.ProcessFilter(searchString);
            picker.ShowSearchHint(null);
        }
    }

    private void ShowPickerHintAboutCharacterThreshold() {
        picker.ShowSearchHint(
            string.Format(UserText.EnterXSymbolsFormat, picker.Params.SearchRequestCharacterThreshold));
    }

    private void TryStopLoaders() {
        if (currentLoader != null) {
            currentLoader.Cancel();
            currentLoader = null;
        }
        picker.ShowLoading(false);
    }

    /// <summary>
    /// The delayed call waits until the data source is not busy. Its handle replaces the slot so
    /// that it can still be cancelled before it starts.
    /// </summary>
    private void TryLoadAllProperties() {
        picker.Clear();
        TryStopLoaders();
        currentLoader = new DelayedCall().WaitUntilTrue(() => !dataSource.IsBusy).Start(LoadAllProperties);
    }

    /// <summary>
    /// Every keystroke cancels the previous delayed call, so only the last text is sent after the
    /// delay.
    /// </summary>
    private void TrySearchProperties(string value) {
        picker.ClearListAndRefresh(false);
        TryStopLoaders();
        currentLoader = new DelayedCall()
            .WaitSeconds(picker.Params.SearchRequestDelaySeconds)
            .WaitUntilTrue(() => !dataSource.IsBusy)
            .Start(() => SearchForProperties(value));
    }

    /// <summary>
    /// The token replaces the delayed call in the slot; the response handlers compare against it.
    /// </summary>
    private void LoadAllProperties() {
        picker.ShowLoading(true);
        var loadingCancelation = new TreeModelCancelation();
        currentLoader = loadingCancelation;
        dataSource.GetAllProperties(selectedCategory, HandlePropertiesLoaded, loadingCancelation);
    }

    private void SearchForProperties(string searchStr) {
        picker.ShowLoading(true);
        var loadingCancelation = new TreeModelCancelation();
        currentLoader = loadingCancelation;
        dataSource.GetPropertiesBySearch(searchStr, HandlePropertiesSearched, loadingCancelation);
    }

    /// <summary>
    /// The token check drops results from a load that was cancelled or replaced. Recent properties
    /// are read only after the main list arrives.
    /// </summary>
    private void HandlePropertiesLoaded(List<PropertyData> allProperties, TreeModelCancelation cancelation) {
        if (currentLoader == cancelation) {
            currentLoader = null;
            var recentProperties = dataSource.GetRecentProperties(selectedCategory);
            picker.Refresh(allProperties, recentProperties);
        }
    }

    /// <summary>
    /// Search results are shown paired with their category and without a recent group.
    /// </summary>
    private void HandlePropertiesSearched(List<PropertyData> properties, TreeModelCancelation cancelation) {
        if (currentLoader == cancelation) {
            currentLoader = null;
            picker.Refresh(properties, null, true);
        }
    }
}
