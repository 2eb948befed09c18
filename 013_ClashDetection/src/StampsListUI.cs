/*
 * Shows the stamp categories as a list built from presenters: copied stamps, recent stamps, then
 * the user's categories. While no user stamps or categories exist, it shows a panel for adding
 * them instead. Actiate subscribes to data changes and builds the presenters, and Deactivate tears
 * them down again. Refresh reconciles the presenter list with the current data, orders it, and
 * hands it to listBuilder, which shares the same list. The list mode (collapsed, list or grid) and
 * each category's open state are stored, so they come back after a reload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui5;
using ui6;
using ui;
using System.Linq;
using vim;
using UnityEngine.Events;
using UnityEngine.UI;
using aux;

public class StampsListUI : MonoBehaviour
{
    /// <summary>
    /// Widths read by Width and written to the list's LayoutElement.minWidth; widthInNoStampsMode
    /// applies while the add-stamps panel is shown.
    /// </summary>
    public static int widthInNoStampsMode = 256;
    public static int widthInListMode = 256;
    public static int widthInCollapsedMode = 67;

    /// <summary>
    /// Stored in settings.StampListMode by SetListMode and restored from there in Awake.
    /// </summary>
    public enum ListMode
    {
        COLLAPSED,
        FULL_LIST,
        FULL_GRID
    }

    public delegate void OnStampClick(IStampDataForCreation stampData, StampType addToRecent, StampCategoryType categoryType);

    /// <summary>
    /// Each event starts with an empty handler, so it can be raised without a null check.
    /// </summary>
    public event OnStampClick OnStampClickedForCreation = (a, b, c) => { };
    public event Action OnAddDemoStamps = () => { };
    public event Action OnCreateStamp = () => { };
    public event Action OnManageStamps = () => { };

    [NonSerialized]
    private List<StampCategoryPresenterGeneral> categories = new List<StampCategoryPresenterGeneral>();
    /// <summary>
    /// Holds the one selected stamp presenter; setting it to null clears the selection.
    /// </summary>
    private ToggleHolder<ITogglable> selection = new ToggleHolder<ITogglable>();

    [SerializeField] GameObject container;
    [SerializeField] AddDefaultStampPanels addDefaultStampPanels;
    [SerializeField] GameObject regularListContainer;
    [SerializeField] ui5.ButtonToggle5 listModeToggle;
    [SerializeField] ui5.ButtonToggle5 gridModeToggle;
    [SerializeField] ui5.ButtonToggle5 collapsedToggle;
    [SerializeField] LayoutElement regularListWidthElement;
    [SerializeField] GeneralStampsListBuilder listBuilder;
    [SerializeField] ui6.StampTypeView stampPrefab;
    [SerializeField] ui6.StampCategoryView categoryPrefab;

    private enum Mode
    {
        NO_STAMPS,
        STAMPS_LIST
    }

    private Mode mode = Mode.STAMPS_LIST;

    /// <summary>
    /// Says whether expanding from COLLAPSED should return to FULL_LIST (true) or to FULL_GRID
    /// (false).
    /// </summary>
    private bool previousNotCollapsedModeWas_FULL_LIST = true;
    private ListMode currentListMode = ListMode.FULL_LIST;

    private LastCategoriesState lastCategoriesState
    {
        get
        {
            return LSingleton<LastCategoriesState>.Instance;
        }
    }

    /// <summary>
    /// Set on startup and after a project unload that is not an app quit; the next Refresh opens
    /// the first non-empty category and clears it.
    /// </summary>
    private bool firstLaunchSinceProjectChange = true;

    public ListMode GetCurrentMode()
    {
        return currentListMode;
    }

    #region IGetEventedProperts
    public IGetEventedProperty<bool> IsVisible
    {
        get
        {
            return _isVisible;
        }
    }

    public IGetEventedProperty<bool> IsCollapsed
    {
        get
        {
            return _isCollapsed;
        }
    }

    readonly EventedProperty<bool> _isVisible = new EventedProperty<bool>();
    readonly EventedProperty<bool> _isCollapsed = new EventedProperty<bool>();
    #endregion IGetEventedProperts

    /// <summary>
    /// The settings are read first, so the stored mode can be applied after the list is linked and
    /// the toggles are wired.
    /// </summary>
    private void Awake()
    {
        var lastMode = settings.StampListMode;
        categoryPrefab.GAME_OBJ.CreatePool(5);
        stampPrefab.GAME_OBJ.CreatePool(10);

        listBuilder.LinkList(categories, lastMode);

        LoadedProject.OnProjectWillUnloaded += LoadedProject_OnProjectWillUnloaded;

        collapsedToggle.clickCallback += CollapseToggle_clickCallback;
        gridModeToggle.clickCallback += GridModeToggle_clickCallback;
        listModeToggle.clickCallback += ListModeToggle_clickCallback;

        // These forward the add-panel buttons to this component's own events.
        addDefaultStampPanels.OnAddDemoStamps += () => { OnAddDemoStamps(); };
        addDefaultStampPanels.OnCreateStamp += () => { OnCreateStamp(); };
        addDefaultStampPanels.OnManageStamps += () => { OnManageStamps(); };

        SetMode(Mode.STAMPS_LIST);
        SetListMode(lastMode);
    }
    public void ToggleVisible(bool visible)
    {
        container.SetActive(visible);
        _isVisible.Value = visible;
    }

    /// <summary>
    /// Subscribing before Refresh means data changes after the first build trigger updates.
    /// </summary>
    public void Actiate()
    {
        Subscribe();
        listBuilder.IsActive = true;

        Refresh();
    }

    /// <summary>
    /// Unsubscribing first keeps data events from rebuilding presenters while they are being
    /// released.
    /// </summary>
    public void Deactivate()
    {
        Unsubscribe();

        listBuilder.Release();
        categories.Clear();
        ClearSelection();

        listBuilder.IsActive = false;
    }

    private void Subscribe()
    {
        // Removing the handlers first keeps a repeated Actiate from attaching them twice.
        Unsubscribe();

        data.OnRecentChanged += HandleRecentChanged;
        data.OnChanged += HandleStampsChanged;
        copiedStamps.OnChanged += HandleOnlyCopiedChanged;
    }

    private void Unsubscribe()
    {
        data.OnRecentChanged -= HandleRecentChanged;
        data.OnChanged -= HandleStampsChanged;
        copiedStamps.OnChanged -= HandleOnlyCopiedChanged;
    }

    public void ClearSelection()
    {
        selection.Set(null);
    }

    /// <summary>
    /// COLLAPSED gives widthInCollapsedMode (67); FULL_LIST and FULL_GRID give widthInListMode
    /// (256).
    /// </summary>
    int RegularListWidth
    {
        get
        {
            return currentListMode != ListMode.COLLAPSED ? widthInListMode : widthInCollapsedMode;
        }
    }

    public int Width
    {
        get
        {
            // In NO_STAMPS mode the list mode is ignored and widthInNoStampsMode is used.
            return mode == Mode.STAMPS_LIST ? RegularListWidth : widthInNoStampsMode;
        }
    }

    /// <summary>
    /// The regular list is active only in STAMPS_LIST mode; otherwise the add panel shows its
    /// rights or no-rights variant, chosen by the manage-stamps flag.
    /// </summary>
    private void SetMode(Mode mode)
    {
        this.mode = mode;
        regularListContainer.SetActive(mode == Mode.STAMPS_LIST);

        if(mode == Mode.STAMPS_LIST)
        {
            addDefaultStampPanels.Close();
        }
        else
        {
            if (GlobalObservers.manageStampsInteractableFlags.Value)
            {
                addDefaultStampPanels.ShowHasRightsPanel();
            }
            else
            {
                addDefaultStampPanels.ShowNoRightsPanel();
            }
        }
    }


    /// <summary>
    /// Applies a list mode everywhere: the settings, listBuilder, every presenter, the toggle
    /// visibility and states, the minimum width and the collapsed property.
    /// </summary>
    private void SetListMode(ListMode mode)
    {
        if (mode == ListMode.COLLAPSED)
        {
            // The previous mode is captured only when collapsing; for example, going from
            // FULL_GRID to COLLAPSED stores false, so expanding returns to FULL_GRID.
            previousNotCollapsedModeWas_FULL_LIST = currentListMode == ListMode.FULL_LIST;
        }

        currentListMode = mode;
        settings.StampListMode = mode;

        listBuilder.RefreshViewMode(mode);

        foreach (StampCategoryPresenterGeneral category in categories)
        {
            category.RefreshLayoutMode(mode);
        }

        // The list and grid toggles are hidden while the list is collapsed.
        listModeToggle.gameObject.SetActive(mode != ListMode.COLLAPSED);
        gridModeToggle.gameObject.SetActive(mode != ListMode.COLLAPSED);

        listModeToggle.SetState(mode == ListMode.FULL_LIST);
        gridModeToggle.SetState(mode == ListMode.FULL_GRID);
        collapsedToggle.SetState(mode == ListMode.COLLAPSED);

        regularListWidthElement.minWidth = RegularListWidth;



        _isCollapsed.Value = mode == ListMode.COLLAPSED;
    }


    #region BUTTON CALLBACKS
    private void CollapseToggle_clickCallback()
    {
        // IsOn is true while collapsed, because SetListMode sets it that way, so a click in that
        // state expands to the remembered mode.
        if (collapsedToggle.IsOn)
        {
            SetListMode(previousNotCollapsedModeWas_FULL_LIST ? ListMode.FULL_LIST : ListMode.FULL_GRID);
        }
        else
        {
            SetListMode(ListMode.COLLAPSED);
        }
    }

    private void GridModeToggle_clickCallback()
    {
        // Clicking the grid toggle while it is already on does nothing.
        if(!gridModeToggle.IsOn)
        {
            SetListMode(ListMode.FULL_GRID);
        }
    }

    private void ListModeToggle_clickCallback()
    {
        if (!listModeToggle.IsOn)
        {
            SetListMode(ListMode.FULL_LIST);
        }
    }
    #endregion BUTTON CALLBACKS

    #region SUBSCRIBES
    private void LoadedProject_OnProjectWillUnloaded(ralveto.Project arg1, bool onAppQuit)
    {
        // Quitting the app does not reset the flag; only a real project change does.
        if (!onAppQuit)
        {
            firstLaunchSinceProjectChange = true;
        }
    }

    private void HandleStampsChanged()
    {
        Refresh();
    }

    /// <summary>
    /// Updates the copied category in place if it has a presenter; otherwise it rebuilds, since
    /// Refresh adds the copied category only once it holds stamps.
    /// </summary>
    private void HandleOnlyCopiedChanged()
    {
        CopiedStamps copyCategoryData = copiedStamps;
        StampCategoryPresenterGeneral foundCategory = categories.Find((cat) => { return cat.IsThisCategoryHolder(copyCategoryData); });

        if (foundCategory != null)
        {
            foundCategory.RefreshData(copyCategoryData);
            listBuilder.SetDirty();
        }
        else
        {
            Refresh();
        }
    }

    private void HandleRecentChanged()
    {
        // Updates the recent category's presenter in place, falling back to a full Refresh when no
        // presenter matches.
        RecentStamps recentCategoryData = data.recentStamps;
        StampCategoryPresenterGeneral foundCategory = categories.Find((cat) => { return cat.IsThisCategoryHolder(recentCategoryData); });

        if (foundCategory != null)
        {
            foundCategory.RefreshData(recentCategoryData);
            listBuilder.SetDirty();
        }
        else
        {
            Refresh();
        }
    }
    #endregion SUBSCRIBES

    /// <summary>
    /// Rebuilds the presenters to match the data, in this order: copied (only if non-empty),
    /// recent, then the user categories. For example, with no copied stamps, recent gets Order 0
    /// and the first user category gets Order 1.
    /// </summary>
    private void Refresh()
    {
        SetMode(data.HasStampOrCategoryCreatedByUser() ? Mode.STAMPS_LIST : Mode.NO_STAMPS);

        List<IGeneralCategoryData> _singleton_categories = new List<IGeneralCategoryData>();

        // Checked before reconciling, so a copied category that newly appears can be opened by
        // DetermineCategoryOpenState.
        bool copiedWasVisible = categories.Exists((cat) => cat.category.type == StampCategoryType.Copy);

        if (copiedStamps.Count > 0)
        {
            _singleton_categories.Add(copiedStamps);
        }

        _singleton_categories.Add(data.recentStamps);

        List<StampsCategory> catgs = data.GetCategories();
        foreach (StampsCategory cat in catgs)
        {
            _singleton_categories.Add(cat);
        }

        // Matched presenters get their data and new Order here; the indexes returned are those of
        // the entries in the new list that still need a presenter.
        List<int> newCategoriesIndexes = UIHelper.CheckNewAndDeleted(categories, _singleton_categories, (presenter, categoryData) => { return presenter.IsThisCategoryHolder(categoryData); },
        (presenter, categoryData, index) => { presenter.RefreshData(categoryData); presenter.Order = index; });


        // Presenters marked as no longer existing are released with their children and dropped
        // from the list.
        categories.RemoveAll((elem) =>
        {
            if (!elem.isExist)
            {
                elem.ReleaseWithChildren();
                return true;
            }
            return false;
        });

        foreach (int indexInNewList in newCategoriesIndexes)
        {
            IGeneralCategoryData categoryData = _singleton_categories[indexInNewList];

            StampCategoryPresenterCreateDataGeneral createData = GetCreateData(categoryData, currentListMode);
            StampCategoryPresenterGeneral categoryModel = new StampCategoryPresenterGeneral(createData);
            categoryModel.Order = indexInNewList;

            // Open state is set before the click handlers are attached, so this initial choice is
            // not saved back.
            bool isOpen = DetermineCategoryOpenState(categoryData.id, categoryData.type, copiedWasVisible);
            categoryModel.ToggleOpen(isOpen);

            // Each handler captures its own categoryModel, so a click reports the presenter that
            // raised it.
            categoryModel.OnClick += () => { CategoryModel_OnClick(categoryModel); };
            categoryModel.OnTriangleClick += () => { CategoryModel_OnClick(categoryModel); };
            categoryModel.OnStampClick += (st) => { CategoryModel_OnStampClick(categoryModel, st); };

            categories.Add(categoryModel);
        }

        // This runs before the sort, so it searches the presenters in their current list order.
        if(firstLaunchSinceProjectChange)
        {
            firstLaunchSinceProjectChange = false;
            OpenFistNotEmptyCategory();
        }

        // Sorting by Order makes the list follow the order of the data list built above.
        categories.Sort(CompareElements);

        listBuilder.SetDirty();
    }
    /// <summary>
    /// Presenters built here always use the REGULAR view mode, are never multiselected, and take
    /// the current list mode as their layout.
    /// </summary>
    StampCategoryPresenterCreateDataGeneral GetCreateData(IGeneralCategoryData categoryData, StampsListUI.ListMode layoutMode)
    {
        StampCategoryPresenterCreateDataGeneral createData = new StampCategoryPresenterCreateDataGeneral();
        createData.categoryData = categoryData;
        createData.categoryPrefab = categoryPrefab;
        createData.stampPrefab = stampPrefab;
        createData.layoutMode = layoutMode;
        createData.viewMode = ManageStampsUI.ViewMode.REGULAR;
        createData.createFunc = this.CreatePresenterFunc;
        createData.isMultiselected = false;
        return createData;
    }

    private StampTypePresenterGeneral CreatePresenterFunc(StampTypePresenterCreateData<IStampDataForList> data)
    {
        return new StampTypePresenterGeneral(data);
    }

    int CompareElements(StampCategoryPresenterGeneral x, StampCategoryPresenterGeneral y)
    {
        return x.Order.CompareTo(y.Order);
    }


    /// <summary>
    /// Order of precedence: a copied category that was not visible before opens; otherwise the
    /// saved state wins; otherwise recent and copied open and user categories stay closed.
    /// </summary>
    bool DetermineCategoryOpenState(string categoryId, StampCategoryType type, bool copiedWasVisible)
    {
        if (type == StampCategoryType.Copy && !copiedWasVisible)
        {
            // set open state for copy anyway
            return true;
        }

        bool? isOpen_wasSaved = lastCategoriesState.GetCategoryState(categoryId);
        if (isOpen_wasSaved != null)
        {
            return isOpen_wasSaved.Value;
        }

        // category state was not saved
        if (type == StampCategoryType.Recent || type == StampCategoryType.Copy)
        {
            // those category types are opened initially
            return true;
        }

        // new user category is closed by default
        return false;
    }

    private void OpenFistNotEmptyCategory()
    {
        // A category counts as non-empty when its presenter's Count is above zero; if none is,
        // nothing opens.
        int index = categories.FindIndex((cat) => cat.Count > 0);
        if (index >= 0)
        {
            ToggleCategoryOpen(categories[index], true);
        }
    }

    #region INNER_LOGIC
    /// <summary>
    /// Selects the clicked stamp, then passes its data, the TryGetStamp result and the category
    /// type to OnStampClickedForCreation.
    /// </summary>
    private void CategoryModel_OnStampClick(StampCategoryPresenterGeneral categoryModel, StampTypePresenterGeneral stampModel)
    {
        selection.Set(stampModel);

        StampType addToRecent = null;
        addToRecent = stampModel.stamp.TryGetStamp();

        OnStampClickedForCreation(stampModel.stamp, addToRecent, categoryModel.category.type);
    }

    private void CategoryModel_OnClick(StampCategoryPresenterGeneral categoryModel)
    {
        ToggleCategoryOpen(categoryModel, !categoryModel.IsOpen);
    }

    /// <summary>
    /// The state is saved by category id, so DetermineCategoryOpenState restores it when the
    /// presenter is created again.
    /// </summary>
    private void ToggleCategoryOpen(StampCategoryPresenterGeneral categoryModel, bool state)
    {
        categoryModel.ToggleOpen(state);

        lastCategoriesState.SaveCategoryState(categoryModel.category.id, categoryModel.IsOpen);

        listBuilder.SetDirty();
    }
    #endregion INNER_LOGIC

    /// <summary>
    /// Each access goes through LSingleton, so these always return the current shared instance.
    /// </summary>
    Stamps data
    {
        get { return LSingleton<Stamps>.Instance; }
    }

    CopiedStamps copiedStamps
    {
        get
        {
            return LSingleton<CopiedStamps>.Instance;
        }
    }

    protected settings.Paramerters settings
    {
        get { return Singleton<SettingsService>.Instance.CurrentSettings; }
    }
}
