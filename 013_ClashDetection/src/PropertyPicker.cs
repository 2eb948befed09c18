/*
 * Runs a dropdown that lists properties in three groups (recent, item pairs, normal) and lets the
 * user pick one. Refresh builds one Presenter per incoming property, sizes the dropdown from the
 * visible entries and group delimiters, and hands the presenters to the grouped list.
 * ProcessFilter hides entries in place and re-sorts. A click, or Enter in the list, collapses the
 * dropdown and raises OnItemSelect. Expanding the dropdown and typing while it is open raise
 * OnExpandedChanged and OnSearchRequest, so an outside loader can supply data. Awake builds the
 * list and registers the groups, so it must run before any other member is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using Group = ui.groups_list.Group;

public class PropertyPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer {
    /// <summary>
    /// Inspector settings for searching: the minimum number of typed characters (1 to 5) and a
    /// delay in seconds (0 to 5). PropertyPickerDataLoader reads them through Params.
    /// </summary>
    [Serializable]
    public class Parameters {
        [SerializeField, Range(1, 5)]
        private int searchRequestCharacterThreshold = 3;

        [SerializeField, Range(0, 5)]
        private float searchRequestDelaySeconds = 0.3f;

        public int SearchRequestCharacterThreshold => searchRequestCharacterThreshold;

        public float SearchRequestDelaySeconds => searchRequestDelaySeconds;
    }

    #region presenter

    public class Presenter : SelectableToggleablePresenter<DropdownItemSimple, PropertyData>,
        IToggleablePresenterInGroup {
        private string caption;

        /// <summary>
        /// With showAsPair the caption carries the category too, so category "Walls" and property
        /// "Height" show as "Walls -&gt; Height". The sort key joins caption, attribute name and
        /// value type with double spaces, so entries with equal captions are still ordered by
        /// attribute name and then by type.
        /// </summary>
        public Presenter(string groupId, DropdownItemSimple prefab, PropertyData property, bool showAsPair) : base(
            property, prefab, prefab.height) {
            this.groupId = groupId;
            caption = showAsPair ? string.Format("{0} -> {1}", property.Category.Caption, property.Caption) : property.Caption;
            orderInGroup = string.Format("{0}  {1}  {2}", caption, property.Attribute.name, property.ValueType);
        }

        /// <summary>
        /// Decides which of the three groups the entry joins; the filter and height code read it.
        /// </summary>
        public string groupId { get; set; }

        public string orderInGroup { get; set; }

        /// <summary>
        /// No view is bound at the moment, so there is nothing to redraw; the state is drawn when a
        /// view is attached.
        /// </summary>
        protected override void RefreshView() {
            if (View != null) {
                View.Refresh(caption, IsSelected, IsToggled);
            }
        }

        /// <summary>
        /// The hover handlers added here are removed in UnsubscribeFromView, so subscriptions stay
        /// paired with the view the presenter currently holds.
        /// </summary>
        protected override void SubscribeForView() {
            base.SubscribeForView();
            View.OnBeginHover += View_OnBeginHover;
            View.OnEndHover += View_OnEndHover;
        }

        protected override void UnsubscribeFromView() {
            base.UnsubscribeFromView();
            View.OnBeginHover -= View_OnBeginHover;
            View.OnEndHover -= View_OnEndHover;
        }

        public event Action OnBeginHover;
        public event Action OnEndHover;

        private void View_OnBeginHover() {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover() {
            OnEndHover?.Invoke();
        }
    }

    #endregion

    [SerializeField]
    private PropertyPicker.Parameters parameters;

    [SerializeField]
    private PropertyConditionDropdown dropdown;

    [SerializeField]
    private DropdownItemSimple itemPrefab;

    [SerializeField]
    private SceneScreen5Delimiter delimiterPrefab;

    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// Each key serves both as the id passed to SetGroup and as Presenter.groupId, so both uses
    /// must stay equal.
    /// </summary>
    private const string RecentGroupId = "_R";
    private const string ItemPairsGroupId = "I";
    private const string NormalGroupId = "N";

    private GroupsListGeneric<Presenter> itemsList;
    /// <summary>
    /// Source list for the items list; Select, ProcessFilter and the height calculation walk it,
    /// while the items list handles display.
    /// </summary>
    private List<Presenter> presenters = new List<Presenter>();

    public event Action<bool> OnExpandedChanged;
    public event Action<PropertyData> OnItemSelect;
    public event Action<string> OnSearchRequest;
    public event Action OnInteracted;

    public PropertyPicker.Parameters Params => parameters;

    /// <summary>
    /// The list implements IToggleConsumer explicitly, so its members can only be reached through
    /// this interface-typed view.
    /// </summary>
    private IToggleConsumer itemsListConsumer => itemsList;

    /// <summary>
    /// The same NaturalOrderComparer instance is passed for both comparers. Only the recent group
    /// gets a title. Multi-operations are turned off before the first ReOrder.
    /// </summary>
    private void Awake() {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;
        itemPrefab.CreatePool(1);

        var comparer = new NaturalOrderComparer();
        itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, comparer, comparer, false);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
        itemsList.SetGroup(RecentGroupId, new Group(RecentGroupId, "Recent"));
        itemsList.SetGroup(ItemPairsGroupId, new Group(ItemPairsGroupId, null));
        itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId , null));
        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
    }

    public void ShowLoading(bool isLoading = true) {
        dropdown.SetLoading(isLoading);
    }

    public void ShowSearchHint(string caption) {
        dropdown.SetSearchHint(caption);
    }

    /// Current selected property
    public PropertyData current { get; private set; }

    /// <summary>
    /// Marks every presenter whose data IsSame the new property, so the list and the dropdown
    /// caption stay in step. A null property gives a null caption.
    /// </summary>
    public void Select(PropertyData property) {
        current = property;
        foreach (var presenter in presenters) {
            presenter.Toggle(presenter.data.IsSame(current));
        }

        string usedCaption = current?.Caption;
        dropdown.SetValueCaption(usedCaption);
    }

    public void Collapse() {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list) {
        dropdown.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Passing true gives the dropdown back its own height; false pins the content height at 0
    /// while new data is awaited.
    /// </summary>
    public void ClearListAndRefresh(bool resetCachedHeight) {
        presenters.Clear();
        if (resetCachedHeight) {
            dropdown.ResetPreferredContentHeight();
        } else {
            dropdown.SetPreferredContentHeight(0);
        }

        itemsList.FullRefresh(presenters, true);
    }

    public void Clear() {
        dropdown.ClearSearch();
        dropdown.SetLoading(false);
        dropdown.SetSearchHint(null);
        ClearListAndRefresh(true);
    }

    /// <summary>
    /// An empty value shows every entry. Otherwise the recent group is always hidden, and other
    /// entries are hidden when the wildcard pattern, matched without regard to case, misses their
    /// caption. The height is recomputed from what remains before the list re-sorts.
    /// </summary>
    public void ProcessFilter(string value) {
        Regex regex = null;
        if (!string.IsNullOrEmpty(value)) {
            regex = value.WildcardToRegex(RegexOptions.IgnoreCase);
        }
        foreach (var presenter in presenters) {
            if (string.IsNullOrEmpty(value)) {
                presenter.isFiltered = false;
            } else {
                presenter.isFiltered = presenter.groupId == RecentGroupId || (regex?.IsMatch(presenter.data.Caption) == false);
            }
        }
        RefreshDropdownHeightByPresenters();
        itemsList.ReOrder();
    }

    /// <summary>
    /// Replaces every presenter. With showAsPair, properties whose category IsForceRecent go to the
    /// item pairs group and the rest to normal. Recent properties are added as extra presenters, so
    /// one property can appear in two groups. The height is set before FullRefresh.
    /// </summary>
    public void Refresh(List<PropertyData> allProperties, List<PropertyData> recentProperties = null, bool showAsPair = false) {
        presenters.Clear();
        dropdown.SetLoading(false);
        foreach (var property in allProperties) {
            var groupId = showAsPair && property.Category.IsForceRecent ? ItemPairsGroupId : NormalGroupId;
            AddPresenter(property, groupId, showAsPair);
        }

        if (recentProperties != null) {
            foreach (var property in recentProperties) {
                AddPresenter(property, RecentGroupId, showAsPair);
            }
        }

        RefreshDropdownHeightByPresenters();
        itemsList.FullRefresh(presenters, true);
    }

    /// <summary>
    /// Factory the list calls for each group header; the presenter asks
    /// CheckShouldShowDelimiterLine per group.
    /// </summary>
    private IDelimeterInGroup GetDelimeter() {
        return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
    }

    /// <summary>
    /// Only the recent header uses the high title form, and only the normal header draws a line.
    /// </summary>
    private float GetDelimiterHeight(string groupId) {
        bool isHighTitled = groupId == RecentGroupId;
        bool showLine = CheckShouldShowDelimiterLine(groupId);
        return delimiterPrefab.GetHeightByState(isHighTitled, showLine);
    }

    private bool CheckShouldShowDelimiterLine(string groupId) {
        return groupId == NormalGroupId;
    }

    /// <summary>
    /// The new entry is toggled against current, so a reloaded list keeps the selection mark. Each
    /// lambda captures its own presenter.
    /// </summary>
    private Presenter AddPresenter(PropertyData property, string groupId, bool showAsPair) {
        var presenter = new Presenter(groupId, itemPrefab, property, showAsPair);
        presenter.Toggle(property.IsSame(current));
        presenter.OnClick += () => HandleItemClick(presenter);
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);

        presenters.Add(presenter);
        return presenter;
    }

    /// <summary>
    /// Only unfiltered entries are counted. The recent and item pairs headers are counted whenever
    /// their group has entries. The normal header is counted only when another group is visible.
    /// Example: 3 normal entries alone give the height of 3 items and no header, while 2 recent and
    /// 3 normal give 5 items plus the recent and normal headers.
    /// </summary>
    private void RefreshDropdownHeightByPresenters() {
        int normalItemsCount = 0;
        int itemPairsCount = 0;
        int recentItemsCount = 0;
        foreach (var presenter in presenters) {
            if (presenter.isFiltered) {
                continue;
            }

            if (presenter.groupId == NormalGroupId) {
                normalItemsCount++;
            } else if (presenter.groupId == RecentGroupId) {
                recentItemsCount++;
            } else if (presenter.groupId == ItemPairsGroupId) {
                itemPairsCount++;
            }
        }

        float delimiterHeight = 0;
        if (recentItemsCount > 0) {
            delimiterHeight += GetDelimiterHeight(RecentGroupId);
        }
        if (itemPairsCount > 0) {
            delimiterHeight += GetDelimiterHeight(ItemPairsGroupId);
        }
        if (normalItemsCount > 0) {
            if (recentItemsCount > 0 || itemPairsCount > 0) {
                delimiterHeight += GetDelimiterHeight(NormalGroupId);
            }
        }

        int totalItemsCount = normalItemsCount + recentItemsCount + itemPairsCount;
        var preferredHeight = listBuilder.GetHeightForXElementsSameHeight(totalItemsCount, itemPrefab.height) + delimiterHeight;
        dropdown.SetPreferredContentHeight(preferredHeight);
    }

    /// <summary>
    /// The dropdown collapses before listeners hear the choice; a null presenter is reported as a
    /// null property.
    /// </summary>
    private void DispatchSelection(Presenter presenter) {
        dropdown.Expanded = false;
        OnItemSelect?.Invoke(presenter?.data);
    }

    private void HandleItemClick(Presenter presenter) {
        DispatchSelection(presenter);
    }

    /// <summary>
    /// Hover highlights the entry through a passive selection, and end of hover clears it again.
    /// </summary>
    private void HandleItemBeginHover(Presenter presenter) {
        itemsList.SelectSpecificPresenterPassive(presenter, false);
    }

    private void HandleItemEndHover(Presenter presenter) {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    /// <summary>
    /// Enter reports the first toggled entry among those the list passes.
    /// </summary>
    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems) {
        var toggledElement = toggledItems.FirstOrDefault(x => x.IsToggled).data;
        DispatchSelection(toggledElement);
    }

    /// <summary>
    /// The list builder is active only while the dropdown is open. OnInteracted fires only when it
    /// opens.
    /// </summary>
    private void Dropdown_OnExpandedChanged() {
        listBuilder.IsActive = dropdown.Expanded;
        OnExpandedChanged?.Invoke(dropdown.Expanded);
        if (dropdown.Expanded) {
            OnInteracted?.Invoke();
        }
    }

    /// <summary>
    /// Filter text typed while the dropdown is collapsed is not forwarded as a search.
    /// </summary>
    private void Dropdown_OnFilterValueChanged(string value) {
        if (dropdown.Expanded) {
            OnSearchRequest?.Invoke(value);
        }
    }

    public bool IsActive => dropdown.Expanded;

    void IConsumer.Consume(IReusableData inputData) {
        itemsListConsumer.Consume(inputData);
    }

    /// <summary>
    /// Writes its own label before the list's entries in the input log.
    /// </summary>
    void IConsumer.Fill(Input2Log log) {
        log.Add("Property Picker");
        itemsListConsumer.Fill(log);
    }
}
