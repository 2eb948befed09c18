/*
 * Builds the sheet filter panel's categories and decides which documents pass the checked filter
 * items. RefershFilters rebuilds the categories whenever the project or one of the three collector
 * singletons changes. It reconciles existing categories by name through name2category and gives
 * each new category a match function chosen by its key. Checkbox changes only set filtersChanged,
 * and Update turns them into a single IsActive recompute and OnFilterValueChanged call per frame.
 * The search box is separate from document filtering: it only hides or expands rows in the list
 * that listBuilder draws from the shared categories list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class SheetFilters2 : MonoBehaviour, FilterRequest<DocumentNode>
{
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private SheetFiltersListBuilder listBuilder;
    [SerializeField]
    private SimpleFilterViewImpl5 filterInput;
    [SerializeField]
    private Button resetBtn;
    [NonSerialized]
    public FilterImpl<IGotName> filter = new FilterImpl<IGotName>();
    /// <summary>
    /// Starts with an empty handler so Update can invoke it without a null check.
    /// </summary>
    public event Action OnFilterValueChanged = () => { };
    /// <summary>
    /// The same list instance is handed to listBuilder in Awake and is never replaced, so every
    /// insert, remove and reorder here is what the list view draws.
    /// </summary>
    private List<SheetFilterCategoryModel> categories = new List<SheetFilterCategoryModel>();
    /// <summary>
    /// Mirrors categories by name so RefershFilters can tell which keys already have a category;
    /// both collections are changed together everywhere.
    /// </summary>
    private Dictionary<string, SheetFilterCategoryModel> name2category = new Dictionary<string, SheetFilterCategoryModel>();
    /// <summary>
    /// Source names of the two items in the issues category; MatchFilter_HasIssuesCategory compares
    /// checked items against these same fields.
    /// </summary>
    private string zeroIssuesName = "0";
    private string oneAndMoreIssuesName = "1 and more";
    private string hasOverlayName = aux.UserText.HasOverlayKey;
    private string noOverlayName = aux.UserText.NoOverlayKey;
    /// <summary>
    /// Natural-order comparer used only for project sheet group values; collector lists use the
    /// default string sort.
    /// </summary>
    private aux.NaturalOrderComparer stringsComparer = new aux.NaturalOrderComparer();

    public bool Visible
    {
        get
        {
            return container.activeSelf;
        }
        set
        {
            container.SetActive(value);
        }
    }

    /// <summary>
    /// Links the shared categories list before any rebuild, so the builder never holds a different
    /// list from the one RefershFilters fills.
    /// </summary>
    private void Awake()
    {
        listBuilder.LinkList(categories);
        listBuilder.IsActive = true;
        filter.OnFilterChanged += HandleOnFilterChanged;
        filter.ConnectRequest(new ItemSearchRequest(filterInput));
        resetBtn.onClick.AddListener(Reset);
    }

    /// <summary>
    /// Any collector change or project switch triggers a full rebuild; the project event's from/to
    /// arguments are ignored.
    /// </summary>
    private void Start()
    {
        aux.LSingleton<LastSheetRevisionUpdateDatesCollector>.Instance.OnChanged += RefershFilters;
        aux.LSingleton<SheetsTagsCollector>.Instance.OnChanged += RefershFilters;
        aux.LSingleton<SheetSourceFileCollector>.Instance.OnChanged += RefershFilters;
        LoadedProject.OnProjectWasChanged += (from, to) =>
        {
            RefershFilters();
        };
    }

    /// <summary>
    /// Applies the search text to the list rows. With empty text every row is unfiltered and every
    /// category is collapsed. Otherwise an item is hidden unless its name passes, and a category
    /// stays visible if any item passes or its own name passes. It is expanded only when an item
    /// matched. Example: searching "A1" in a category with items "A1" and "B2" hides B2 and shows
    /// the category expanded.
    /// </summary>
    protected virtual void HandleOnFilterChanged()
    {
        if (filterInput.IsNullOrEmpty)
        {
            for (int c = 0; c < categories.Count; c++)
            {
                var category = categories[c];
                category.ExpandedByValue = false;
                category.isFiltered = false;

                for (int i = 0; i < category.items.Count; i++)
                {
                    var item = category.items[i];
                    item.isFiltered = false;
                }
            }
        }
        else
        {
            for (int c = 0; c < categories.Count; c++)
            {
                var category = categories[c];
                bool categoryContainsSelected = false;

                for (int i = 0; i < category.items.Count; i++)
                {
                    var item = category.items[i];
                    item.isFiltered = !filter.PassFilter(item);

                    // Set once any item in the category survives the search.
                    categoryContainsSelected |= !item.isFiltered;
                }

                // only categories names passed
                bool passFilter = categoryContainsSelected || filter.PassFilter(category);
                category.isFiltered = !passFilter;
                category.ExpandedByValue = categoryContainsSelected;
            }
        }
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Collects a category-name to value-list map from project sheet groups, the collectors and
    /// three fixed two-value lists. It updates or removes existing categories to match the map and
    /// creates categories for new keys. It then prunes project categories that are too small and
    /// pins the fixed categories at the top.
    /// </summary>
    private void RefershFilters()
    {
        string hasLocalChangesKey = aux.UserText.HasLocalChangesKey;
        string overlayFilterKey = aux.UserText.OverlayFilterKey;
        string sourceFilesFilterKey = aux.UserText.SourceFilesFilterKey;
        string tagsFilterKey = aux.UserText.TagsFilterKey;
        string lastRevisionFilterKey = aux.UserText.LastRevisionFilterKey;
        string hasIssuesKey = aux.UserText.HasIssuesFilterKey;

        ralveto.Project p = LoadedProject.Instance;
        // Without a loaded project nothing is rebuilt and the current categories stay as they
        // were.
        if (p == null)
        {
            return;
        }

        // Keys are category names; collector and fixed entries written later overwrite any project
        // group that has the same key.
        Dictionary<string, List<string>> sheetInfo = new Dictionary<string, List<string>>();

        var groups = p.GetSheetGroups();

        if (groups != null)
        {
            foreach (string key in groups.Keys)
            {
                if (key == null)
                {
                    continue;
                }
                var hashSet = groups[key];
                if (hashSet != null)
                {
                    // Null group keys are skipped and null values dropped before the natural sort.
                    List<string> list = hashSet.Where(str => (str != null)).ToList();
                    list.Sort(stringsComparer);
                    sheetInfo[key] = list;
                }
            }
        }

        var filenamesHashSet = aux.LSingleton<SheetSourceFileCollector>.Instance.GetAll();
        // Collector categories are added only when non-empty, so an emptied collector makes its
        // key absent and the loop below removes that category.
        if (filenamesHashSet.Count > 0)
        {
            var filenamesList = filenamesHashSet.ToList();
            filenamesList.Sort();
            sheetInfo[sourceFilesFilterKey] = filenamesList;
        }

        var tagsHashSet = aux.LSingleton<SheetsTagsCollector>.Instance.GetAll();
        if (tagsHashSet.Count > 0)
        {
            var tagsList = tagsHashSet.ToList();
            tagsList.Sort();
            sheetInfo[tagsFilterKey] = tagsList;
        }

        var datesList = aux.LSingleton<LastSheetRevisionUpdateDatesCollector>.Instance.GetSortedDates();
        if (datesList.Count > 0)
        {
            sheetInfo[lastRevisionFilterKey] = datesList;
        }

        // These three categories are always present with exactly two values each.
        sheetInfo[hasLocalChangesKey] = new List<string>() { "Yes", "No" };
        sheetInfo[overlayFilterKey] = new List<string>() { hasOverlayName, noOverlayName };
        sheetInfo[hasIssuesKey] = new List<string>() { zeroIssuesName, oneAndMoreIssuesName };

        // Iterates backward so RemoveAt does not skip the next element. A category whose name is
        // still in the map is refreshed with the new values, and Refresh's result is ORed into
        // filtersChanged. A category whose name is gone is released and removed. If it had checked
        // items, documents must be re-filtered, so filtersChanged is set.
        for (int c = categories.Count - 1; c >= 0; c--)
        {
            var category = categories[c];
            List<string> names;
            if (sheetInfo.TryGetValue(category.name, out names))
            {
                filtersChanged |= category.Refresh(names);
                continue;
            }

            if (category.selectedCount > 0)
            {
                filtersChanged = true;
            }
            category.Release();
            category.ReleaseItems();
            categories.RemoveAt(c);
            name2category.Remove(category.name);
        }

        // Creates a category only for non-empty keys that are not already in name2category, so
        // refreshed categories keep their state.
        foreach (var kvp in sheetInfo)
        {
            var categoryName = kvp.Key;
            List<string> namesList = kvp.Value;
            if (string.IsNullOrEmpty(categoryName)
                || name2category.ContainsKey(categoryName))
            {
                continue;
            }
            // The fixed Yes/No, overlay and issues value lists are localized; captions are
            // localized for every non-project category.
            bool localizeList = categoryName == overlayFilterKey || categoryName == hasLocalChangesKey || categoryName == hasIssuesKey;
            bool localizeCaption = categoryName == overlayFilterKey || categoryName == tagsFilterKey || categoryName == lastRevisionFilterKey || categoryName == hasLocalChangesKey || categoryName == hasIssuesKey || categoryName == sourceFilesFilterKey;
            // Declared before the lambdas, which capture the variable itself; they see the
            // category assigned by CreateCategory below once it returns.
            SheetFilterCategoryModel newCategory = null;
            Func<DocumentNode, bool> filterFunction;

            if (categoryName == tagsFilterKey)
            {
                filterFunction = doc => MatchFilter_TagsCategory(newCategory, doc);
            }
            else if (categoryName == sourceFilesFilterKey)
            {
                filterFunction = doc => MatchFilter_SourceFileCategory(newCategory, doc);
            }
            else if (categoryName == overlayFilterKey)
            {
                filterFunction = doc => MatchFilter_OverlayCategory(newCategory, doc);
            }
            else if (categoryName == lastRevisionFilterKey)
            {
                filterFunction = doc => MatchFilter_LastSyncCategory(newCategory, doc);
            }
            else if (categoryName == hasLocalChangesKey)
            {
                filterFunction = doc => MatchFilter_HaslocalChangesCategory(newCategory, doc);
            }
            else if (categoryName == hasIssuesKey)
            {
                filterFunction = doc => MatchFilter_HasIssuesCategory(newCategory, doc);
            }
            else
            {
                filterFunction = doc => MatchFilter_StandartCategory(newCategory, doc);
            }

            // Only the "Revision Number" group gets a different caption; the name used for
            // matching stays unchanged.
            var title = categoryName == "Revision Number" ? "By Versions" : categoryName;
            newCategory = CreateCategory(categoryName, title, localizeCaption, namesList, localizeList, filterFunction);
            categories.Add(newCategory);
            name2category[categoryName] = newCategory;
        }

        //remove empty
        for (int c = categories.Count - 1; c >= 0; c--)
        {
            var category = categories[c];
            if (category.name != tagsFilterKey
                && category.name != overlayFilterKey
                && category.name != lastRevisionFilterKey
                && category.name != hasLocalChangesKey
                && category.name != sourceFilesFilterKey
                )
            {
                if (category.name.ToLower() == "name" || category.items.Count < 2)
                {
                    category.Release();
                    category.ReleaseItems();
                    categories.RemoveAt(c);
                    name2category.Remove(category.name);
                }
            }
        }

        // Each call moves its category to index 0, so the last call ends up first: issues,
        // overlay, source files, tags, last revision, local changes, then project categories.
        MoveCategoryToTop(hasLocalChangesKey);
        MoveCategoryToTop(lastRevisionFilterKey);
        MoveCategoryToTop(tagsFilterKey);
        MoveCategoryToTop(sourceFilesFilterKey);
        MoveCategoryToTop(overlayFilterKey);
        MoveCategoryToTop(hasIssuesKey);

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Does nothing when no category has that name.
    /// </summary>
    private void MoveCategoryToTop(string categoryName)
    {
        var index = categories.FindIndex(c => c.name == categoryName);
        if (index < 0)
        {
            return;
        }
        var cat = categories[index];
        categories.RemoveAt(index);
        categories.Insert(0, cat);
    }

    /// <summary>
    /// Wires the category's UI events back to this component; value changes only set
    /// filtersChanged, so the filter notification waits for Update. matchFilter is assigned after
    /// the initial Refresh.
    /// </summary>
    private SheetFilterCategoryModel CreateCategory(string categoryName, string title, bool localizeCaption, List<string> namesList, bool localizeCategoriesList, Func<DocumentNode, bool> filterFunction)
    {
        var category = new SheetFilterCategoryModel(categoryName, title, localizeCaption, localizeCategoriesList);
        var newCategory = category;
        newCategory.OnClear += () =>
        {
            HandleOnClear(newCategory);
        };
        newCategory.OnExpandCollapse += () =>
        {
            HandleOnExpandCollapse(newCategory);
        };
        newCategory.OnChange += () =>
        {
            filtersChanged = true;
        };
        newCategory.Refresh(namesList);
        newCategory.matchFilter = filterFunction;
        return newCategory;
    }

    /// <summary>
    /// While a search is active, a click collapses every category, expands the clicked one and
    /// clears the search text. Without a search it simply toggles the clicked category.
    /// </summary>
    private void HandleOnExpandCollapse(SheetFilterCategoryModel cat)
    {
        if (!filterInput.IsNullOrEmpty)
        {
            for (int c = 0; c < categories.Count; c++)
            {
                void action(SheetFilterCategoryModel category)
                {
                    category.Expanded = false;
                    category.ViewRefresh();
                }
                action(categories[c]);
            }
            cat.Expanded = true;
            filterInput.Clear();
        }
        else
        {
            cat.Expanded = !cat.Expanded;
        }
        cat.ViewRefresh();
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Unchecks the category's items and redraws only that category's view, then marks the list for
    /// relayout.
    /// </summary>
    private void HandleOnClear(SheetFilterCategoryModel cat)
    {
        cat.Clear();
        cat.ViewRefresh();
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Unchecks and collapses every category, then clears the search text.
    /// </summary>
    public void Reset()
    {
        for (int c = 0; c < categories.Count; c++)
        {
            void action(SheetFilterCategoryModel category)
            {
                category.Clear();
                category.Expanded = false;
                category.ViewRefresh();
            }
            action(categories[c]);
        }

        filterInput.Clear();
        listBuilder.SetDirty();
    }
    private bool _isActive;
    /// <summary>
    /// Set by category changes and RefershFilters and consumed by Update, so several changes in one
    /// frame produce one notification.
    /// </summary>
    private bool filtersChanged;

    /// <summary>
    /// Recomputes IsActive before notifying, so listeners calling MatchFilter see the new state;
    /// the usage statistic is recorded only when some item is checked.
    /// </summary>
    private void Update()
    {
        if (filtersChanged)
        {
            filtersChanged = false;
            _isActive = AnyFilterSelected();
            if (_isActive)
            {
                Statistics.AddStat(vim.StatActionType.sheetsManagerFilterUsage);
            }
            OnFilterValueChanged();
        }
    }

    public bool IsActive
    {
        get
        {
            return _isActive;
        }
    }

    public int OrderID { get; set; }

    /// <summary>
    /// True when any item in any category is checked.
    /// </summary>
    public bool AnyFilterSelected()
    {
        foreach (var item in categories)
        {
            if (item.items.Exists(it => it.state))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When nothing is checked every document passes without calling any match function. IsActive
    /// is only updated in Update, so it can lag one frame behind a change. Otherwise a document
    /// must pass every category: within a category any one checked value is enough, and a category
    /// with nothing checked passes.
    /// </summary>
    public bool MatchFilter(DocumentNode item)
    {
        if (!IsActive)
        {
            return true;
        }

        for (int i = 0; i < categories.Count; i++)
        {
            if (!categories[i].matchFilter(item))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Looks up the document's description under the category name and compares it, ignoring case,
    /// with the checked source names. Example: description "Level" = "l2" passes when "L2" is
    /// checked. A missing description or key fails once anything is checked.
    /// </summary>
    private bool MatchFilter_StandartCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        Dictionary<string, string> description = item.description;
        if (description == null || description.ContainsKey(category.name) == false)
        {
            return false;
        }

        var sheetProperty = description[category.name];
        if (!selected.Exists(it => it.sourceName.Equals(sheetProperty, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike the standard category, a node without nodeDocument fails even when nothing is checked
    /// here, because the null check comes first. The sheet's last synced date is formatted with a
    /// fixed culture, or "Pending" when there is none, and must equal a checked source name
    /// exactly.
    /// </summary>
    private bool MatchFilter_LastSyncCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var sheet = item.nodeDocument;
        if (sheet == null)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        var selecterDates = selected.ConvertAll(t => t.sourceName);
        var lastSyncDate = SheetsHelper.IsLastRevisionSynced_UTC(sheet);
        var lastSyncDateStr = lastSyncDate.HasValue ? SheetsHelper.GetDateStringFixedCulture(lastSyncDate.Value) : "Pending";
        return selecterDates.Contains(lastSyncDateStr);
    }

    /// <summary>
    /// A node without nodeDocument fails before the selection check. Otherwise the sheet's source
    /// file name must equal a checked name exactly.
    /// </summary>
    private bool MatchFilter_SourceFileCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var sheet = item.nodeDocument;
        if (sheet == null)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        var selecterFilenames = selected.ConvertAll(t => t.sourceName);
        var filename = aux.DocumentHelper.GetSourceFileName(sheet);

        foreach (var selectedFile in selecterFilenames)
        {
            if (filename == selectedFile)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A node without nodeDocument fails before the selection check. Otherwise the sheet passes
    /// when its tags contain any checked tag; a sheet with null tags fails.
    /// </summary>
    private bool MatchFilter_TagsCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var sheet = item.nodeDocument;
        if (sheet == null)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        var selecterList = selected.ConvertAll(t => t.sourceName);

        foreach (var tag in selecterList)
        {
            if (sheet.tags != null && sheet.tags.Exists(t => t == tag))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The checked "Yes" item keeps sheets that have local changes and "No" keeps sheets without
    /// them; with both checked everything with a document passes.
    /// </summary>
    private bool MatchFilter_HaslocalChangesCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var sheet = item.nodeDocument;
        if (sheet == null)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        bool showNoChanges = selected.Exists(t => t.sourceName == "Yes");
        bool showWithChanges = selected.Exists(t => t.sourceName == "No");
        // no need to check further if both checkboxes are checked
        if (showNoChanges && showWithChanges)
        {
            return true;
        }

        bool hasLocalChanges = SheetsHelper.HasLocalChanges(sheet);
        if ((showNoChanges && hasLocalChanges))
        {
            return true;
        }

        if (showWithChanges && !hasLocalChanges)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A sheet counts as having an overlay when its inner sheet has at least one viewport. The two
    /// checked items select the with-overlay or without-overlay side.
    /// </summary>
    private bool MatchFilter_OverlayCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var sheet = item.nodeDocument;
        if (sheet == null)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        bool hasOverlay = selected.Exists(t => t.sourceName == this.hasOverlayName);
        bool noOverlay = selected.Exists(t => t.sourceName == this.noOverlayName);

        // no need to check further if both checkboxes are checked
        if (hasOverlay && noOverlay)
        {
            return true;
        }

        bool hasOverlayView = sheet.sheet != null && sheet.sheet.viewPorts != null && sheet.sheet.viewPorts.Count > 0;

        if (hasOverlay && hasOverlayView)
        {
            return true;
        }

        if (noOverlay && !hasOverlayView)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Nodes that are null or not files fail even when nothing is checked here. Otherwise the
    /// node's notifications count is tested: zero for the "0" item, positive for "1 and more".
    /// </summary>
    private bool MatchFilter_HasIssuesCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        if (item == null || !item.isFile)
        {
            return false;
        }

        List<SheetFilterItemModel> selected = category.items.FindAll(it => it.state);

        if (selected.Count < 1) // no items in the category is checked
        {
            return true;
        }

        bool noIssue = selected.Exists(t => t.sourceName == zeroIssuesName);
        bool hasIssue = selected.Exists(t => t.sourceName == oneAndMoreIssuesName);

        // no need to check further if both checkboxes are checked
        if (noIssue && hasIssue)
        {
            return true;
        }

        int notifications = item.notifications;

        if (noIssue && notifications == 0)
        {
            return true;
        }

        if (hasIssue && notifications > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Search request used by filter: empty search text passes every name, otherwise the base
    /// class's wildcardRegex is matched against nameStr.
    /// </summary>
    private class ItemSearchRequest : SearchRequest5<IGotName>
    {
        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, false)
        {
        }

        public override bool MatchFilter(IGotName item)
        {
            if (StringRequest == string.Empty)
            {
                return true;
            }

            if (wildcardRegex.IsMatch(item.nameStr))
            {
                return true;
            }
            return false;
        }
    }
}
