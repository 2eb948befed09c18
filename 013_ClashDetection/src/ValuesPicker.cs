/*
 * Drives a searchable multi-select dropdown of values. It keeps every row, including one reusable
 * "new item" row, in the presenters list. The rows are sorted by a grouped list into exact-match,
 * toggled and normal groups. The owner raises searches through OnSearchRequest, then sends results
 * back through RefreshItems, ProcessFilterLocally or ProcessFilterError, each of which resets the
 * dropdown's loading and error state and recomputes content size and order. Clicks and Enter
 * selections go through ProcessToggle, which applies un-toggles first, caps toggles at
 * Parameters.MaxToggledItemCount and reports the changes through OnSelectionChange. Awake must run
 * before any public method, since it creates itemsList and newItemPresenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using ui;
using ui.groups_list;
using ui6;

public class ValuesPicker : MonoBehaviour, IInteractableConsumer
{
    public void ShowLoading()
    {
        dropdown.SetLoading(true);
    }

    public void SetMaxValuesSelectedError(bool active)
    {
        // Passing null clears the temporary error; otherwise the caption is formatted with the
        // configured toggle limit.
        var errorCaption = active
            ? string.Format(UserText.OnlyXElementsCouldBeSelectedFormat, parameters.MaxToggledItemCount)
            : null;

        dropdown.SetTemporaryError(errorCaption);
    }

    /// <summary>
    /// The new-item row is hidden only when the search is cleared too. With clearSearch false it
    /// keeps its previous visibility.
    /// </summary>
    public void Clear(bool clearSearch = true)
    {
        if (clearSearch)
        {
            dropdown.ClearSearch();
            newItemPresenter.isFiltered = true;
        }

        dropdown.SetLoading(false);
        dropdown.SetError(null);
        dropdown.SetTemporaryError(null);
        dropdown.SetLoadMoreState(false, false, 0, 0, 0);

        // Rebuilds the list so that only the new-item row remains, which every later rebuild also
        // starts from.
        presenters.Clear();
        presenters.Add(newItemPresenter);

        itemsList.FullRefresh(presenters);
    }

    public void ClearLocalFilter()
    {
        // Unhides every row, then hides the new-item row again, since without a search there is
        // nothing to add.
        foreach (var presenter in presenters)
        {
            presenter.isFiltered = false;
        }

        newItemPresenter.isFiltered = true;

        dropdown.SetLoading(false);
        dropdown.SetError(null);
        dropdown.SetTemporaryError(null);

        RefreshContentHeight();
        RefreshContentWidth();
        ReOrderList();

        itemsList.FocusOnFirstVisibleElem();
        itemsList.SelectFirstPresenterPassive();
    }

    public void ProcessFilterError(string errorCaption)
    {
        // Hides every row, the new-item row included, so that only the error caption is shown.
        foreach (var presenter in presenters)
        {
            presenter.isFiltered = true;
        }

        dropdown.SetError(errorCaption);
        dropdown.SetLoading(false);
        dropdown.SetTemporaryError(null);

        dropdown.SetLoadMoreState(false, false, 0, 0, 0);

        RefreshContentHeight();
        RefreshContentWidth();
        ReOrderList();
    }

    public void ProcessFilterLocally(string filterString, ValueData filterValue, string newItemCaption)
    {
        // Despite its name, this ends up true when at least one existing row matches filterValue
        // exactly.
        var oneOrLessPresentersWithExactMatch = false;
        var wildcardRegex = TypeHelper.WildcardToRegex(filterString);

        foreach (var presenter in presenters)
        {
            // The new-item row is handled after the loop, once it is known whether an existing row
            // already holds the searched value.
            if (presenter == newItemPresenter)
            {
                continue;
            }

            bool hasExactMatch;
            ProcessFilterLocally(presenter, wildcardRegex, filterValue, out hasExactMatch);

            oneOrLessPresentersWithExactMatch |= hasExactMatch;
        }

        // The new-item row is offered only for a non-null search value that no existing row
        // matches. Its data is still replaced, so a later RefreshNewItem or ClearLocalFilter sees
        // the current value.
        newItemPresenter.isFiltered = oneOrLessPresentersWithExactMatch || filterValue == null;
        newItemPresenter.ModifyData(filterValue, newItemCaption);

        dropdown.SetError(null);
        dropdown.SetLoading(false);
        dropdown.SetTemporaryError(null);

        RefreshContentHeight();
        RefreshContentWidth();
        ReOrderList();

        itemsList.FocusOnFirstVisibleElem();
        itemsList.SelectFirstPresenterPassive();
    }

    public void RefreshNewItem(ValueData itemValue, string itemCaption, bool instantRefresh = true)
    {
        // Hides the new-item row when there is no value or an existing row already holds the same
        // value, so a value cannot be offered twice.
        if (itemValue == null || presenters.Any(x => x != newItemPresenter && x.data.IsSame(itemValue)))
        {
            newItemPresenter.isFiltered = true;
        }
        else
        {
            newItemPresenter.isFiltered = false;
            newItemPresenter.ModifyData(itemValue, itemCaption);
        }

        // Pass instantRefresh false to batch several updates. Content width is not recomputed here
        // either way.
        if (instantRefresh)
        {
            RefreshContentHeight();
            ReOrderList();
        }
    }

    public void AddNewItem(ValueData searchValue)
    {
        // The row the user picked is replaced by a regular row. This untoggles and hides the
        // new-item row so it is not counted by GetToggledItemCount.
        newItemPresenter.isFiltered = true;
        newItemPresenter.Toggle(false);

        const int orderInGroupMinValue = 0;
        const bool isNew = true;
        // Order 0 in the exact-match group puts the new value at the top. isNew marks it for the
        // view and for width estimation.
        var addedPresenter = AddRegularPresenter(searchValue, ExactMatchSearchGroupId, orderInGroupMinValue, isNew);
        addedPresenter.isFiltered = false;
        addedPresenter.Toggle(true);
        // No limit check and no OnSelectionChange happen here; the caller is responsible for
        // reporting the selection.
        itemsList.Add(addedPresenter);
    }

    public void ReOrderList()
    {
        itemsList.ReOrder();
    }

    public void RefreshItems(List<ValueData> valuesFromData, List<ValueData> newValues, ValuesSet toggledValues,
        ValueData searchValue, bool showPages, int firstShownItemIndex = 0, int lastShownItemIndex = 0,
        int totalItemsCount = 0)
    {
        dropdown.SetLoading(false);
        dropdown.SetError(null);
        dropdown.SetTemporaryError(null);
        presenters.Clear();
        presenters.Add(newItemPresenter);
        // Keeps a reference to the caller's set, not a copy; the local filter later reads it to
        // restore groups.
        lastToggledValues = toggledValues ?? new ValuesSet();

        // A separate copy is consumed by AddRegularPresentersFrom, so the caller's set stays
        // unchanged.
        var toggledValuesCopy = toggledValues == null ? new ValuesSet() : new ValuesSet(toggledValues);

        // Order indices restart at 0 for each list. Example: toggled {A, C}, data [A, B], new []
        // gives A toggled at order 0 and B normal at order 1. C is left in the copy.
        AddRegularPresentersFrom(valuesFromData, ref toggledValuesCopy, false);
        AddRegularPresentersFrom(newValues, ref toggledValuesCopy, true);

        // Toggled values that appear in neither list still get rows here, like C above, so current
        // selections stay visible and can be untoggled. ToList snapshots the set before the same
        // set is consumed.
        if (toggledValuesCopy.Count > 0)
        {
            AddRegularPresentersFrom(toggledValuesCopy.ToList(), ref toggledValuesCopy, false);
        }

        if (searchValue != null)
        {
            // An exact match moves into the exact-match group, even if it is toggled.
            var exactMatchPresenter = presenters.Find(x => x != newItemPresenter && x.data.IsSame(searchValue));

            if (exactMatchPresenter != null)
            {
                exactMatchPresenter.groupId = ExactMatchSearchGroupId;
            }
        }

        // The load-more control is enabled only when the total exceeds one page, e.g. 350 items
        // with 300 per page.
        dropdown.SetLoadMoreState(totalItemsCount > Params.MaxElementsOnPage, showPages,
            firstShownItemIndex, lastShownItemIndex, totalItemsCount);

        RefreshContentWidth();

        // itemsList exists only after Awake, so the list refresh is skipped if this runs earlier.
        if (itemsList != null)
        {
            RefreshContentHeight();
            itemsList.FullRefresh(presenters);
            itemsList.FocusOnFirstVisibleElem();
            itemsList.SelectFirstPresenterPassive();
        }
    }

    /// <summary>
    /// Only untoggled rows change, so toggled rows stay clickable and can always be deselected when
    /// the caller disables the rest.
    /// </summary>
    public void RefreshItemsInteractability(bool disableUntoggled)
    {
        foreach (var presenter in presenters)
        {
            if (!presenter.IsToggled)
            {
                presenter.SetPassive(disableUntoggled);
            }
        }
    }

    public void RefreshItemsCaptions()
    {
        foreach (var presenter in presenters)
        {
            if (presenter != newItemPresenter)
            {
                // Rebuilds captions from each row's data, for example after caption formatting
                // changes. The new-item row keeps the caption given by ModifyData.
                presenter.RefreshCaption(presenter.data?.GetCaption());
            }
        }
    }

    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    public void SetInteractable(bool value)
    {
        dropdown.Interactable = value;
    }

    public void SetSearchAvailable(bool value)
    {
        dropdown.SetSearchAvailable(value);
    }

    public void SetSelectionCaption(string caption)
    {
        dropdown.SetValueCaption(caption);
    }

    public void SetEnterValueView()
    {
        dropdown.SetValueCaption(UserText.EnterValue);
        dropdown.SetMinimalHeight();
    }

    private void PrepareNewSearch()
    {
        // Called after Enter selects items, so the user can type the next search straight away.
        dropdown.ClearSearch(false);
        dropdown.TryFocusSearch();
    }

    /// <summary>
    /// Wires dropdown events, builds the grouped list with three groups and creates the persistent
    /// new-item row. The public methods depend on all of these.
    /// </summary>
    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;
        dropdown.OnLoadMoreClicked += Dropdown_OnLoadMoreClicked;

        itemPrefab.CreatePool();

        stringComparer = new NaturalOrderComparer();

        // The same natural-order comparer is handed to the list for both of its comparer
        // arguments.
        itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, stringComparer, stringComparer);

        itemsList.OnItemsSelectedByEnterWithFirstItem += HandleItemsSelectedByEnter;

        itemsList.SetGroup(ExactMatchSearchGroupId, new Group(ExactMatchSearchGroupId));
        itemsList.SetGroup(ToggledGroupId, new Group(ToggledGroupId));
        itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId));
        itemsList.ToggleMultiOpertaions(true);

        // Ordered once with no rows, so the group setup takes effect before the first refresh.
        ReOrderList();

        newItemPresenter = new NewItemPresenter(itemPrefab);

        newItemPresenter.OnClick += () => HandleItemClick(newItemPresenter);
        newItemPresenter.OnBeginHover += () => HandleItemBeginHover(newItemPresenter);
        newItemPresenter.OnEndHover += () => HandleItemEndHover(newItemPresenter);

        // The new-item row is the first entry in presenters; Clear and RefreshItems put it back in
        // that position.
        presenters.Add(newItemPresenter);
    }

    private IDelimeterInGroup GetDelimeter()
    {
        // Factory the grouped list calls for each delimiter; it shares the line rule with height
        // estimation.
        return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
    }

    private float GetDelimiterHeight(string groupId)
    {
        // Height is computed for the non-minimized state, matching what RefreshContentHeight
        // reserves.
        const bool IsMinimalized = false;
        var showLine = CheckShouldShowDelimiterLine(groupId);
        return delimiterPrefab.GetHeightByState(IsMinimalized, showLine);
    }

    private bool CheckShouldShowDelimiterLine(string groupId)
    {
        // Only the normal group gets a separator line, which divides it from the toggled and
        // exact-match groups above.
        return groupId == NormalGroupId;
    }

    private void AddRegularPresentersFrom(List<ValueData> values, ref ValuesSet valuesLeftToToggle, bool isNew)
    {
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            // Remove both tests and consumes by hash. If a value appears twice across the lists,
            // only its first row is toggled.
            var isToggled = valuesLeftToToggle.Remove(value);
            AddRegularPresenter(value, isToggled, i, isNew);
        }
    }

    private Presenter AddRegularPresenter(ValueData value, bool isToggled, int orderInGroup, bool isNew)
    {
        // Toggled values go to the toggled group. RefreshItems or the local filter may later move
        // a row to the exact-match group.
        var groupId = isToggled ? ToggledGroupId : NormalGroupId;
        var presenter = AddRegularPresenter(value, groupId, orderInGroup, isNew);
        presenter.Toggle(isToggled);

        return presenter;
    }

    private Presenter AddRegularPresenter(ValueData value, string groupId, int orderInGroup, bool isNew)
    {
        var presenter = new Presenter(groupId, orderInGroup, itemPrefab, value, value.GetCaption(), isNew);

        // Each handler captures its own presenter, so the shared handlers know which row raised
        // the event.
        presenter.OnClick += () => HandleItemClick(presenter);
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);

        presenters.Add(presenter);

        return presenter;
    }

    private void HandleItemBeginHover(Presenter presenter)
    {
        itemsList.SelectSpecificPresenterPassive(presenter);
    }

    private void HandleItemEndHover(Presenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    private void HandleItemClick(Presenter presenter)
    {
        Presenter firstPresenter;
        // The list turns one click into a set of toggle changes, possibly several with
        // multi-operations on, and reports which row started them.
        var toggleList = itemsList.Presenter_OnClick(presenter, out firstPresenter);
        ProcessToggle(toggleList, firstPresenter);
    }

    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems, Presenter firstClickedItem)
    {
        ProcessToggle(toggledItems, firstClickedItem);
        PrepareNewSearch();
    }

    private void ProcessToggle(List<ToggleDataStruct<Presenter>> toggledItems, Presenter firstClickedItem)
    {
        var listToSend = new List<SelectionChangeData>();

        // Counts over all rows, including rows hidden by the filter, so hidden selections still
        // count toward the limit.
        var toggledItemcount = GetToggledItemCount();

        // Un-toggles are applied first, so space they free can be used by toggle-ons in the same
        // operation.
        foreach (var item in toggledItems)
        {
            if (!item.IsToggled && item.data.IsToggled)
            {
                item.data.Toggle(item.IsToggled);
                listToSend.Add(new SelectionChangeData(item.data.data, item.IsToggled, item.data == newItemPresenter));
                toggledItemcount--;
            }
        }

        // Example: limit 3 with 2 already toggled. Of three requested toggle-ons, only the first
        // one reached is applied, then the loop breaks and the other two stay off.
        if (toggledItemcount < parameters.MaxToggledItemCount)
        {
            // If the list does not start with the clicked row, toggle-ons are taken from the end,
            // so the rows nearest the click win when the limit cuts the batch.
            if (toggledItems.FirstOrDefault().data != firstClickedItem)
            {
                for (var i = toggledItems.Count - 1; i >= 0; i--)
                {
                    var item = toggledItems[i];

                    if (item.IsToggled && !item.data.IsToggled)
                    {
                        item.data.Toggle(item.IsToggled);
                        listToSend.Add(new SelectionChangeData(item.data.data, item.IsToggled,
                            item.data == newItemPresenter));
                        toggledItemcount++;

                        if (toggledItemcount >= parameters.MaxToggledItemCount)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                for (var i = 0; i < toggledItems.Count; i++)
                {
                    var item = toggledItems[i];

                    if (item.IsToggled && !item.data.IsToggled)
                    {
                        item.data.Toggle(item.IsToggled);
                        listToSend.Add(new SelectionChangeData(item.data.data, item.IsToggled,
                            item.data == newItemPresenter));
                        toggledItemcount++;

                        if (toggledItemcount >= parameters.MaxToggledItemCount)
                        {
                            break;
                        }
                    }
                }
            }
        }

        // Raised even when nothing changed, in which case listToSend is empty.
        dropdown.TryUnfocus();

        OnSelectionChange?.Invoke(listToSend);
    }

    private void Dropdown_OnExpandedChanged()
    {
        // The list builder works only while the dropdown is open. Opening counts as an
        // interaction, and closing marks the selection as complete.
        listBuilder.IsActive = dropdown.Expanded;
        OnExpandedChanged?.Invoke(dropdown.Expanded);

        if (dropdown.Expanded)
        {
            OnInteracted?.Invoke();
        }
        else
        {
            OnSelectionComplete?.Invoke();
        }
    }

    private void Dropdown_OnFilterValueChanged(string filterString)
    {
        // The temporary error, such as the limit message, is cleared on any typing. Searches are
        // raised only while the dropdown is open.
        dropdown.SetTemporaryError(null);

        if (dropdown.Expanded)
        {
            OnSearchRequest?.Invoke(filterString);
        }
    }

    private void Dropdown_OnLoadMoreClicked()
    {
        OnLoadMoreRequest?.Invoke();
    }

    private void ProcessFilterLocally(Presenter presenter, System.Text.RegularExpressions.Regex wildcardRegex,
        ValueData filterValue, out bool hasExactMatch)
    {
        // Group assignment comes from lastToggledValues, not the row's toggle state, so an earlier
        // exact-match group is undone on each filter pass.
        presenter.groupId = lastToggledValues != null && lastToggledValues.Contains(presenter.data)
            ? ToggledGroupId
            : NormalGroupId;

        // With no filter value every row is shown.
        if (filterValue == null)
        {
            hasExactMatch = false;
            presenter.isFiltered = false;
        }
        else
        {
            hasExactMatch = presenter.data.IsSame(filterValue);
            // A row stays visible if it matches exactly, is toggled, or its caption matches the
            // wildcard pattern. Selections therefore never vanish under a search.
            presenter.isFiltered =
                !hasExactMatch && !presenter.IsToggled && !wildcardRegex.IsMatch(presenter.caption);

            if (hasExactMatch)
            {
                presenter.groupId = ExactMatchSearchGroupId;
            }
        }
    }

    private void RefreshContentHeight()
    {
        var unfilteredElements = 0;
        var toggledCount = 0;
        var exactMatchCount = 0;

        foreach (var presenter in presenters)
        {
            if (!presenter.isFiltered)
            {
                unfilteredElements++;

                // Toggled is tested first, so a toggled exact match counts as toggled, not as an
                // exact match.
                if (presenter.IsToggled)
                {
                    toggledCount++;
                }
                else if (presenter.groupId == ExactMatchSearchGroupId)
                {
                    exactMatchCount++;
                }
            }
        }

        float delimitersSum = 0f;

        // One delimiter is reserved when there is a visible toggled or exact-match row and at
        // least one normal row below it. Example: 5 visible rows with 2 toggled gives 2 < 5, so
        // the delimiter is added; with all 5 toggled none is added.
        if (unfilteredElements > 0 && (exactMatchCount > 0 || toggledCount > 0) &&
            toggledCount + exactMatchCount < unfilteredElements)
        {
            delimitersSum = GetDelimiterHeight(NormalGroupId);
        }

        // All rows are assumed to share the prefab height.
        var contentHeight = listBuilder.GetHeightForXElementsSameHeight(unfilteredElements, itemPrefab.height) +
                            delimitersSum;

        dropdown.SetPreferredContentHeight(contentHeight);
    }

    private void RefreshContentWidth()
    {
        // Width starts at the minimum and grows to the widest visible row, capped at the maximum.
        // Example: min 400, max 800, widths 350, 520, 900 gives 400, then 520, then 800 and a
        // break.
        var maxSize = minDropdownWidth;

        foreach (var presenter in presenters)
        {
            if (!presenter.isFiltered)
            {
                var presenterSize = presenter.GetEstimateWidth();
                if (presenterSize > maxSize)
                {
                    maxSize = presenterSize;
                    if (maxSize > maxDropdownWidth)
                    {
                        maxSize = maxDropdownWidth;
                        break;
                    }
                }
            }
        }

        dropdown.SetPreferredContentWidth(maxSize);
    }

    private int GetToggledItemCount()
    {
        return presenters.Count(x => x.IsToggled);
    }

    /// <summary>
    /// Input is consumed only while the dropdown is open.
    /// </summary>
    bool IToggleConsumer.IsActive =>
        dropdown.Expanded;

    void IConsumer.Consume(IReusableData inputData)
    {
        // Input events go straight to the grouped list, which handles keyboard navigation and
        // selection.
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Values Picker");
        // Labels this consumer in the input log, then lets the list add its own entries.
        itemsListConsumer.Fill(log);
    }

    [SerializeField] private Parameters parameters;

    [SerializeField] private PropertyConditionDropdown dropdown;

    [SerializeField] private DropdownItemMulti itemPrefab;

    [SerializeField] private SceneScreen5Delimiter delimiterPrefab;

    [Header("dynamic width")] [SerializeField]
    private float minDropdownWidth = 400;

    /// <summary>
    /// Upper bound for RefreshContentWidth; once it is reached, the scan stops early.
    /// </summary>
    [SerializeField] private float maxDropdownWidth = 800;

    [SerializeField] private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// Group ids also serve as group keys in itemsList. NormalGroupId is the only one that draws a
    /// delimiter line.
    /// </summary>
    private const string ExactMatchSearchGroupId = "_E";
    private const string ToggledGroupId = "_T";
    private const string NormalGroupId = "N";

    /// <summary>
    /// Created once in Awake and reused across rebuilds. Its data and caption are replaced with
    /// ModifyData.
    /// </summary>
    private NewItemPresenter newItemPresenter;

    private List<Presenter> presenters = new List<Presenter>();

    private GroupsListGeneric<Presenter> itemsList;

    private IToggleConsumer itemsListConsumer => itemsList;

    /// <summary>
    /// Null until RefreshItems runs; the local filter then treats every row as normal.
    /// </summary>
    private ValuesSet lastToggledValues;

    private IComparer<string> stringComparer;

    public event Action<bool> OnExpandedChanged;

    public event Action<string> OnSearchRequest;

    public event Action<List<SelectionChangeData>> OnSelectionChange;

    public event Action OnSelectionComplete;

    public event Action OnLoadMoreRequest;

    public event Action OnInteracted;

    public Parameters Params => parameters;

    public struct SelectionChangeData
    {
        /// <summary>
        /// The changed value, its new toggle state, and isNew, which is true only for changes to
        /// the new-item row.
        /// </summary>
        public ValueData data;
        public bool isToggled;
        public bool isNew;

        public SelectionChangeData(ValueData data, bool isToggled, bool isNew)
        {
            this.data = data;
            this.isToggled = isToggled;
            this.isNew = isNew;
        }
    }

    [Serializable]
    public class Parameters
    {
        [SerializeField]
        [Range(0, 5)] private float searchRequestDelaySeconds = .3f;

        [SerializeField]
        [Range(0, 5)] private float quickRequestTimeoutSeconds = .6f;

        [SerializeField]
        [Range(10, 1000)] private int maxElementsOnPage = 300;

        /// <summary>
        /// Cap applied by ProcessToggle and shown in SetMaxValuesSelectedError.
        /// </summary>
        [SerializeField, Range(1, 99)] private int maxToggledItemCount;

        public float SearchRequestDelaySeconds => searchRequestDelaySeconds;
        public float QuickRequestTimeoutSeconds => quickRequestTimeoutSeconds;

        public int MaxElementsOnPage => maxElementsOnPage;

        public int MaxToggledItemCount => maxToggledItemCount;
    }

    public class Presenter : SelectableToggleablePresenter<
        DropdownItemMulti, ValueData>,
        IToggleablePresenterInGroup
    {
        public event Action OnBeginHover;
        public event Action OnEndHover;

        public string caption { get; private set; }
        public string groupId { get; set; }

        /// <summary>
        /// Kept as text; the new-item row sets "-" instead of a number.
        /// </summary>
        public string orderInGroup { get; set; }

        private readonly DropdownItemMulti prefab;

        private bool isNew;

        private bool isPassive;

        public Presenter(string groupId, int orderInGroup, DropdownItemMulti prefab, ValueData data, string caption,
            bool isNew) : base(data, prefab, prefab.height)
        {
            this.prefab = prefab;
            this.groupId = groupId;
            this.isNew = isNew;
            // The integer position is converted to text for the grouped list's ordering.
            this.orderInGroup = orderInGroup.ToString();

            RefreshCaption(caption);
        }

        public float GetEstimateWidth()
        {
            return prefab.GetEstimateWidth(caption, isNew);
        }

        /// <summary>
        /// Passive rows get the passive flag in the view; RefreshItemsInteractability sets it on
        /// untoggled rows.
        /// </summary>
        public void SetPassive(bool passive)
        {
            isPassive = passive;
            RefreshView();
        }

        public void RefreshCaption(string caption)
        {
            this.caption = caption;
            RefreshView();
        }

        /// <summary>
        /// Hover events from the bound view are forwarded to the presenter's own events, which
        /// ValuesPicker turns into passive selection.
        /// </summary>
        protected override void SubscribeForView()
        {
            base.SubscribeForView();
            View.OnBeginHover += View_OnBeginHover;
            View.OnEndHover += View_OnEndHover;
        }

        /// <summary>
        /// Detaches the same hover handlers when the view is released, so a reused view no longer
        /// reports to this presenter.
        /// </summary>
        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnBeginHover -= View_OnBeginHover;
            View.OnEndHover -= View_OnEndHover;
        }

        protected override void RefreshView()
        {
            // View may be null when no view is bound. Caption and passive state stay in fields and
            // are passed on the next RefreshView.
            if (View != null)
            {
                View.Refresh(caption, IsSelected, IsToggled, isNew, isPassive);
            }
        }

        private void View_OnBeginHover()
        {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover()
        {
            OnEndHover?.Invoke();
        }
    }

    /// <summary>
    /// The row offering the current search value as a new entry. It starts in the exact-match group
    /// with null data and caption and is marked new.
    /// </summary>
    public class NewItemPresenter : Presenter
    {
        public NewItemPresenter(DropdownItemMulti prefab) : base(ExactMatchSearchGroupId, 0, prefab, null, null, true)
        {
            this.orderInGroup = "-";
        }

        public void ModifyData(ValueData data, string caption)
        {
            // Replaces the row's data, then refreshes the caption and view.
            this.data = data;
            RefreshCaption(caption);
        }
    }

    /// <summary>
    /// Set of ValueData keyed by ValueData.Hash. Contains also confirms the match with IsSame, but
    /// Remove matches on hash alone.
    /// </summary>
    public class ValuesSet
    {
        private Dictionary<long, ValueData> dict;

        public int Count => dict.Count;

        public ValuesSet()
        {
            dict = new Dictionary<long, ValueData>();
        }

        public ValuesSet(IEnumerable<ValueData> values) : this()
        {
            foreach (var value in values)
            {
                // Dictionary.Add throws on a duplicate hash, so input with two equal-hash values
                // fails here.
                dict.Add(value.Hash, value);
            }
        }

        public ValuesSet(ValuesSet other)
        {
            // Copies the entries into a new dictionary. The ValueData objects themselves are
            // shared with the other set.
            dict = new Dictionary<long, ValueData>(other.dict);
        }

        public void Add(ValueData value)
        {
            // Throws if a value with the same hash is already present.
            dict.Add(value.Hash, value);
        }

        public bool Contains(ValueData value)
        {
            ValueData val;
            // A hash hit whose stored value is not IsSame returns false.
            return dict.TryGetValue(value.Hash, out val) && value.IsSame(val);
        }

        public bool Remove(ValueData value)
        {
            // Returns true only when an entry with that hash existed and was removed.
            return dict.Remove(value.Hash);
        }

        public List<ValueData> ToList()
        {
            return dict.Values.ToList();
        }
    }
}
