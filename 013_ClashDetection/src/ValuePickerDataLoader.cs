/*
 * Feeds a ValuesPicker with values for the property chosen in a condition, and keeps the user's
 * selection. SetExternalData supplies category, property and operation; these decide whether the
 * picker is usable and when the selection is reset. Opening requests a quick values accessor. The
 * accessor is shown in pages of MaxElementsOnPage, and load-more either moves to the next page or
 * requests a fuller or search accessor. Typed text is parsed into lastSearchValue by value type,
 * then filtered locally when the full list is already on screen, or searched through the data
 * source otherwise. As in the property loader, a single currentLoader slot is cancelled on new
 * work, and responses count only if their token is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using loader;
using UnityEngine;
using ralveto.db;

public class ValuePickerDataLoader {
    private PropertyConditionDataSource dataSource;
    private ValuesPicker picker;

    private ICancelable currentLoader;
    private CategoryData selectedCategory;
    private PropertyData selectedProperty;
    private OpData selectedOperation;
    private PropertyConditionDataSource.IValuesAccessor accessor;
    private ValuesPicker.ValuesSet currentSelectedValues;
    /// <summary>
    /// Values the user typed that were selected without coming from the current page; they are
    /// passed with each refresh and pruned to the current selection.
    /// </summary>
    private List<ValueData> newValues;
    private ValueData lastSearchValue;

    /// <summary>
    /// Zero-based page index into the accessor.
    /// </summary>
    private int currentPageId = 0;

    public event Action<List<ValueData>> OnValuesSelected;
    public event Action OnInteracted;

    /// <summary>
    /// Read from the singleton on every access, so the subscriptions below attach to whatever
    /// settings are current then.
    /// </summary>
    private settings.Paramerters Settings {
        get {
            return Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }

    private bool HasMaximumSelectedValues => currentSelectedValues.Count >= picker.Params.MaxToggledItemCount;

    public ValuePickerDataLoader(ValuesPicker picker, PropertyConditionDataSource dataSource) {
        this.picker = picker;
        this.dataSource = dataSource;

        newValues = new List<ValueData>();
        currentSelectedValues = new ValuesPicker.ValuesSet();

        picker.OnExpandedChanged += Picker_OnExpandedChanged;
        picker.OnSearchRequest += Picker_OnSearchRequest;
        picker.OnLoadMoreRequest += Picker_OnLoadMoreRequest;
        picker.OnSelectionChange += Picker_OnSelectionChange;
        picker.OnSelectionComplete += Picker_OnSelectionComplete;
        picker.OnInteracted += Picker_OnInteracted;

        Settings.AngularUnitsChanged += Settings_FindItemsAngularUnitsChanged;
        Settings.LinearUnitsChanged += Settings_FindItemsLinearUnitsChanged;
        Settings.DecimalPrecisionChanged += Settings_FindItemsDecimalPrecisionChanged;
        Settings.FractionPrecisionChanged += Settings_FindItemsFractionPrecisionChanged;
    }

    /// <summary>
    /// A null previous value counts as changed, so the first call always applies. The picker is
    /// usable only with a category, a property and an operation that SupportsValue; search is also
    /// off for Bool properties. The selection is reset when category or property changes, or when
    /// the operation takes no value, even an unchanged one. A change of operation alone keeps the
    /// selection.
    /// </summary>
    public void SetExternalData(CategoryData category, PropertyData property, OpData operation) {
        bool categoryChanged = !(selectedCategory?.IsSame(category) ?? false);
        bool propertyChanged = !(selectedProperty?.IsSame(property) ?? false);
        bool operationChanged = !(selectedOperation?.IsSame(operation) ?? false);

        bool hasChanges = categoryChanged || propertyChanged || operationChanged;

        if (hasChanges) {
            selectedCategory = category;
            selectedProperty = property;
            selectedOperation = operation;

            var newInteractableState = selectedCategory != null &&
                    selectedProperty != null &&
                    selectedOperation?.SupportsValue == true;
            picker.SetInteractable(newInteractableState);

            picker.SetSearchAvailable(newInteractableState && selectedProperty.ValueType != AttribBase.ValueType.Bool);
        }

        bool operationDoNotSupportValueSelection = selectedOperation == null || !selectedOperation.SupportsValue;
        if (categoryChanged || propertyChanged || operationDoNotSupportValueSelection) {
            newValues.Clear();
            currentSelectedValues = new ValuesPicker.ValuesSet();
            picker.SetSelectionCaption(null);
        }
    }

    public List<ValueData> GetSelectedValues() {
        return currentSelectedValues.ToList();
    }

    /// <summary>
    /// A null list gives an empty set and a null caption.
    /// </summary>
    public void SetSelectedValues(List<ValueData> values) {
        currentSelectedValues = values == null ? new ValuesPicker.ValuesSet() : new ValuesPicker.ValuesSet(values);
        RefreshOnSelectionComplete(values);
    }

    /// <summary>
    /// Typed values that are no longer selected are dropped from newValues before the caption is
    /// rebuilt.
    /// </summary>
    private void RefreshOnSelectionComplete(List<ValueData> selectionList) {
        newValues.RemoveAll(x => !currentSelectedValues.Contains(x));
        var valueCaption = selectionList?.FormString(9);
        picker.SetSelectionCaption(valueCaption);
    }

    private void Settings_FindItemsAngularUnitsChanged(settings.AngularUnitsEnum units) {
        if (selectedProperty != null && selectedProperty.ValueType == AttribBase.ValueType.DoubleAngle) {
            picker.RefreshItemsCaptions();
        }
    }

    private void Settings_FindItemsLinearUnitsChanged(settings.UnitsEnum units) {
        if (selectedProperty != null) {
            if (selectedProperty.ValueType == AttribBase.ValueType.DoubleLength || 
                    selectedProperty.ValueType == AttribBase.ValueType.DoubleArea ||
                    selectedProperty.ValueType == AttribBase.ValueType.DoubleVolume) {
                picker.RefreshItemsCaptions();
            }
        }
    }

    /// <summary>
    /// Decimal precision affects every double type except lengths shown in feet and inches, which
    /// use fraction precision below.
    /// </summary>
    private void Settings_FindItemsDecimalPrecisionChanged(settings.MeterAccuracyEnum meterAccuracy) {
        if (selectedProperty != null) {
            var itUsesLengthInFeetAndInches = selectedProperty.ValueType == AttribBase.ValueType.DoubleLength &&
                    Settings.LinearUnits == settings.UnitsEnum.Feet_And_Inches;
            if (!itUsesLengthInFeetAndInches && UnitsConverter.IsDouble(selectedProperty.ValueType)) {
                picker.RefreshItemsCaptions();
            }
        }
    }

    private void Settings_FindItemsFractionPrecisionChanged(settings.FeetAccuracyEnum accuracy) {
        if (selectedProperty != null) {
            if (selectedProperty.ValueType == AttribBase.ValueType.DoubleLength && Settings.LinearUnits == settings.UnitsEnum.Feet_And_Inches) {
                picker.RefreshItemsCaptions();
            }
        }
    }

    private void Picker_OnInteracted() {
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// For each reported entry, the set is changed only when its toggle differs from its current
    /// membership. A newly selected typed entry is added to newValues and to the picker only when
    /// it equals lastSearchValue. The limit state is refreshed after every change, and the list is
    /// re-sorted only if a typed entry was added.
    /// </summary>
    private void Picker_OnSelectionChange(List<ValuesPicker.SelectionChangeData> selection) {
        var hasChangesInNewValues = false;
        foreach (var selectionVariant in selection) {
            var selectionChanged = currentSelectedValues.Contains(selectionVariant.data);
            if (selectionVariant.isToggled != selectionChanged) {
                if (selectionVariant.isToggled) {
                    currentSelectedValues.Add(selectionVariant.data);
                    if (selectionVariant.isNew && selectionVariant.data.IsSame(lastSearchValue)) {
                        newValues.Add(lastSearchValue);
                        picker.AddNewItem(lastSearchValue);
                        hasChangesInNewValues = true;
                    }
                } else {
                    currentSelectedValues.Remove(selectionVariant.data);
                }
            }
        }

        picker.RefreshItemsInteractability(HasMaximumSelectedValues);
        picker.SetMaxValuesSelectedError(HasMaximumSelectedValues);
        if (hasChangesInNewValues) {
            picker.ReOrderList();
        }
    }

    /// <summary>
    /// If the user typed a value and toggled nothing, the typed value becomes the selection. It
    /// joins newValues only when it is absent from the current page, so a value already listed is
    /// not added twice.
    /// </summary>
    private void Picker_OnSelectionComplete() {
        if (lastSearchValue != null && currentSelectedValues.Count == 0) {
            var everPresentsInAccessor = GetCurrentPageFromAccessor().Any(x => x.IsSame(lastSearchValue));
            if (!everPresentsInAccessor) {
                newValues.Add(lastSearchValue);
            }
            currentSelectedValues.Add(lastSearchValue);
        }
        List<ValueData> selectionList = currentSelectedValues.ToList();
        
        RefreshOnSelectionComplete(selectionList);
        OnValuesSelected?.Invoke(selectionList);
    }

    /// <summary>
    /// Closing, or opening with no property, cancels loading. The enter-value view is shown on
    /// every opening.
    /// </summary>
    private void Picker_OnExpandedChanged(bool isExpanded) {
        if (isExpanded && selectedProperty != null) {
            TryGetQuickValuesAccess();
        } else {
            TryStopLoaders();
        }

        if (isExpanded) {
            picker.SetEnterValueView();
        }
    }

    /// <summary>
    /// The count is the accessor's size only when the accessor came from an unfiltered request. For
    /// a search accessor it is int.MaxValue, and with no accessor it is null, which makes the
    /// comparison false. Example with 50 items per page: a complete unfiltered accessor with 30
    /// values is filtered locally; with 50 values, or when it is incomplete, the data source is
    /// searched. An empty search either clears the local filter or requests the quick values again.
    /// </summary>
    private void Picker_OnSearchRequest(string rawSearchString) {
        bool searchIsEntered = !string.IsNullOrEmpty(rawSearchString);
        var isParseSuccessful = searchIsEntered &&
                selectedProperty != null &&
                ValueDataParser.TryParseValue(rawSearchString, selectedProperty.ValueType, out lastSearchValue);
        var currentFilteredValuesCount = string.IsNullOrEmpty(accessor?.RequestSourceString) ? accessor?.ValuesCount : int.MaxValue;
        bool everyValuePresentsInList = accessor != null && accessor.IsComplete &&
                                        currentFilteredValuesCount < picker.Params.MaxElementsOnPage;
        if (selectedProperty == null) {
            TryStopLoaders();
            picker.Clear();
            Debug.LogError("cannot search values picker - no selected property");
        } else {
            if (!searchIsEntered) {
                if (everyValuePresentsInList) {
                    picker.ClearLocalFilter();
                    lastSearchValue = null;
                } else {
                    TryGetQuickValuesAccess();
                }
            } else {
                if (!isParseSuccessful) {
                    lastSearchValue = null;
                    RefreshPickerWithSearchError();
                } else {
                    string lastSearchValueString = UnitsConverter.FormatValueToInputString(lastSearchValue.Value);
                    if (everyValuePresentsInList) {
                        picker.ProcessFilterLocally(lastSearchValueString, lastSearchValue, GetCaptionForNewItem());
                    } else {
                        TryGetSearchValuesAccess(lastSearchValueString);
                        picker.RefreshNewItem(lastSearchValue, GetCaptionForNewItem(), true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A complete accessor cycles through pages. Example: 120 values at 50 per page go 0 to 1 (120
    /// &gt; 50), then 1 to 2 (120 &gt; 100), then back to 0 (120 is not &gt; 150). An incomplete
    /// one is requested again in full, or with the same search string.
    /// </summary>
    private void Picker_OnLoadMoreRequest() {
        TryStopLoaders();
        if (accessor == null) {
            Debug.LogError("Cannot load more - no accessor (should not come here)");
        } else {
            if (accessor.IsComplete) {
                if (accessor.ValuesCount > (currentPageId + 1) * picker.Params.MaxElementsOnPage) {
                    currentPageId++;
                } else {
                    currentPageId = 0;
                }
                RefreshPickerByCurrentPage();
            } else if (string.IsNullOrEmpty(accessor.RequestSourceString)) {
                TryGetAllValuesAccess();
            } else {
                TryGetSearchValuesAccess(accessor.RequestSourceString);
            }
        }
    }

    private void TryStopLoaders() {
        if (currentLoader != null) {
            currentLoader.Cancel();
            currentLoader = null;
        }
    }

    /// <summary>
    /// Clears the picker and the typed value, then waits until the data source is not busy before
    /// requesting with the quick timeout.
    /// </summary>
    private void TryGetQuickValuesAccess() {
        picker.Clear();
        lastSearchValue = null;
        TryStopLoaders();
        currentLoader = new DelayedCall().WaitUntilTrue(() => !dataSource.IsBusy).Start(GetQuickValuesAccess);
    }

    private void GetQuickValuesAccess() {
        GetValuesAccess(picker.Params.QuickRequestTimeoutSeconds);
    }

    /// <summary>
    /// Same sequence as the quick request, but GetValuesAccess runs with its default timeout of 0.
    /// </summary>
    private void TryGetAllValuesAccess() {
        picker.Clear();
        lastSearchValue = null;
        TryStopLoaders();
        currentLoader = new DelayedCall().WaitUntilTrue(() => !dataSource.IsBusy).Start(GetAllValuesAccess);
    }

    private void GetAllValuesAccess() {
        GetValuesAccess();
    }

    /// <summary>
    /// Unlike the other requests, this keeps lastSearchValue, because the handler shows it as a new
    /// entry. Each keystroke replaces the pending call, so only the last text is sent after the
    /// delay.
    /// </summary>
    private void TryGetSearchValuesAccess(string searchString) {
        picker.Clear(false);
        TryStopLoaders();
        currentLoader = new DelayedCall()
                .WaitSeconds(picker.Params.SearchRequestDelaySeconds)
                .WaitUntilTrue(() => !dataSource.IsBusy)
                .Start(() => GetSearchValuesAccess(searchString));
    }

    private void GetSearchValuesAccess(string searchString) {
        picker.ShowLoading();
        var loadingCancelation = new TreeModelCancelation();
        currentLoader = loadingCancelation;
        dataSource.TryGetValuesAccessBySearch(searchString, selectedProperty,
                HandleSearchValuesAccessGained, loadingCancelation);
    }

    /// <summary>
    /// Applies the accessor through the shared handler, then shows either the typed value as a new
    /// entry or the parse error for the property's type.
    /// </summary>
    private void HandleSearchValuesAccessGained(PropertyConditionDataSource.IValuesAccessor accessor, TreeModelCancelation cancelation) {
        if (currentLoader == cancelation) {
            HandleValuesAccessGained(accessor, cancelation);
            if (lastSearchValue == null) {
                RefreshPickerWithSearchError();
            } else {
                picker.RefreshNewItem(lastSearchValue, GetCaptionForNewItem(), true);
            }
        }
    }

    private void GetValuesAccess(double timeoutSeconds = 0) {
        picker.ShowLoading();
        var loadingCancelation = new TreeModelCancelation();
        currentLoader = loadingCancelation;
        dataSource.TryGetAllValuesAccess(selectedProperty, HandleValuesAccessGained, loadingCancelation,
                timeoutSeconds);
    }

    /// <summary>
    /// Stale tokens are ignored. A fresh accessor always starts at page 0.
    /// </summary>
    private void HandleValuesAccessGained(PropertyConditionDataSource.IValuesAccessor accessor, TreeModelCancelation cancelation) {
        if (currentLoader == cancelation) {
            currentLoader = null;
            this.accessor = accessor;
            currentPageId = 0;
            RefreshPickerByCurrentPage();
        }
    }

    /// <summary>
    /// Reads at most one page starting at page times page size; with no accessor the result stays
    /// empty.
    /// </summary>
    private List<ValueData> GetCurrentPageFromAccessor() {
        var result = new List<ValueData>();
        accessor?.Get(result, currentPageId * picker.Params.MaxElementsOnPage, picker.Params.MaxElementsOnPage);
        return result;
    }

    /// <summary>
    /// The end index is clamped to the last value. Example: 120 values at 50 per page on page 2
    /// give start 100 and end 149, clamped to 119.
    /// </summary>
    private void RefreshPickerByCurrentPage() {
        var allValues = GetCurrentPageFromAccessor();
        var startIndex = currentPageId * picker.Params.MaxElementsOnPage;
        var endIndex = startIndex + picker.Params.MaxElementsOnPage - 1;
        if (endIndex > accessor.ValuesCount - 1) {
            endIndex = accessor.ValuesCount - 1;
        }

        picker.RefreshItems(allValues, newValues, currentSelectedValues, lastSearchValue,
                accessor.IsComplete, startIndex, endIndex, accessor.ValuesCount);
        picker.RefreshItemsInteractability(HasMaximumSelectedValues);
    }

    private void RefreshPickerWithSearchError() {
        string message = ValueDataParser.GetParserErrorCaption(selectedProperty.ValueType);
        picker.ProcessFilterError(message);
    }

    /// <summary>
    /// Formats the typed value by its type with the current units, but always at the fixed
    /// METER_0000001 accuracy. Types without a case use ToString, and no typed value gives null.
    /// </summary>
    private string GetCaptionForNewItem() {
        string caption = null;
        if (lastSearchValue != null) {
            var valueData = lastSearchValue.Value;
            var valueType = valueData.Type;
            long valueLong = valueData.Long;
            double valueDouble = valueData.Double;
            var meterAccuraccy = settings.MeterAccuracyEnum.METER_0000001;
            switch (valueType) {
                case AttribBase.ValueType.Bool:
                    caption = UnitsConverter.FormatBoolToString(valueLong > 0);
                    break;
                case AttribBase.ValueType.DateTime:
                    caption = UnitsConverter.FormatDateToString(valueLong);
                    break;
                case AttribBase.ValueType.Double:
                    caption = UnitsConverter.FormatDoubleToString(valueDouble, meterAccuraccy);
                    break;
                case AttribBase.ValueType.DoubleLength:
                    caption = UnitsConverter.FormatLengthToString(valueDouble, UnitsConverter.CurrentLinearUnits,
                            meterAccuraccy, UnitsConverter.CurrentFractionPrecision, true);
                    break;
                case AttribBase.ValueType.DoubleAngle:
                    caption = UnitsConverter.FormatAngleToString(valueDouble, UnitsConverter.CurrentAngularUnits,
                            meterAccuraccy, true);
                    break;
                case AttribBase.ValueType.DoubleArea:
                    caption = UnitsConverter.FormatAreaFeetToString(valueDouble, UnitsConverter.CurrentLinearUnits,
                            meterAccuraccy, true);
                    break;
                case AttribBase.ValueType.DoubleVolume:
                    caption = UnitsConverter.FormatVolumeToString(valueDouble, UnitsConverter.CurrentLinearUnits,
                            meterAccuraccy, true);
                    break;
                default:
                    caption = lastSearchValue.Value.ToString();
                    break;
            }
        }

        return caption;
    }
}
