/*
 * Keeps a list panel of appearance sets in step with vim.Marker.api.AppearSets, with one
 * AppearanceSetPresenter per set in presenters, which the viewer's list builder draws. The api's
 * added, changed, deleted, home-changed and reordered events update that list. Presenter clicks,
 * gesture callbacks and hotkeys all go through SelectPresenter, ToggleIsSelected and
 * RefreshCountSelected, so countSelectedPresenters is the shared count behind the main checkbox,
 * the context menu button and the home-set button. Applying a set fetches its visual operations
 * from SceneBuilder inside a blocking wait window. Share, rename, delete, import, export and drag
 * reordering write back through the api, and a new order is saved by rewriting the api's order map
 * and then calling Reorder.
 */
using UnityEngine;
using System.Collections.Generic;
using amazon.lib;
using aux;
using ralveto;
using vim;
using System;
using ui6;
using PropsHelper;
using SelInspector;
using input2;
using System.Threading.Tasks;
using static UnityEngine.EventSystems.EventSystem;
using UnityEngine.EventSystems;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Implements the advanced gesture handler so the input system can route clicks, presses, drags,
/// wheel, zoom and key data here. Most gesture callbacks answer only whether the point lies inside
/// the panel body, through IsConsumeByBody.
/// </summary>
public class AppearanceTemplatesController : IAdvancedGestureHandler
{
    /// <summary>
    /// Raised after user activity in the panel: showing it, clicks on sets or empty space, the main
    /// checkbox, context menus, Enter, arrow keys and import.
    /// </summary>
    public event Action OnInteracted;

    /// <summary>
    /// Raised only by a double-click on a presenter whose IsBroken is true, after the apply has
    /// been queued.
    /// </summary>
    public event Action OnOpenAppearanceProfilerRequested;

    /// <summary>
    /// Resolves through LSingleton on every read; ApplyAT_InBlokingUI calls ApplySet on this
    /// instance rather than on the object it was called on.
    /// </summary>
    public static AppearanceTemplatesController Instance 
    { 
        get
        {
            return LSingleton<AppearanceTemplatesController>.Instance;
        }
    }

    /// <summary>
    /// Changing shared sets needs only the manage-templates flag, while sharing also needs a
    /// non-local project.
    /// </summary>
    public static bool CanChangeSharedAppearanceSets
    {
        get
        {
            return GlobalObservers.isManageAppearanceTemplatesEnabled.Value;
        }
    }

    /// <summary>
    /// Because this is false for a local project, the Share and Unshare entries never appear in the
    /// context menu there.
    /// </summary>
    public static bool CanShareApperanceSets
    {
        get
        {
            return GlobalObservers.isManageAppearanceTemplatesEnabled.Value && !LoadedProject.Instance.IsLocal;
        }
    }

    /// <summary>
    /// Looked up from Singleton on each access; Init and every handler read the panel's widgets
    /// through it.
    /// </summary>
    private AppearanceTemplatesViewer viewer
    {
        get
        {
            return Singleton<AppearanceTemplatesViewer>.Instance;
        }
    }

    /// <summary>
    /// Every set mutation and every order-map rewrite in this class goes through this object, and
    /// Init subscribes to its change events.
    /// </summary>
    private vim.MarkerAPI.AppearSetsAPI api
    {
        get
        {
            return vim.Marker.api.AppearSets;
        }
    }

    /// <summary>
    /// Follows the canvas state that SetIsVisible writes, so drag-and-drop ticking in
    /// OnUpdateHandler stops while the panel is hidden.
    /// </summary>
    private bool isActive
    {
        get
        {
            return viewer.canvas.enabled;
        }
    }


    /// <summary>
    /// Written without a leading dot and passed as both halves of the export dialog's extension
    /// filter.
    /// </summary>
    private const string exportedFileExt = "aptmpl";

    /// <summary>
    /// Display order of the list. Init links it to the list builder, so a change here shows only
    /// after SetDirty. Filtering flags presenters through isFiltered and never removes them.
    /// </summary>
    private List<AppearanceSetPresenter> presenters = new List<AppearanceSetPresenter>();
    /// <summary>
    /// Anchor for shift-range selection and arrow-key navigation. It can point to a filtered-out
    /// presenter, in which case IndexOf returns -1 and the callers fall back to the first visible
    /// row.
    /// </summary>
    private AppearanceSetPresenter pivot;
    private DragAndDropHelper dragAndDropHelper;
    /// <summary>
    /// Stored on each Drag call because EndDragHandler receives no position and must test the last
    /// known one.
    /// </summary>
    private Vector2 lastDragMousePos;
    private List<AppProfiler.DropdownOptions> rightClickContextMenuOptions;
    /// <summary>
    /// False only on a tablet while change operations are disabled, see
    /// GlobalObservers_IsChangeOperationsEnabledChanged.
    /// </summary>
    private bool canCallRightclickMenu = true;
    private InputWindow.Connector inputWindowConnector;


    /// <summary>
    /// Cached number of selected presenters. RefreshCountSelected must run after selection edits
    /// made with needRefreshSelection false, or the checkbox and buttons show stale state.
    /// </summary>
    private EventedProperty<int> countSelectedPresenters;
    /// <summary>
    /// Set only by EnableDragGhost, so the drop line and the reorder on release happen only after a
    /// drag that started on a presenter.
    /// </summary>
    private bool dragStarted = false;
    private List<TriggerData> triggers;
    private CanSetHomeSetProp canSetHomeSetProp;
    /// <summary>
    /// Set in Press and cleared by PressUp and DisableDragGhost.
    /// </summary>
    private AppearanceSetPresenter lastPressedSet;
    private ScrollOnBorder scrollOnBorder;
    private Dictionary<string, string> importFilter;
    /// <summary>
    /// Presenter of the most recently applied set. Cleared on project change and when its set is
    /// deleted.
    /// </summary>
    private AppearanceSetPresenter lastUsedSet;
    private IsContextMenuButtonInteractable isContextMenuButtonInteractable = new IsContextMenuButtonInteractable();
    private FilterImpl<string> filter = new FilterImpl<string>();
    private UpDownArrowsConsumer verticalArrowsConsumer;

    /// <summary>
    /// Init wires this object to the viewer, the api and the global observers at construction.
    /// </summary>
    public AppearanceTemplatesController()
    {
        Init();
    }

    /// <summary>
    /// Order matters here. countSelectedPresenters must exist before InitToolbar subscribes to it.
    /// canSetHomeSetProp is built after ReloadAppearanceSets, which does not refresh the selection
    /// count, so nothing reads the null field early.
    /// </summary>
    private void Init()
    {
        // A project switch reloads the whole list, see LoadedProject_OnChanged.
        LoadedProject.OnProjectWasChanged += LoadedProject_OnChanged;
        inputWindowConnector = new InputWindow.Connector("Appearance Templates");
        rightClickContextMenuOptions = new List<AppProfiler.DropdownOptions>();

        // The holder wraps the same presenters instance, so this field must never be reassigned.
        viewer.ListBuilder.LinkList(new ElementsHolderCustom<AppearanceSetPresenter>(presenters));
        viewer.OnUpdateEvent += OnUpdateHandler;
        countSelectedPresenters = new EventedProperty<int>(0);

        InitToolbar();

        viewer.ButtonMainCheckbox.OnClick.AddListener(Viewer_MainCheckboxClickHandler);

        viewer.ClickNowhere.onClick.AddListener(ClickNowhereHandler);
        viewer.RightClickArea.onRightClick += RightClickHandler;

        // These handlers keep presenters in step with sets that change outside this panel as well
        // as with edits made here.
        api.OnChanged += API_OnChangedSets;
        api.OnAdded += API_OnAddedSet;
        api.OnDeleted += API_OnRemovedSets;
        api.OnHomeChanged += API_OnHomeSetChanged;
        api.OnReordered += API_OnReordered;

        // With no project loaded yet, the first load happens in LoadedProject_OnChanged.
        if (LoadedProject.Instance != null)
        {
            ReloadAppearanceSets();
        }

        viewer.TabletContentHeader.SetActive(GlobalObservers.Is_Tablet.Value);
        InitHotkeys();

        // The handler sets isContextMenuButtonInteractable, which already exists because a field
        // initializer creates it.
        GlobalObservers.isChangeOperationsEnabled.SetHandlerAndRefresh(GlobalObservers_IsChangeOperationsEnabledChanged);

        // Gets the same list reference, so the property always sees the current presenters when it
        // recomputes.
        canSetHomeSetProp = new CanSetHomeSetProp(presenters);
        canSetHomeSetProp.SetHandlerAndRefresh((value) => { viewer.ButtonSetHomeSet.interactable = value; });
        // Used only from Drag, so the list scrolls while items are dragged near the viewport
        // border.
        scrollOnBorder = new ScrollOnBorder(viewer.ListBuilder.scrollView, viewer.ListBuilder.scrollView.viewport, 0.1f, false, true, 40f);

        // A single pattern entry, so the open dialog offers only template files.
        importFilter = new Dictionary<string, string>
        {
            {
                "*.aptmpl",
                "*.aptmpl"
            }
        };

        isContextMenuButtonInteractable.SetHandlerAndRefresh((value) => { viewer.ButtonContextMenu.interactable = value; });

        // The helper calls DragStartHandler when a press turns into a drag and EndDragHandler when
        // it ends. OnUpdateHandler advances it through Tick.
        dragAndDropHelper = new DragAndDropHelper(DragStartHandler, EndDragHandler);
        filter.OnFilterChanged += RefreshFilter;
        // Typing into viewer.Filter raises OnFilterChanged, which reruns RefreshFilter.
        filter.ConnectRequest(new StringFilterRequest5(viewer.Filter, 0));
    }

    public vim.AppearSet GetLastUsedSet()
    {
        if (lastUsedSet != null)
        {
            return lastUsedSet.Data;
        }
        return null;
    }

    /// <summary>
    /// Matches on the guid field. If no presenter matches, lastUsedSet becomes null, the same as
    /// passing null.
    /// </summary>
    public void SetAsLastUsedSet(vim.AppearSet appearanceSet)
    {
        if (appearanceSet != null)
        {
            AppearanceSetPresenter appearanceSetPresenter = presenters.Find((a) => { return a.Data.guid == appearanceSet.guid; });
            lastUsedSet = appearanceSetPresenter;
        }
        else
        {
            lastUsedSet = null;
        }
    }

    /// <summary>
    /// Returns the first presenter flagged IsHome, or null when no set is home.
    /// </summary>
    public vim.AppearSet GetHomeSet()
    {
        foreach (var presenter in presenters)
        {
            if (presenter.IsHome)
            {
                return presenter.Data;
            }
        }
        return null;
    }

    /// <summary>
    /// An async void entry point, so callers cannot await it. OK and UserCancel are silent; any
    /// other result is only logged.
    /// </summary>
    public async void ApplyAT_InBlokingUI(vim.AppearSet appearanceSet, bool preserveCurrentSelection)
    {
        SceneBuilder.TreeModelResult res = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Apply AT", (cancel) => { return Instance.ApplySet(appearanceSet, cancel, preserveCurrentSelection); });
        if (res != SceneBuilder.TreeModelResult.OK && res != SceneBuilder.TreeModelResult.UserCancel )
        {
            Debug.LogError($"Can't ApplyLastUsedAppearance. Error: {res}");
        }
    }

    /// <summary>
    /// Returns OK both when the set is null and when no presenter has its guid, so an OK result
    /// does not prove that anything was applied.
    /// </summary>
    public async Task<SceneBuilder.TreeModelResult> ApplySet(vim.AppearSet set, System.Threading.CancellationToken cancelToken, bool preserveCurrentSelection, HelperV5.ExtraVOPs extraVisualOperations = null)
    {
        if (set != null)
        {
            AppearanceSetPresenter appearanceSetPresenter = presenters.Find((a) => { return a.Data.guid == set.guid; });
            if (appearanceSetPresenter != null)
            {
                return await ApplyAppearanceSet(appearanceSetPresenter, cancelToken, preserveCurrentSelection, extraVisualOperations);
            }
        }
        return SceneBuilder.TreeModelResult.OK;
    }

    public IGestureHandler GetGestureBlocker()
    {
        return viewer.GestureHandler;
    }

    /// <summary>
    /// Raises OnInteracted only when the panel is shown.
    /// </summary>
    public void SetIsVisible(bool value)
    {
        viewer.canvas.enabled = value;
        viewer.ListBuilder.IsActive = value;
        if (value)
        {
            OnInteracted?.Invoke();
        }
    }

    /// <summary>
    /// Returns a set only when exactly one presenter is selected. A shared set is withheld when the
    /// user may not change shared sets.
    /// </summary>
    public vim.AppearSet GetSetToUpdate()
    {
        if (countSelectedPresenters.Value == 1)
        {
            AppearanceSetPresenter presenter = presenters.Find((p) => p.IsSelected);
            if (presenter.IsShared && !CanChangeSharedAppearanceSets)
            {
                presenter = null;
            }
            return presenter?.Data;
        }
        return null;
    }

    /// <summary>
    /// Compares names exactly; with duplicate names the first one in display order wins.
    /// </summary>
    public vim.AppearSet FindSet(string pname)
    {
        AppearanceSetPresenter presenter = presenters.Find(p => p.Name == pname);
        return presenter?.Data;
    }

    /// <summary>
    /// noTablet is true when change operations are enabled or the device is not a tablet. With
    /// value false on a tablet, right-click menus on rows are suppressed and import is disabled.
    /// </summary>
    private void GlobalObservers_IsChangeOperationsEnabledChanged(bool value)
    {
        bool noTablet = value || GlobalObservers.Is_Tablet.Value == false;
        canCallRightclickMenu = noTablet;
        isContextMenuButtonInteractable.OnChangeOperationEnableChangedHandler(value);
        viewer.ButtonImport.interactable = value;
    }

    private void ClickNowhereHandler()
    {
        ClearSelection(true);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// An empty filter shows every row. Otherwise each row is hidden when its name fails
    /// filter.PassFilter.
    /// </summary>
    private void RefreshFilter()
    {
        if (viewer.Filter.IsNullOrEmpty)
        {
            presenters.ForEach((p) => { p.isFiltered = false; });
        }
        else
        {
            presenters.ForEach((p) => { p.isFiltered = !filter.PassFilter(p.Name); });
        }
        viewer.ListBuilder.SetDirty();
    }

    /// <summary>
    /// With nothing selected every presenter is selected, filtered ones included. With any
    /// selection at all, everything is deselected; for example, 2 of 5 selected leads to none
    /// selected.
    /// </summary>
    private void Viewer_MainCheckboxClickHandler()
    {
        bool select = countSelectedPresenters.Value == 0 ;
        presenters.ForEach((p) => { p.SetIsSelected(select); });
        RefreshCountSelected();
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// arg2 is the new project. A null new project leaves the list and the selection untouched.
    /// </summary>
    private void LoadedProject_OnChanged(ralveto.Project arg1, ralveto.Project arg2)
    {
        if (arg2 != null )
        {
            pivot = null;
            viewer.Filter.Clear();
            ClearSelection(true);
            ReloadAppearanceSets();
            lastUsedSet = null;

            viewer.ButtonReorder.interactable = !LoadedProject.AllChangeOperationsDisabled();
        }
    }

    /// <summary>
    /// Old presenters are released before the list is cleared. The load order from
    /// HelperV5.LoadSortedAppearSetsList becomes the display order, and a set is marked home when
    /// its GUID equals the api's home guid.
    /// </summary>
    private void ReloadAppearanceSets()
    {
        presenters.ForEach((p) => { p.Release(); });
        presenters.Clear();

        Guid homeGuid = api.GetHomeGuid();
        foreach (vim.AppearSet set in HelperV5.LoadSortedAppearSetsList())
        {
            AddPresenter(set, set.GUID == homeGuid);
        }
    }

    private void OnUpdateHandler()
    {
        if (isActive)
        {
            dragAndDropHelper.Tick();
        }
    }

    /// <summary>
    /// Releases the presenter's view before dropping it, then marks the list for redraw.
    /// </summary>
    private void RemovePresenter(AppearanceSetPresenter presenter)
    {
        if (presenter != null)
        {
            presenter.Release();
            presenters.Remove(presenter);
            viewer.ListBuilder.SetDirty();
        }
    }

    /// <summary>
    /// Each lambda captures this presenter, so one shared handler can tell which row raised the
    /// event.
    /// </summary>
    private void AddPresenter(vim.AppearSet data, bool isHomeSet = false)
    {
        AppearanceSetPresenter presenter = new AppearanceSetPresenter(data, viewer.AppearanceSetElementPrefab);
        presenter.OnClicked += () => { Presenter_OnClickHandler(presenter); };
        presenter.OnRightClicked += () => { Presenter_OnRightClickHandler(presenter); };
        presenter.OnCheckboxClicked += () => { Presenter_OnToggleClickHandler(presenter); };
        presenter.OnArrowClicked += () => { Presenter_OnArrowClickHandler(presenter); };
        presenter.OnDoubleClicked += () => { Presenter_OnDoubleClickHandler(presenter); };

        presenters.Add(presenter);
        presenter.SetIsHome(isHomeSet);
        viewer.ListBuilder.SetDirty();
    }

    private void Presenter_OnArrowClickHandler(AppearanceSetPresenter presenter)
    {
        ApplyATPresenter_InBlockingUI(presenter, true);
    }

    /// <summary>
    /// The apply runs as async void, so the profiler request for a broken set fires at once without
    /// waiting for the apply to finish.
    /// </summary>
    private void Presenter_OnDoubleClickHandler(AppearanceSetPresenter presenter)
    {
        ApplyATPresenter_InBlockingUI(presenter, true);

        if (presenter.IsBroken)
        {
            OnOpenAppearanceProfilerRequested?.Invoke();
        }
    }

    private async void ApplyATPresenter_InBlockingUI(AppearanceSetPresenter presenter, bool preserveCurrentSelection)
    {
        SceneBuilder.TreeModelResult applyResult = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Getting visual operations from AppSet and apply it", (cancel) => { return ApplyAppearanceSet(presenter, cancel, preserveCurrentSelection); });
        if (applyResult == SceneBuilder.TreeModelResult.UnexpectedError)
        {
            Trace.Warning(UserText.UnexpectedErrorSimple);
        }
    }

    /// <summary>
    /// Before the first await, the applied set becomes lastUsedSet and the only selected row. A
    /// cancellation gives UserCancel even when fetching the operations failed. A fetch failure
    /// without cancellation gives UnexpectedError. Otherwise the result is whatever
    /// SetVisualOperationsAsync returns.
    /// </summary>
    private async Task<SceneBuilder.TreeModelResult> ApplyAppearanceSet(AppearanceSetPresenter presenter, System.Threading.CancellationToken cancelToken, bool preserveCurrentSelection, HelperV5.ExtraVOPs extras = null)
    {
        lastUsedSet = presenter;
        ClearSelection(false);
        ToggleIsSelected(presenter, true, true);

        SceneBuilder.GetVisualOpsResult getVOPSRes = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, presenter.Data);
        if (getVOPSRes.resInfo.IsOk && !cancelToken.IsCancellationRequested)
        {
            // The order is extras.before, then the set's own operations, then extras.after. extras
            // may be null, and the helper's name says it returns a list that is not null.
            List<SceneBuilder.VisualOperation> vops = HelperV5.CombineVisualOperationsIntoOneNotNullList(extras?.before, getVOPSRes.visual_operations, extras?.after);
            return await HelperV5.SetVisualOperationsAsync(cancelToken, vops, preserveCurrentSelection);
        }
        else if (cancelToken.IsCancellationRequested)
        {
            return SceneBuilder.TreeModelResult.UserCancel;
        }
        else
        {
            return SceneBuilder.TreeModelResult.UnexpectedError;
        }
    }

    private void Presenter_OnClickHandler(AppearanceSetPresenter presenter)
    {
        SelectPresenter(presenter, false);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// A right-click on an unselected row replaces the selection with that row first, so the menu
    /// acts on the clicked set. OnInteracted is raised even when the menu is blocked.
    /// </summary>
    private void Presenter_OnRightClickHandler(AppearanceSetPresenter presenter)
    {
        if (canCallRightclickMenu)
        {
            if (!presenter.IsSelected)
            {
                SelectPresenter(presenter, false);
            }

            RefreshRightClickContextMenuOptions();
            viewer.RightClickContextMenu.OpenByMouse();
        }
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// The checkbox acts like a ctrl-click, toggling this row without clearing the others.
    /// </summary>
    private void Presenter_OnToggleClickHandler(AppearanceSetPresenter presenter)
    {
        SelectPresenter(presenter, true);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// With shift held, every visible row between the pivot and the clicked row is selected, and
    /// the pivot stays put. For example, pivot at visible index 1 and a click on index 4 selects
    /// indexes 1 to 4. Shift without ctrl clears the selection first. If the clicked row is not
    /// visible, its index is -1, so min is -1 and the loop selects indexes 0 to the pivot. Without
    /// shift, the row is toggled and becomes the new pivot.
    /// </summary>
    private void SelectPresenter(AppearanceSetPresenter presenter, bool ctrl)
    {
        bool shift = InputHelper.IsAnyShiftPressed;
        ctrl |= InputHelper.IsAnyControlPressed;

        if (shift)
        {
            if (!ctrl)
            {
                ClearSelection(false);
            }

            int pivotIndex = 0;
            // The enumeration is lazy, so each IndexOf call and the list copy walk presenters
            // again. This is consistent only because nothing changes in between.
            IEnumerable<AppearanceSetPresenter> enumeration = GetEnumerationOfAllVisible();
            pivotIndex = IndexOf(enumeration, pivot);
            if (pivotIndex == -1)
            {
                pivotIndex = 0;
            }

            int presenterIndex = IndexOf(enumeration, presenter);

            List<AppearanceSetPresenter> visible = new List<AppearanceSetPresenter>(enumeration);
            int min = Mathf.Min(pivotIndex, presenterIndex);
            int max = Mathf.Max(pivotIndex, presenterIndex);
            // Mathf.Max(min, 0) and the Count bound keep a -1 index or a stale pivot from going
            // out of range.
            for (int i = Mathf.Max(min, 0); i <= max && i < visible.Count; i++)
            {
                ToggleIsSelected(visible[i], true, false);
            }

            RefreshCountSelected();
        }
        else
        {
            if (!ctrl)
            {
                ClearSelection(false);
            }

            ToggleIsSelected(presenter, true);
            pivot = presenter;
        }
    }

    /// <summary>
    /// The two-argument overload flips the current state; the three-argument overload sets it.
    /// </summary>
    private void ToggleIsSelected(AppearanceSetPresenter presenter, bool needRefreshSelection)
    {
        ToggleIsSelected(presenter, !presenter.IsSelected, needRefreshSelection);
    }
    private void ToggleIsSelected(AppearanceSetPresenter presenter, bool value, bool needRefreshSelection)
    {
        presenter.SetIsSelected(value);
        if (needRefreshSelection)
        {
            RefreshCountSelected();
        }
    }

    /// <summary>
    /// Callers that select something straight after this pass false and refresh once at the end,
    /// which avoids firing countSelectedPresenters twice.
    /// </summary>
    private void ClearSelection(bool needRefreshSelection)
    {
        foreach (AppearanceSetPresenter presenter in presenters)
        {
            ToggleIsSelected(presenter, false, false);
        }
        if (needRefreshSelection)
        {
            RefreshCountSelected();
        }
    }

    /// <summary>
    /// Recounts from the presenters rather than adjusting the count, so it stays correct after bulk
    /// edits. It also feeds the home-set button's state.
    /// </summary>
    private void RefreshCountSelected()
    {
        int c = presenters.FindAll((p) => p.IsSelected).Count;
        countSelectedPresenters.Value = c;
        canSetHomeSetProp.OnSelectionChanged(c);
    }

    /// <summary>
    /// Yields the presenters not hidden by the filter, in display order. It re-reads the list on
    /// every enumeration.
    /// </summary>
    private IEnumerable<AppearanceSetPresenter> GetEnumerationOfAllVisible()
    {
        foreach (var presenter in presenters)
        {
            if (!presenter.isFiltered)
            {
                yield return presenter;
            }
        }
    }

    /// <summary>
    /// Compares by reference. Returns -1 for a null target or one that is absent from the
    /// enumeration.
    /// </summary>
    private int IndexOf(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        if (target == null)
        {
            return -1;
        }

        int index = 0;
        foreach (var presenter in enumeration)
        {
            if (presenter == target)
            {
                return index;
            }
            index++;
        }
        return -1;
    }

    /// <summary>
    /// An empty list shows no ghost and leaves dragStarted false, so no reorder can follow.
    /// </summary>
    private void EnableDragGhost()
    {
        if (presenters.Count > 0)
        {
            viewer.DragGhost.gameObject.SetActive(true);
            viewer.DragGhost.SetHeight(HelperV5.UIElementHeight);
            viewer.DragGhost.SetWidth(viewer.ListBuilder.scrollView.content.rect.width);
            dragStarted = true;
        }
    }

    private void DisableDragGhost()
    {
        viewer.DragGhost.gameObject.SetActive(false);
        dragStarted = false;
        lastPressedSet = null;
    }

    /// <summary>
    /// Guid.Empty clears the home set.
    /// </summary>
    private void SetHomeSet(AppearanceSetPresenter presenter)
    {
        api.SetHome(presenter != null ? presenter.Data.GUID : Guid.Empty);
    }

    /// <summary>
    /// The parameter hides the presenters field. Only sets whose share state actually differs are
    /// changed and sent. For example, sharing two sets where one is already shared sends one set,
    /// and api.Change is still called when the list is empty.
    /// </summary>
    private void ChangeSelectedSetsAreShared(List<AppearanceSetPresenter> presenters, bool value)
    {
        List<vim.AppearSet> creatingSets = new List<vim.AppearSet>();
        presenters.ForEach((p) =>
        {
            if (p.IsShared != value)
            {
                p.Data.share = value ? vim.AppearSet.ShareEnum.Everyone : vim.AppearSet.ShareEnum.Personal;
                creatingSets.Add(p.Data);
            }
        });
        api.Change(creatingSets);
    }

    private List<AppearanceSetPresenter> GetSelectedSets()
    {
        return presenters.FindAll((p) => p.IsSelected);
    }

    /// <summary>
    /// A right-click on empty space clears the selection before building the menu, so only entries
    /// that need no selection, such as Import or Set home to none, can appear.
    /// </summary>
    private void RightClickHandler()
    {
        if (isContextMenuButtonInteractable.Value)
        {
            ClearSelection(true);
            RefreshRightClickContextMenuOptions();
            viewer.RightClickContextMenu.OpenByMouse();
        }
        OnInteracted?.Invoke();
    }

    private void API_OnAddedSet(List<vim.AppearSet> sets)
    {
        sets.ForEach((s) => { AddPresenter(s); });
        RefreshFilter();
    }

    /// <summary>
    /// Changed sets are matched by GUID; sets without a presenter are ignored. The filter reruns
    /// because a rename can change which rows pass.
    /// </summary>
    private void API_OnChangedSets(List<vim.AppearSet> sets)
    {
        sets.ForEach((s) =>
        {
            presenters.Find((p) => p.Data.GUID == s.GUID)?.RefreshData(s);
        });
        RefreshFilter();
    }

    /// <summary>
    /// Removed sets are matched by reference with p.Data == s, not by GUID as in API_OnChangedSets.
    /// The selection count is refreshed only when a removed row was selected.
    /// </summary>
    private void API_OnRemovedSets(List<vim.AppearSet> sets)
    {
        if (lastUsedSet != null && sets.Contains(lastUsedSet.Data))
        {
            lastUsedSet = null;
        }
        bool changeSelection = false;
        sets.ForEach((s) =>
        {
            AppearanceSetPresenter presenter = presenters.Find((p) => p.Data == s);
            if (presenter != null && presenter.IsSelected)
            {
                changeSelection = true;
            }
            presenter.Release();
            presenters.Remove(presenter);
        });

        viewer.ListBuilder.SetDirty();

        if (changeSelection)
        {
            RefreshCountSelected();
        }
    }

    private void API_OnReordered()
    {
        ApplyCurrentOrderMap();
    }

    /// <summary>
    /// A GUID missing from the order map gets -1 and so sorts ahead of every mapped set. For
    /// example, ai 3 and bi -1 give 4, so b comes first. List.Sort is not stable, so ties may swap.
    /// </summary>
    private void ApplyCurrentOrderMap()
    {
        Dictionary<Guid, int> om = api.GetOrderMap();
        presenters.Sort((a, b) =>
        {
            int ai = om.ContainsKey(a.Data.GUID) ? om[a.Data.GUID] : -1;
            int bi = om.ContainsKey(b.Data.GUID) ? om[b.Data.GUID] : -1;
            return ai - bi;
        });
        viewer.ListBuilder.SetDirty();
    }

    /// <summary>
    /// Every presenter is set, so at most one carries the home flag afterwards. The home-set button
    /// then re-evaluates whether the selected row is now home.
    /// </summary>
    private void API_OnHomeSetChanged(Guid guid)
    {
        foreach (var p in presenters)
        {
            p.SetIsHome(p.Data.GUID == guid);
        }
        canSetHomeSetProp.OnHomeSetChanged();
    }

    /// <summary>
    /// The import button is hidden on tablets. The subscription at the end drives the main checkbox
    /// and the context menu button from the selection count.
    /// </summary>
    private void InitToolbar()
    {
        bool tablet = GlobalObservers.Is_Tablet.Value;
        viewer.ButtonReorder.onClick.AddListener(ButtonReorder_ClickHandler);

        viewer.ButtonSetHomeSet.onClick.AddListener(SetSelectedSetAsHomeSet);
        viewer.ButtonImport.onClick.AddListener(ImportAppearanceSets);
        viewer.ButtonImportLayout.SetActive(!tablet);
        viewer.ButtonContextMenu.BeforeOpening += RefreshRightClickContextMenuOptions;
        countSelectedPresenters.SetHandlerAndRefresh(OnCountSelectedChanged);
    }

    /// <summary>
    /// The reorder runs only if the user confirms.
    /// </summary>
    private void ButtonReorder_ClickHandler()
    {
        Action<bool> onClose = (value) => { if (value) ReorderTemplates(); };
        MessageBoxPopup.Instance.ShowConfirmation(UserText.AppearanceTemplates_ReorderMessage, onClose);
    }

    /// <summary>
    /// Sorts the presenters by name with NaturalOrderComparer, then saves that order to the api.
    /// </summary>
    private void ReorderTemplates() 
    {
        presenters.Sort((a, b) => { return NaturalOrderComparer.Instance.Compare(a.Name, b.Name); });
        SaveNewOrderMap();    
    }

    private void OnCountSelectedChanged(int count)
    {
        RefreshMaincheckbox(count);
        isContextMenuButtonInteractable.OnCountSelectedChangedHandler(count);
    }

    /// <summary>
    /// State 0 means none selected, 1 means all, and 2 means partial. The count is compared with
    /// all presenters, filtered ones included, so selecting every visible row under a filter shows
    /// partial.
    /// </summary>
    private void RefreshMaincheckbox(int selectedCount)
    {
        if (selectedCount == 0)
        {
            viewer.ButtonMainCheckbox.SetState(0);
        }
        else if (selectedCount == presenters.Count)
        {
            viewer.ButtonMainCheckbox.SetState(1);
        }
        else
        {
            viewer.ButtonMainCheckbox.SetState(2);
        }
    }

    /// <summary>
    /// Rebuilds the menu from scratch on each opening, based on the current selection and
    /// permissions. Both the right-click paths and the toolbar's context button call it before
    /// opening.
    /// </summary>
    private void RefreshRightClickContextMenuOptions()
    {
        rightClickContextMenuOptions.Clear();

        bool isChangeOperations = GlobalObservers.isChangeOperationsEnabled.Value;
        int countSelected = 0;
        int countSelectedShared = 0;
        bool isHomeSetSelected = false;
        presenters.ForEach((p) =>
        {
            if (p.IsSelected)
            {
                countSelected++;
                if (p.IsShared)
                {
                    countSelectedShared++;
                }
                if (p.IsHome)
                {
                    isHomeSetSelected = true;
                }
            }
        });

        bool anySelected = countSelected >= 1;
        bool isSingleSelected = countSelected == 1;
        // Requires at least one selected row, so an empty selection counts as not all shared and,
        // when sharing is allowed, would offer Share rather than Unshare.
        bool allSelectedAreShared = anySelected && countSelectedShared == countSelected;
        // True when change operations are enabled and either no shared set is selected or shared
        // sets may be changed.
        bool enableAllSharedOperations = isChangeOperations && (countSelectedShared == 0 || CanChangeSharedAppearanceSets);
        bool isTablet = GlobalObservers.Is_Tablet.Value;

        if (isChangeOperations)
        {
            // Offered only for a single selection that is not already home.
            if (isSingleSelected && !isHomeSetSelected && CanChangeSharedAppearanceSets)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AppearanceTemplates_RightClickMenu_SetAsHomeAppearance, null, null, SetSelectedSetAsHomeSet));
            }
            if (api.GetHomeGuid() != Guid.Empty && CanChangeSharedAppearanceSets)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AppearanceTemplates_RightClickMenu_SetHomeToNone, null, null, RightClickContextMenu_SetHomeAsNone));
            }
            if (!isTablet && anySelected)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Export, null, null, ExportAppearanceSets));
            }
            if (!isTablet)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Import, null, null, ImportAppearanceSets));
            }
            if (CanShareApperanceSets && anySelected)
            {
                if (allSelectedAreShared)
                {
                    // The trailing flag passed is false whenever the home set is among the
                    // selected sets.
                    rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Unshare, null, null, UnshareSelectedSets, 0, !isHomeSetSelected));
                }
                else
                {
                    rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Share, null, null, ShareSelectedSets));
                }
            }
            if (isSingleSelected)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Rename, null, null, RightClickContextMenu_Rename, 0, !allSelectedAreShared || CanChangeSharedAppearanceSets));
            }
            if (anySelected)
            {
                // Inside this branch anySelected is already true, so the flag equals
                // enableAllSharedOperations.
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Delete, null, null, RightClickContextMenu_Delete, 0, anySelected & enableAllSharedOperations));
            }
            if (anySelected)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AddTo3D, null, null, AddSelectedApperanceTemplatesOPsTo3D));
            }
        }
        else if (anySelected && !isTablet)
        {
            rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Export, null, null, ExportAppearanceSets, 0, anySelected));
        }


        viewer.RightClickContextMenu.SetOptions(rightClickContextMenuOptions);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Uses the first selected row in display order. SetHomeSet does nothing here when nothing is
    /// selected.
    /// </summary>
    private void SetSelectedSetAsHomeSet()
    {
        AppearanceSetPresenter presenter = presenters.Find((p) => p.IsSelected);
        if (presenter != null)
        {
            SetHomeSet(presenter);
        }
    }

    private void RightClickContextMenu_SetHomeAsNone()
    {
        SetHomeSet(null);
    }

    /// <summary>
    /// Only the first chosen file is read. Imported sets get a new GUID and personal sharing before
    /// they are added. The order map is then rebuilt with the current presenters first and the
    /// imported sets after them. For example, 3 existing rows and 2 imported sets give indexes 0 to
    /// 2 and 3 to 4.
    /// </summary>
    private void ImportAppearanceSets()
    {
        OnInteracted?.Invoke();
        NativeDialogs.OpenSelectFileDialog((state, files) =>
        {
            if (state)
            {
                List<vim.AppearSet> loadedAppearSets;
                Dictionary<Guid, int> loadedOrder;
                api.Import(files[0], out loadedAppearSets, out loadedOrder);
                if (loadedAppearSets != null && loadedAppearSets.Count > 0)
                {
                    loadedAppearSets.ForEach((set) => { MakeNotSharedAndAssignNewGUID(set); });
                    amazon.lib.ResultInfo addResult = api.Add(loadedAppearSets);
                    if (!addResult.IsOk)
                    {
                        Debug.LogError(addResult);
                    }
                }

                Dictionary<Guid, int> om = api.GetOrderMap();
                om.Clear();
                int index = 0;
                foreach (var set in presenters)
                {
                    om[set.Data.GUID] = index++;
                }
                if (loadedAppearSets != null)
                {
                    foreach (vim.AppearSet set in loadedAppearSets)
                    {
                        om[set.GUID] = index++;
                    }
                }
                api.Reorder();
            }
        }, importFilter, false);
    }

    /// <summary>
    /// The new GUID lets an import of sets that already exist add copies instead of colliding with
    /// the originals.
    /// </summary>
    private void MakeNotSharedAndAssignNewGUID(vim.AppearSet set)
    {
        api.AssignNewGuid(set);
        set.share = vim.AppearSet.ShareEnum.Personal;
    }

    /// <summary>
    /// The exported order map follows the selection's display order, starting at 0. Nothing happens
    /// with an empty selection.
    /// </summary>
    private void ExportAppearanceSets()
    {
        List<AppearanceSetPresenter> selected = GetSelectedSets();
        List<vim.AppearSet> exportedSets = new List<vim.AppearSet>();
        Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
        int index = 0;
        foreach(var testset in selected)
        {
            vim.AppearSet set = testset.Data;
            exportedSets.Add(set);
            orderMap.Add(set.GUID, index++);
        }

        if (selected.Count > 0)
        {
            string filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(exportedFileExt, exportedFileExt));

            Action<bool, string> onClose = async (result, path) =>
            {
                if (result)
                {
                    amazon.lib.ResultInfo exportResult = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Export appearance templates", (cancel) => { return api.ExportAsync(path, exportedSets, orderMap, System.Threading.CancellationToken.None); });
                    if (exportResult.IsOk)
                    {
                        TypeHelper.TryShowPathInExplorer(path);
                    }
                    else
                    {
                        Debug.LogError($"Can't export sets. Result {exportResult}");
                        MessageBoxPopup.Instance.ShowError(UserText.SS_CantDownloadSearchSetsForExport);
                    }
                }
            };

            // A single set suggests its own name; otherwise the project title is used. Invalid
            // file-name characters are replaced in both cases.
            string defaultPath = string.Empty;
            if (selected.Count == 1)
            {
                defaultPath = ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(selected[0].Name);
            }
            else
            {
                defaultPath = ProjectHelper.ReplaceInvalidCharsInFileOrFolderName($"{LoadedProject.Instance.Title} appearance sets");
            }

            NativeDialogs.ShowSaveFileDialog(onClose, defaultPath, filter);
        }
    }

    private void ShareSelectedSets()
    {
        ChangeSelectedSetsAreShared(GetSelectedSets(), true);
    }

    private void UnshareSelectedSets()
    {
        ChangeSelectedSetsAreShared(GetSelectedSets(), false);
    }

    /// <summary>
    /// The input window is prefilled with the current name. The rename edits Data in place and then
    /// sends it through api.Change.
    /// </summary>
    private void RightClickContextMenu_Rename()
    {
        AppearanceSetPresenter selected = presenters.Find((p) => p.IsSelected);
        if (selected != null)
        {
            Action<string> acceptNameChange = (str) =>
            {
                selected.Data.Name = str;
                api.Change(new List<vim.AppearSet> { selected.Data });
            };

            InputWindow.Instance.Show(inputWindowConnector, UserText.AppearanceTemplates_RenameSetWindow_Title, UserText.AppearanceTemplates_RenameSetWindow_EnterSetName, "", null, acceptNameChange, null, selected.Data.Name);
        }
    }

    private void RightClickContextMenu_Delete()
    {
        RemoveSelectedTemplates();
    }

    /// <summary>
    /// Stops when nothing is selected or when a shared set is selected without the manage-templates
    /// flag. After confirmation it deletes the sets, clears the home set if it was among them, and
    /// saves an order map that skips the deleted sets. canRemove is always true by the time the
    /// callback runs.
    /// </summary>
    private void RemoveSelectedTemplates()
    {
        bool canRemove = true;

        if (countSelectedPresenters.Value == 0)
        {
            canRemove = false;
        }

        // if there exist at least one shared set
        if (canRemove)
        {
            bool isSharedSetSelected = presenters.FindIndex((p) => p.IsSelected && p.IsShared) != -1;

            if (isSharedSetSelected && GlobalObservers.isManageAppearanceTemplatesEnabled.Value == false)
            {
                canRemove = false;
            }
        }

        if (!canRemove)
        {
            return;
        }

        List<AppearanceSetPresenter> selectedPresenters = GetSelectedSets();
        MessageBoxPopup.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage, UserText.Delete, UserText.Cancel, (value) =>
        {
            if (value && canRemove)
            {
                List<vim.AppearSet> sets = new List<vim.AppearSet>();
                bool homeSetRemoved = false;
                selectedPresenters.ForEach((p) =>
                {
                    sets.Add(p.Data);
                    if (p.IsHome)
                    {
                        homeSetRemoved = true;
                    }
                });
                api.Delete(sets);
                if (homeSetRemoved)
                {
                    api.SetHome(Guid.Empty);
                }
                ClearSelection(true);
                SaveNewOrderMap(sets);
            }
        });
    }

    /// <summary>
    /// The up and down arrows go through their own consumer. The key triggers are matched in
    /// Consume.
    /// </summary>
    private void InitHotkeys()
    {
        verticalArrowsConsumer = new UpDownArrowsConsumer();
        verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
        triggers = new List<TriggerData>
        {
            new TriggerData("Select all", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
            new TriggerData("Remove selected templates", KeyRemoveSelectedTemplates_PressHandler, KeyCode.Delete),
            new TriggerData("Apply selected template", KeyEnterHandler, KeyCode.Return)
        };
    }

    /// <summary>
    /// Enter applies only when exactly one row is selected.
    /// </summary>
    private void KeyEnterHandler()
    {
        if (countSelectedPresenters.Value == 1)
        {
            OnInteracted?.Invoke();
            var presenter = presenters.Find((p) => p.IsSelected);
            if (presenter != null)
            {
                ApplyATPresenter_InBlockingUI(presenter, true);
            }
        }
    }

    /// <summary>
    /// With the pivot visible, the arrows move one visible row and stop at either end. Otherwise
    /// the first visible row is chosen, and nothing happens when the filter hides every row. The
    /// result becomes the only selected row and the new pivot, and the list scrolls to it.
    /// </summary>
    private void VerticalArrowsHandler(bool isDown, IReusableData inputData)
    {
        if (presenters.Count > 0)
        {
            OnInteracted?.Invoke();
            IEnumerable<AppearanceSetPresenter> enumeration = GetEnumerationOfAllVisible();
            AppearanceSetPresenter selectPresenter = null;
            if (IndexOf(enumeration, pivot) != -1)
            {
                if (isDown)
                {
                    selectPresenter = GetNext(enumeration, pivot);
                }
                else
                {
                    selectPresenter = GetPrev(enumeration, pivot);
                }
            }
            else
            {
                selectPresenter = GetFirst(enumeration);
                if (selectPresenter == null)
                {
                    return;
                }
            }

            ClearSelection(false);
            ToggleIsSelected(selectPresenter, true);
            ScrollTo(selectPresenter);
            pivot = selectPresenter;
        }
    }

    private AppearanceSetPresenter GetFirst(IEnumerable<AppearanceSetPresenter> enumeration)
    {
        foreach (var p in enumeration) return p;
        return null;
    }

    /// <summary>
    /// Returns the row after target. It returns target itself when target is last, and null when
    /// target is absent.
    /// </summary>
    private AppearanceSetPresenter GetNext(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        bool isFind = false;
        foreach (var p in enumeration)
        {
            if (p == target)
            {
                isFind = true;
                continue;
            }
            if (isFind)
            {
                return p;
            }
        }
        if (isFind)
        {
            return target;
        }
        return null;
    }

    /// <summary>
    /// Returns the row before target. It returns target itself when target is first, and null when
    /// target is absent.
    /// </summary>
    private AppearanceSetPresenter GetPrev(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        AppearanceSetPresenter prev = null;
        foreach (var p in enumeration)
        {
            if (p == target)
            {
                if (prev == null)
                {
                    return p;
                }
                return prev;
            }
            prev = p;
        }
        return null;
    }

    private void ScrollTo(AppearanceSetPresenter presenter)
    {
        viewer.ListBuilder.FocusOnElem(presenter, 0, false, true, false);
    }

    private void KeyRemoveSelectedTemplates_PressHandler()
    {
        RemoveSelectedTemplates();
    }

    /// <summary>
    /// Selects only the visible rows and keeps any existing selection of hidden rows. The count is
    /// refreshed once at the end.
    /// </summary>
    private void KeyCtrlAHandler()
    {
        foreach (var p in presenters)
        {
            if (!p.isFiltered)
            {
                ToggleIsSelected(p, true, false);
            }
        }
        RefreshCountSelected();
    }

    /// <summary>
    /// Arrow keys are handled before the hotkey triggers for each input.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        verticalArrowsConsumer.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("AppearanceTemplates");
        TriggerData.Fill(log, triggers, true);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return IsConsumeByBody(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return IsConsumeByBody(mouse);
    }

    /// <summary>
    /// A drag can start only from a press on a presenter. A press on empty body space is still
    /// consumed but does not arm the helper.
    /// </summary>
    public bool Press(Vector2 mouse)
    {
        bool result = IsConsumeByBody(mouse);
        if (result)
        {
            AppearanceSetPresenter pressedSet = GetPresenterUnderMouse(mouse);
            if (pressedSet != null)
            {
                dragAndDropHelper.OnPress(mouse, false);
            }
            lastPressedSet = pressedSet;
        }
        return result;
    }

    /// <summary>
    /// Releases the helper on every press-up, whether or not this panel consumed the press.
    /// </summary>
    public void PressUp()
    {
        dragAndDropHelper.OnPressUp();
        lastPressedSet = null;
    }

    public bool RightClick(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        bool result = IsConsumeByBody(mouse);
        if (result)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        }
        return result;
    }

    /// <summary>
    /// Once the helper reports Dragging, the scroll view's own drag is ended, so the list stops
    /// scrolling with the pointer while rows are moved.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        bool result = dragAndDropHelper.OnDragStart(mouseFrom);
        if (dragAndDropHelper.State == DragAndDropHelper.StateEnum.Dragging)
        {
            StopScrollViewDrag();
        }
        return result;
    }

    /// <summary>
    /// Rows can be dragged only when the filter text is blank, so reordering always works on the
    /// full list. Pressing an unselected row makes it the selection before the ghost appears.
    /// </summary>
    private bool DragStartHandler(Vector2 mouse)
    {
        bool result = IsConsumeByBody(mouse);
        if (result && string.IsNullOrWhiteSpace( viewer.Filter.TextField.text))
        {
            AppearanceSetPresenter pressedSet = GetPresenterUnderMouse(mouse);
            if (pressedSet != null)
            {
                if (!pressedSet.IsSelected)
                {
                    SelectPresenter(pressedSet, false);
                }
                EnableDragGhost();
            }
        }
        return result;
    }

    private void StopScrollViewDrag()
    {
        viewer.ListBuilder.scrollView.OnEndDrag(new PointerEventData(current) { button = PointerEventData.InputButton.Left });
    }

    /// <summary>
    /// The drop line is placed from the hovered row's Y and half a scaled row height. For example,
    /// with posY 500 and a half height of 20, the line goes to 500 when the mouse is above 480 and
    /// to 460 otherwise. Without a row under the pointer, the line is hidden.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        bool consume = IsConsumeByBody(mouseFrom);

        lastDragMousePos = mouseFrom;
        if (consume && dragStarted)
        {
            AppearanceSetPresenter mouseUnder = GetPresenterUnderMouse(mouseFrom);


            if (mouseUnder != null && mouseUnder.IsViewExist)
            {
                float posY = mouseUnder.GetPositionY();
                float lineHeightHalf = HelperV5.UIElementHeight / 2 * UnityHelpers.ui3Scale;
                float posLessY = posY - lineHeightHalf;
                if (posLessY < Input.mousePosition.y)
                {
                    EnableDropLine(posLessY + lineHeightHalf);
                }
                else
                {
                    EnableDropLine(posLessY - lineHeightHalf);
                }
            }
            else
            {
                DisableDropLine();
            }

            scrollOnBorder.OnMouseHover(mouseFrom);
        }
    }

    private void EnableDropLine(float y)
    {
        viewer.DropLineRT.gameObject.SetActive(true);
        viewer.DropLineRT.position = new Vector3(viewer.DropLineRT.position.x, y);
    }

    private void DisableDropLine()
    {
        viewer.DropLineRT.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the first presenter that reports hover at the point, or null.
    /// </summary>
    private AppearanceSetPresenter GetPresenterUnderMouse(Vector2 mouse)
    {
        foreach (var p in presenters)
        {
            if (p.ConsumeHover(mouse))
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>
    /// Ending a drag is handled by the helper's EndDragHandler callback.
    /// </summary>
    public void FinishDrag()
    { }

    /// <summary>
    /// dragStarted is read before DisableDragGhost resets it. A drop counts only when it lands
    /// inside the body on an unselected row. The selected rows are pulled out, keeping their order,
    /// and inserted at the target row's index in the shortened list, or one index later when the
    /// target's posY minus half a row height is above the current mouse Y. The first moved row
    /// becomes the pivot.
    /// </summary>
    private void EndDragHandler()
    {
        bool dragMouseInRect = IsConsumeByBody(lastDragMousePos);
        bool dragStartedBefore = dragStarted;
        DisableDragGhost();
        DisableDropLine();

        if (dragStartedBefore && dragMouseInRect)
        {
            AppearanceSetPresenter mouseUnder = GetPresenterUnderMouse(lastDragMousePos);
            if (mouseUnder != null && !mouseUnder.IsSelected)
            {
                // reorder after drag 

                List<AppearanceSetPresenter> selectedPresenters = GetSelectedPresentersAndRemoveItFromList();

                // The index is taken after removal. For example, with A B C D E, B and D selected
                // and a drop on E, the list becomes A C E and E is at 2. A drop below E gives
                // index 3, so the result is A C E B D.
                int insertIndex = presenters.IndexOf(mouseUnder);

                if (insertIndex >= 0)
                {
                    if (mouseUnder.IsViewExist)
                    {
                        float posY = mouseUnder.GetPositionY();
                        float lineHeightHalf = HelperV5.UIElementHeight / 2;

                        if (posY - lineHeightHalf > Input.mousePosition.y)
                        {
                            insertIndex++;
                        }
                    }

                    insertIndex = Mathf.Clamp(insertIndex, 0, presenters.Count);

                    presenters.InsertRange(insertIndex, selectedPresenters);
                    pivot = presenters[insertIndex];

                    SaveNewOrderMap();

                    viewer.ListBuilder.SetDirty();
                }
                else
                {
                    Debug.LogError("Unhandled error");
                }
            }
        }
    }

    /// <summary>
    /// Rewrites the api's order map with consecutive indexes in display order, skipping ignored
    /// sets matched by GUID, then calls Reorder. For example, A B C with B ignored gives A 0 and C
    /// 1.
    /// </summary>
    private void SaveNewOrderMap(List<vim.AppearSet> ignoredSets = null)
    {
        int orderIndex = 0;
        Dictionary<Guid, int> om = api.GetOrderMap();
        om.Clear();
        foreach (var presenter in presenters)
        {
            if (ignoredSets == null || ignoredSets.Find((s) => s.GUID == presenter.Data.GUID) == null)
            {
                om[presenter.Data.GUID] = orderIndex++;
            }
        }
        api.Reorder();
    }


    /// <summary>
    /// Walks backwards so RemoveAt does not shift rows that are still to be checked, then reverses
    /// the result to restore display order.
    /// </summary>
    private List<AppearanceSetPresenter> GetSelectedPresentersAndRemoveItFromList()
    {
        List<AppearanceSetPresenter> selectedPresenters = new List<AppearanceSetPresenter>();
        for (int i = presenters.Count - 1; i >= 0; i--)
        {
            if (presenters[i].IsSelected)
            {
                selectedPresenters.Add(presenters[i]);
                presenters.RemoveAt(i);
            }
        }
        selectedPresenters.Reverse();
        return selectedPresenters;
    }

    public bool Wheel(Vector2 center, float value)
    {
        return IsConsumeByBody(center);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return IsConsumeByBody(center);
    }

    /// <summary>
    /// While the panel's collapsed content is active, no point counts as inside the body. Otherwise
    /// the UI point is converted to screen space and tested against contentRT.
    /// </summary>
    private bool IsConsumeByBody(Vector2 mouse)
    {
        if (!viewer.layoutElement.collapsedContent.activeSelf)
        {
            Vector2 screenMouse = mouse.AdoptUIToScreen();
            return RectTransformUtility.RectangleContainsScreenPoint(viewer.contentRT, screenMouse);
        }

        return false;
    }

    /// <summary>
    /// GetSelectedSets runs inside the queued lambda, so the selection is read when the operation
    /// starts, not when the menu entry was chosen.
    /// </summary>
    private void AddSelectedApperanceTemplatesOPsTo3D()
    {
        if (SceneBuilder.Instance == null)
        {
            Debug.LogError("Can't get instance of scene builder");
            return;
        }
        WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Adding appearance template operation to 3d", async (token) => { await AddAppearanceTemplatesOPsTo3DAsync(token, GetSelectedSets()); });
    }

    /// <summary>
    /// Collects every set's operations before adding any of them. The first failing set aborts
    /// everything, and so does a cancellation seen after any set. Null operation lists are skipped.
    /// </summary>
    private async Task AddAppearanceTemplatesOPsTo3DAsync(System.Threading.CancellationToken cancelToken, List<AppearanceSetPresenter> sets)
    {
        List<SceneBuilder.VisualOperation> vops = new List<SceneBuilder.VisualOperation>();
        foreach (var set in sets)
        {
            SceneBuilder.GetVisualOpsResult result = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, set.Data);
            if (!result.resInfo.IsOk)
            {
                Debug.LogError($"Can't get visual operations of {set.Name} set");
                return;
            }
            if (result.visual_operations != null)
            {
                vops.AddRange(result.visual_operations);
            }
            if (cancelToken.IsCancellationRequested)
            {
                return;
            }
        }

        SceneBuilder.TreeModelResult resOps = await SceneBuilder.Instance.TreeModel.AddVisualOperationsAsync(vops);
        if (resOps != SceneBuilder.TreeModelResult.OK)
        {
            Debug.LogError($"Can't add operation to 3d. Error : {resOps}");
        }
    }

    /// <summary>
    /// True only when exactly one row is selected, the manage-templates flag is on and the selected
    /// row is not already home. It recomputes on selection, home or flag changes and shares the
    /// controller's presenters list.
    /// </summary>
    private class CanSetHomeSetProp : EventedProperty<bool>
    {
        private bool canCallChangeOperation = false;
        private bool hasOnlyOneSelectedSet = false;
        private List<AppearanceSetPresenter> presenters = new List<AppearanceSetPresenter>();


        public CanSetHomeSetProp(List<AppearanceSetPresenter> presenters)
        {
            GlobalObservers.isManageAppearanceTemplatesEnabled.SetHandlerAndRefresh(IsChangeOperationEnabled_Changed);
            this.presenters = presenters;
        }

        public void OnHomeSetChanged()
        {
            Refresh();
        }
        public void OnSelectionChanged(int c)
        {
            hasOnlyOneSelectedSet = c == 1;
            Refresh();
        }

        private void IsChangeOperationEnabled_Changed(bool value)
        {
            canCallChangeOperation = value;
            Refresh();
        }

        private void Refresh()
        {
            bool selectedHome = presenters.Find((p) => p.IsSelected && p.IsHome) != null;
            Value = hasOnlyOneSelectedSet && canCallChangeOperation && !selectedHome;
        }
    }

    /// <summary>
    /// With change operations available, the button is interactable when something is selected or
    /// the device is not a tablet; without them, only when something is selected off-tablet.
    /// isTablet is read once, when the field is initialized.
    /// </summary>
    private class IsContextMenuButtonInteractable : EventedProperty<bool>
    {
        private bool anySelected = false;
        private bool isChangeOperationAvailable = false;
        private bool isTablet = GlobalObservers.Is_Tablet.Value;

        public void OnCountSelectedChangedHandler(int value)
        {
            anySelected = value > 0;
            Refresh();
        }

        public void OnChangeOperationEnableChangedHandler(bool value)
        {
            isChangeOperationAvailable = value;
            Refresh();
        }

        private void Refresh()
        {
            bool value = false;
            if (isChangeOperationAvailable)
            {
                value = anySelected || !isTablet;
            }
            else
            {
                value = anySelected && !isTablet;
            }
            Value = value;
        }
    }
}
