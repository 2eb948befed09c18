/*
 * Drives a searchable dropdown for choosing a category, or a category paired with one of its
 * properties. Each item gets a presenter that is kept in allPresenters, and presenters built from
 * property search results are also tracked in propertyPresenters so those results can be swapped
 * out. All presenters sit in one GroupsListGeneric split into Recent, Untitled, Category and
 * Property groups, and ProcessFilter decides which groups show by setting isFiltered. Every data
 * change ends by recomputing the dropdown's preferred height and reordering the list. Clicks and
 * Enter end in OnItemSelect, while typed text is only forwarded as OnSearchRequest for an outside
 * loader to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEngine;

using aux;

using input2;

using ui;
using ui.groups_list;

using ui6;

public class CategoryPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    /// <summary>
    /// Inspector-tuned search settings, read through Params by the data loader to choose between
    /// local filtering and a delayed remote search.
    /// </summary>
    [Serializable]
    public class Parameters
    {
        [SerializeField]
        [Range(1, 5)]
        private int searchRequestCharacterThreshold = 3;

        [SerializeField]
        [Range(0.0f, 5.0f)]
        private float searchRequestDelaySeconds = 0.3f;

        public int SearchRequestCharacterThreshold { get { return searchRequestCharacterThreshold; } }
        public float SearchRequestDelaySeconds { get { return searchRequestDelaySeconds; } }
    }

    /// <summary>
    /// One dropdown row: a category alone, or a category with a property when property is non-null,
    /// which changes its caption, order key and filter match.
    /// </summary>
    public class Presenter : SelectableToggleablePresenter<DropdownItemSimple, CategoryData>, IToggleablePresenterInGroup
    {
        public string groupId { get; set; }
        public string orderInGroup { get; set; }
        public PropertyData property { get; private set; }

        public event Action OnBeginHover;
        public event Action OnEndHover;

        public Presenter(string groupId, DropdownItemSimple prefab, CategoryData category, PropertyData property = null) : base(category, prefab, prefab.height)
        {
            this.property = property;
            this.groupId = groupId;

            // The order key is fixed here from the captions; AddCategoriesToGroup may later prefix
            // it.
            this.orderInGroup = GetOrder();
        }

        /// <summary>
        /// Returns true when the row should be hidden. A category row is matched on its own caption
        /// and a property row on the property caption only, so typing a category name does not keep
        /// that category's property rows.
        /// </summary>
        public bool CheckIfShouldBeFiltered(Regex wildcardRegex)
        {
            if (property == null)
            {
                return !wildcardRegex.IsMatch(data.Caption);
            }
            else
            {
                return !wildcardRegex.IsMatch(property.Caption);
            }
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(GetCaption(), IsSelected, IsToggled);
            }
        }

        /// <summary>
        /// Hover forwarding is added after the base subscriptions, and UnsubscribeFromView removes
        /// the same handlers, so an unbound view stops raising hover for this presenter.
        /// </summary>
        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            View.OnBeginHover += View_OnBeginHover;
            View.OnEndHover += View_OnEndHover;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnBeginHover -= View_OnBeginHover;
            View.OnEndHover -= View_OnEndHover;
        }

        private void View_OnBeginHover()
        {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover()
        {
            OnEndHover?.Invoke();
        }

        /// <summary>
        /// Property rows show both parts; for example, category "Walls" with property "Height"
        /// reads "Walls -&gt; Height".
        /// </summary>
        private string GetCaption()
        {
            if (property != null)
            {
                return $"{data.Caption} -> {property.Caption}";
            }
            else
            {
                return data.Caption;
            }
        }

        /// <summary>
        /// Builds the order key from the category caption and internal name, joined by two spaces.
        /// Property rows also append the property caption, attribute name and value type. The key
        /// becomes orderInGroup for the list, which was built with a NaturalOrderComparer.
        /// </summary>
        private string GetOrder()
        {
            if (property == null)
            {
                return $"{data.Caption}  {data.InternalName}";
            }
            else
            {
                return $"{data.Caption}  {data.InternalName}  {property.Caption}  {property.Attribute.name}  {property.ValueType}";
            }
        }
    }

    /// <summary>
    /// Item groups. Each maps to a fixed id string in GetGroupId and, except Untitled, to a caption
    /// in GetGroupCaption.
    /// </summary>
    private enum Group
    {
        Recent,
        PairsCategory,
        PairsProperty,
        Untitled,
    }

    public event Action<CategoryData, PropertyData> OnItemSelect;
    public event Action<string> OnSearchRequest;
    public event Action<bool> OnExpandedChanged;
    public event Action OnInteracted;

    public bool IsActive { get { return dropdown.Expanded; } }

    [SerializeField]
    private Parameters parameters;
    public Parameters Params { get { return parameters; } }

    [SerializeField]
    private PropertyConditionDropdown dropdown;

    [SerializeField]
    private DropdownItemSimple itemPrefab;

    [SerializeField]
    private SceneScreen5Delimiter delimiterPrefab;

    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// Every presenter currently in the list, across all groups; Select, ProcessFilter and the
    /// height calculation all walk it.
    /// </summary>
    private List<Presenter> allPresenters = new List<Presenter>();
    /// <summary>
    /// Subset of allPresenters created from property search results, kept so RemoveProperties can
    /// drop exactly those.
    /// </summary>
    private HashSet<Presenter> propertyPresenters = new HashSet<Presenter>();
    private GroupsListGeneric<Presenter> itemsList;
    private IToggleConsumer itemsListConsumer { get { return itemsList; } }

    /// <summary>
    /// Category last passed to Select; AddPresenter toggles each new row against it.
    /// </summary>
    public CategoryData current { get; private set; }

    //Public
    public void Select(CategoryData category)
    {
        // Toggles every row whose category matches, including its copies in other groups and its
        // property rows; a null category sets a null value caption.
        current = category;

        foreach (var presenter in allPresenters)
        {
            presenter.Toggle(presenter.data.IsSame(current));
        }

        var caption = current?.Caption;
        dropdown.SetValueCaption(caption);
    }

    public void ShowLoading()
    {
        dropdown.SetLoading(true);
    }

    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    //Private
    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;

        itemPrefab.CreatePool();

        var comparer = new NaturalOrderComparer();
        // Delimiters are built per group by GetDelimeter, and the same NaturalOrderComparer
        // instance is passed for both comparer arguments.
        itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, comparer, comparer, false);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

        // All four groups are registered once here; later code only adds presenters carrying these
        // group ids.
        InitGroup(Group.Untitled);
        InitGroup(Group.Recent);
        InitGroup(Group.PairsCategory);
        InitGroup(Group.PairsProperty);

        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
    }

    //Public
    public void Clear()
    {
        // Both collections are emptied before FullRefresh receives the empty list, so the list
        // drops every row; search text, loading state and preferred height are reset as well.
        allPresenters.Clear();
        propertyPresenters.Clear();

        dropdown.ClearSearch(true);
        dropdown.SetLoading(false);
        dropdown.ResetPreferredContentHeight();

        itemsList.FullRefresh(allPresenters, true);
    }

    public void ProcessFilter(string value)
    {
        // With empty text, only Recent and Untitled rows stay visible. With any text, Recent and
        // Untitled rows are hidden, and Category and Property rows stay visible only if their
        // caption matches the case-insensitive regex built from the text.
        var untitledId = GetGroupId(Group.Untitled);
        var recentGroupId = GetGroupId(Group.Recent);
        var pairsCategoryGroupId = GetGroupId(Group.PairsCategory);
        var pairsPropertyGroupId = GetGroupId(Group.PairsProperty);

        Regex wildcardRegex = null;
        if (!string.IsNullOrEmpty(value))
        {
            wildcardRegex = TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);
        }

        foreach (var presenter in allPresenters)
        {
            if (string.IsNullOrEmpty(value))
            {
                presenter.isFiltered = presenter.groupId == pairsCategoryGroupId ||
                                       presenter.groupId == pairsPropertyGroupId;
            }
            else
            {
                presenter.isFiltered = presenter.groupId == untitledId || presenter.groupId == recentGroupId
                                       || (wildcardRegex != null && presenter.CheckIfShouldBeFiltered(wildcardRegex));
            }
        }

        // Height is recomputed after the flags change and before ReOrder, so the dropdown size
        // follows the rows that remain visible.
        RefreshDropdownHeightByPresenters();
        itemsList.ReOrder();
    }

    public void AddCategoriesData(List<CategoryData> recentCategories, List<CategoryData> allCategories)
    {
        dropdown.SetLoading(false);

        // allCategories goes into two groups, so each category gets two presenters; the empty-text
        // ProcessFilter call below then hides the Category copies until the user types.
        AddCategoriesToGroup(recentCategories, Group.Recent);
        AddCategoriesToGroup(allCategories, Group.Untitled);
        AddCategoriesToGroup(allCategories, Group.PairsCategory);

        ProcessFilter(string.Empty);

        RefreshDropdownHeightByPresenters();
        itemsList.ReOrder();
    }

    public void RefreshPairsData(List<PropertyData> filteredProperties)
    {
        dropdown.SetLoading(false);

        // Earlier search results are removed first, so each call replaces property rows rather
        // than adding to them; passing null only clears them.
        RemoveProperties();
        if (filteredProperties != null)
        {
            AddProperties(filteredProperties);
        }

        RefreshDropdownHeightByPresenters();
        itemsList.ReOrder();
    }

    //Private
    private void InitGroup(Group group)
    {
        var groupId = GetGroupId(group);
        var caption = GetGroupCaption(group);

        itemsList.SetGroup(groupId, new ui.groups_list.Group(groupId, caption), false, false);
    }

    /// <summary>
    /// Untitled falls through the switch and keeps a null caption, which matches GetDelimiterHeight
    /// treating it as caption-less.
    /// </summary>
    private string GetGroupCaption(Group group)
    {
        string caption = null;

        switch (group)
        {
            case Group.Recent:
                caption = "Recent";
                break;
            case Group.PairsCategory:
                caption = "Category";
                break;
            case Group.PairsProperty:
                caption = "Property";
                break;
        }

        return caption;
    }

    /// <summary>
    /// Factory passed to the list in Awake; each delimiter asks CheckShouldShowDelimiterLine about
    /// its own group id.
    /// </summary>
    private IDelimeterInGroup GetDelimeter()
    {
        return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
    }

    /// <summary>
    /// Every group except Untitled has a caption, and only Property and Untitled draw a line, so
    /// both flags come from the group alone.
    /// </summary>
    private float GetDelimiterHeight(Group group)
    {
        var groupId = GetGroupId(group);

        var hasCaption = (group != Group.Untitled);
        var hasLine = CheckShouldShowDelimiterLine(groupId);

        return delimiterPrefab.GetHeightByState(hasCaption, hasLine);
    }

    private bool CheckShouldShowDelimiterLine(string groupId)
    {
        return groupId == GetGroupId(Group.PairsProperty) || groupId == GetGroupId(Group.Untitled);
    }

    /// <summary>
    /// Ids are fixed strings compared by value throughout this class; an unknown enum value gives
    /// an empty string.
    /// </summary>
    private string GetGroupId(Group group)
    {
        switch (group)
        {
            case Group.PairsCategory: return "_PC";
            case Group.PairsProperty: return "_PP";
            case Group.Recent: return "_R";
            case Group.Untitled: return "N";
            default: return string.Empty;
        }
    }

    private void AddCategoriesToGroup(List<CategoryData> categories, Group group)
    {
        var groupId = GetGroupId(group);

        foreach (var category in categories)
        {
            var presenter = AddPresenter(groupId, category);
            // Force-recent categories get a leading underscore on their order key, but only in the
            // Recent group; the flag is ignored elsewhere.
            if (group == Group.Recent && category != null && category.IsForceRecent)
            {
                presenter.orderInGroup = "_" + presenter.orderInGroup;
            }
            // Rows are added without reordering; callers reorder once after the whole batch.
            itemsList.Add(presenter, false);
        }
    }

    private void AddProperties(List<PropertyData> properties)
    {
        var groupId = GetGroupId(Group.PairsProperty);

        foreach (var property in properties)
        {
            // Each property row is filed under the Property group with its owning category as
            // data, so selecting it reports both.
            var presenter = AddPresenter(groupId, property.Category, property);

            propertyPresenters.Add(presenter);
            itemsList.Add(presenter, false);
        }
    }

    private void RemoveProperties()
    {
        // Order matters here: the list removal and the allPresenters pruning both read
        // propertyPresenters, so the set is cleared last.
        itemsList.Remove(propertyPresenters, false);

        allPresenters.RemoveAll(x => propertyPresenters.Contains(x));

        propertyPresenters.Clear();
    }

    private Presenter AddPresenter(string groupId, CategoryData category, PropertyData property = null)
    {
        // New rows start toggled when their category matches current, so a selection made before
        // the data arrived still shows.
        var presenter = new Presenter(groupId, itemPrefab, category, property);
        presenter.Toggle(category.IsSame(current));

        // The handlers capture this presenter, so click and hover report the exact row.
        presenter.OnClick += () => HandleItemClick(presenter);
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);

        allPresenters.Add(presenter);

        return presenter;
    }

    private void RefreshDropdownHeightByPresenters()
    {
        // Counts visible rows per group and adds a group's delimiter height only when that group
        // has at least one visible row. For example, 4 visible Recent rows and nothing else gives
        // the height of 4 items plus one Recent delimiter.
        var recentGroupId = GetGroupId(Group.Untitled);
        var pairsCategoryGroupId = GetGroupId(Group.Recent);
        var pairsPropertyGroupId = GetGroupId(Group.PairsCategory);
        var untitledGroupId = GetGroupId(Group.PairsProperty);

        var recentCount = 0;
        var pairsCategoryCount = 0;
        var pairsPropertyCount = 0;
        var untitledCount = 0;

        foreach (var presenter in allPresenters)
        {
            if (!presenter.isFiltered)
            {
                if (presenter.groupId == recentGroupId)
                {
                    recentCount++;
                }
                else if (presenter.groupId == pairsCategoryGroupId)
                {
                    pairsCategoryCount++;
                }
                else if (presenter.groupId == pairsPropertyGroupId)
                {
                    pairsPropertyCount++;
                }
                else if (presenter.groupId == untitledGroupId)
                {
                    untitledCount++;
                }
            }
        }

        var recentDelimiterHeight = (recentCount > 0) ? GetDelimiterHeight(Group.Untitled) : 0.0f;
        var pairsCategoryDelimiterHeight = (pairsCategoryCount > 0) ? GetDelimiterHeight(Group.Recent) : 0.0f;
        var pairsPropertyDelimiterHeight = (pairsPropertyCount > 0) ? GetDelimiterHeight(Group.PairsCategory) : 0.0f;
        var untitledDelimiterHeight = (untitledCount > 0) ? GetDelimiterHeight(Group.PairsProperty) : 0.0f;

        var counts = recentCount + pairsCategoryCount + pairsPropertyCount + untitledCount;
        // All rows share the prefab height, so one list-builder call sizes every row before the
        // delimiter heights are added.
        var preferredHeight = listBuilder.GetHeightForXElementsSameHeight(counts, itemPrefab.height) + recentDelimiterHeight +
                                pairsCategoryDelimiterHeight + pairsPropertyDelimiterHeight + untitledDelimiterHeight;

        dropdown.SetPreferredContentHeight(preferredHeight);
    }

    /// <summary>
    /// Collapses before raising OnItemSelect; a null presenter reports a null category and
    /// property.
    /// </summary>
    private void DispatchSelection(Presenter presenter)
    {
        dropdown.Expanded = false;
        OnItemSelect?.Invoke(presenter?.data, presenter?.property);
    }

    private void HandleItemClick(Presenter presenter)
    {
        DispatchSelection(presenter);
    }

    private void HandleItemBeginHover(Presenter presenter)
    {
        // Hover only moves the list's passive highlight; choosing a row still takes a click or
        // Enter.
        itemsList.SelectSpecificPresenterPassive(presenter, false);
    }

    private void HandleItemEndHover(Presenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems)
    {
        // Enter dispatches the first toggled entry the list reports.
        var presenter = toggledItems.FirstOrDefault(x => x.IsToggled);
        DispatchSelection(presenter.data);
    }

    private void Dropdown_OnExpandedChanged()
    {
        // The list builder is active only while the dropdown is expanded, and OnInteracted fires
        // on opening, not on collapse.
        listBuilder.IsActive = dropdown.Expanded;
        OnExpandedChanged?.Invoke(dropdown.Expanded);
        if (dropdown.Expanded)
        {
            OnInteracted?.Invoke();
        }
    }

    private void Dropdown_OnFilterValueChanged(string value)
    {
        // Typing is forwarded only while expanded, so text changes made while collapsed start no
        // search.
        if (dropdown.Expanded)
        {
            OnSearchRequest?.Invoke(value);
        }
    }

    /// <summary>
    /// Input goes straight to the items list; Fill labels this picker in the log before the list
    /// adds its own entries.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Category Picker");
        itemsListConsumer.Fill(log);
    }
}
