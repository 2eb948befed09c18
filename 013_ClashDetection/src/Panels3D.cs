/*
 * Manages the side panels docked around the 3D view. Each panel presenter is tied to a toolbar
 * toggle button, a node in the window layout tree and its gesture handlers, and requests are
 * routed between panels, such as from properties into find items or from find items into the
 * section box editor and back. The constructor must run first, since it builds the visibility
 * properties, the gesture handler list and the hotkeys; the saved layout is restored on the first
 * Open. Three shared collections, filled by InitPanel, hold the panel state that Open, Close,
 * layout restore and the minimize button all read. Input given to this object goes into queueAll,
 * which forwards it to the per-panel queue and the common hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using ClashDetection;
using collaboration;
using static HelperV5;
using input2;
using input2.tools;
using JetBrains.Annotations;
using section;
using settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using ui6.windows;
using static vim.Marker;
using Object = UnityEngine.Object;
using Project = ralveto.Project;
using Vector2 = UnityEngine.Vector2;


/// <summary>
/// As an IConsumer it passes input into queueAll. As a RoomsInScene5.IConnection it receives room
/// clicks from the scene, but only between Open (Connect) and Close (Disconnect).
/// </summary>
public class Panels3D : IConsumer, RoomsInScene5.IConnection
{
	public static Panels3D Instance => LSingleton<Panels3D>.Instance;
	private Panels3D_UI view;

    #region fields

    private ui6.windows.WindowsSpawner windowsSpawner;

    /// <summary>
    /// The same spawner seen through its tree interface. Every node add, show, hide, remove and
    /// expand call below goes through it.
    /// </summary>
    ui6.windows.IWindowsTreeAPI treeAPI => windowsSpawner;

    /// <summary>
    /// Guards Open and Close against repeated calls. Its change handler turns the canvas on or off
    /// and manages the collaboration admin panel subscription.
    /// </summary>
    private EventedProperty<bool> IsVisibleProp;

    private HoverHandlerFallback3D hoverNoneHandler = new HoverHandlerFallback3D();
    /// <summary>
    /// Filled by InitPanel, so every presenter has a toggle button that is kept in sync with its
    /// state. Indexing it with a presenter that did not go through InitPanel throws
    /// KeyNotFoundException.
    /// </summary>
    private Dictionary<IWindowPresenter3D, ui6.ToggleButton6> presenter2button = new Dictionary<IWindowPresenter3D, ui6.ToggleButton6>();
    /// <summary>
    /// Presenters in registration order, as set by the Init_ calls in the constructor. Read by
    /// ActiveWindows and by the minimize/maximize logic.
    /// </summary>
    private List<IWindowPresenter3D> allPresenters = new List<IWindowPresenter3D>();
    /// <summary>
    /// Resolves window ids stored in a saved layout back to presenters. InitPanel uses Add, so two
    /// panels with the same window id throw ArgumentException during construction.
    /// </summary>
    private Dictionary<ui6.windows.WindowId, IWindowPresenter3D> windowIdToPresenter =
        new Dictionary<ui6.windows.WindowId, IWindowPresenter3D>();

    public PropertyConditionDataSource dataSource;

    /// <summary>
    /// Set by InitializeLayout on the first Open. Until then, save requests are ignored, so a save
    /// cannot replace the stored layout before it has been restored.
    /// </summary>
    private bool isLayoutInitialized;

    /// <summary>
    /// Each panel registers here as an input consumer, and so can extra consumers through
    /// AddKeyConsumer. InitHotkeys wraps this queue into queueAll.
    /// </summary>
    private input2.tools.ConsumersQueueOrederedByInteractions queuePanels;

    private EventedProperty<bool> IsFullToolbar;
    private EventedProperty<bool> IsExistRooms;
    /// <summary>
    /// Each container's visibility is derived from IsFullToolbar. The video and clash detection
    /// containers also depend on a platform flag.
    /// </summary>
    private AllTrueProps roomsInteractabe;
    private AllTrueProps searchsetsVisible;
    private AllTrueProps findItemsVisible;
    private AllTrueProps selectionInspectorVisible;
    private AllTrueProps appearanceProfilerVisible;
    private AllTrueProps appearanceSetsVisible;
    private EventedProperty<bool> appearanceSetsInteractable;
    private AllTrueProps videoVisible;
    private AllTrueProps clashDetectionVisible;

    private GestureHandlersBuilder gestureHandlersBuilder;

    private PropertiesPresenter propsPresenter;

    /// <summary>
    /// The top-level input queue behind IConsumer.Consume and Fill. InitHotkeys fills it.
    /// </summary>
    private ConsumersQueueAll queueAll = new ConsumersQueueAll("Panels 3D", true);

    #endregion fields

    #region init

    /// <summary>
    /// The order matters here. The view is fetched first, the toolbar state is read from settings
    /// before the properties that depend on it are built, and all panels are registered before the
    /// gesture system is first refreshed and before the hotkeys are built, because both use the
    /// panels' buttons.
    /// </summary>
    public Panels3D()
	{
		view = Singleton<Panels3D_UI>.Instance;

        // Lifts the bottom of the panel area by the bottom toolbar height, so panels sit above
        // that toolbar.
        view.RectTransform.offsetMin = new Vector2(view.RectTransform.offsetMin.x, MainBottomToolbarExpanderer.Instance.BottomToolbarHeight);

        this.IsVisibleProp = new EventedProperty<bool>();
        queuePanels = new ConsumersQueueOrederedByInteractions("Panels 3d");

		this.IsVisibleProp.OnChanged += this.IsVisible_OnChanged;

        var rootNode = this.view.tree;
        rootNode.OnView3dSizeChanged += View3dNode_OnSizeChanged; 
        windowsSpawner = new ui6.windows.WindowsSpawner(rootNode);
        dataSource = new PropertyConditionDataSource();

        LSingleton<ManageCustomProperties>.Instance.OnRemoveAttrib += dataSource.HandleUserAttribsRemove;

        // Restores the full or short toolbar mode the user chose last; see DetermineToolbarState.
        var isFullToolbar = DetermineToolbarState();
        IsFullToolbar = new EventedProperty<bool>(isFullToolbar);
        IsExistRooms = new EventedProperty<bool>(false);
        IsFullToolbar.SetHandlerAndRefresh(val => view.switchToolbarMode.SetState(val));

        // The rooms toggle is interactable only while the scene has rooms. Repaint updates
        // IsExistRooms.
        roomsInteractabe = new AllTrueProps(IsExistRooms);
        roomsInteractabe.SetHandlerAndRefresh(val => view.rooms.SetInteractable(val));

        // Map and section cut are hidden when VR is forced. This is set once here and does not
        // react to later changes.
        view.mapContainer.SetState(!VRManager.VRForced);
        view.sectionCutContainer.SetState(!VRManager.VRForced);

        searchsetsVisible = new AllTrueProps(IsFullToolbar);
        searchsetsVisible.SetHandlerAndRefresh(val => view.searchSetContainer.SetState(val));

        findItemsVisible = new AllTrueProps(IsFullToolbar);
        findItemsVisible.SetHandlerAndRefresh(val => view.findItemsContainer.SetState(val));

        this.selectionInspectorVisible = new AllTrueProps(this.IsFullToolbar);
        this.selectionInspectorVisible.SetHandlerAndRefresh((isVisible) =>
        {
            this.view.selectionInspectorContainer.SetState(isVisible);
        });

        this.appearanceProfilerVisible = new AllTrueProps(this.IsFullToolbar);
        this.appearanceProfilerVisible.SetHandlerAndRefresh((isVisible) =>
        {
            this.view.appearanceProfilerContainer.SetState(isVisible);
        });

        this.appearanceSetsVisible = new AllTrueProps(this.IsFullToolbar);
        this.appearanceSetsVisible.SetHandlerAndRefresh((isVisible) =>
        {
            this.view.appearanceSetsContainer.SetState(isVisible);
        });

        this.appearanceSetsInteractable = new EventedProperty<bool>(true);
        this.appearanceSetsInteractable.SetHandlerAndRefresh((isInteractable) =>
        {
            this.view.appearanceSetsToggleBtn.SetInteractable(isInteractable);
        });

        // Video needs the full toolbar and must not be a Mac standalone build.
        videoVisible = new AllTrueProps(IsFullToolbar, new PropertyNot(GlobalObservers.IsMac_Standalone));
        videoVisible.SetHandlerAndRefresh(val => view.videoContainer.SetState(val));

        // Clash detection needs the full toolbar and a PC standalone build.
        clashDetectionVisible = new AllTrueProps(IsFullToolbar, GlobalObservers.IsPC_Standalone);
        clashDetectionVisible.SetHandlerAndRefresh(val => view.clashDetectionContainer.SetState(val));

        var scene = SceneLoader.Instance;
        // Scene loads and project property changes repaint. A project switch also drops the
        // condition cache (HandleProjectChanged).
        scene.SceneLoaded += Repaint;
        LoadedProject.OnProjectWasChanged += this.HandleProjectChanged;
        LoadedProject.OnProjectPropertiesWereChanged += project => this.Repaint();

        // ActiveWindows is an iterator property, so the drag handler gets a sequence that re-runs
        // the presenter filter each time it is enumerated, not a fixed snapshot.
        view.windowsDragHandler.Init(rootNode, this.ActiveWindows);
        view.bordersDragHandler.InitTree(rootNode);

        view.OnSaveCurrentLayoutNeeded += View_OnSaveCurrentLayoutNeeded;

        // The marker and stamp buttons are relayed as OnCreateIssue and OnStampsClick. With no
        // subscriber, the null-conditional call does nothing.
        view.addMarker.onCreateMarker += () => OnCreateIssue?.Invoke();
        view.stampsBtn.onCreateMarker += () => OnStampsClick?.Invoke();

        view.rullerMode.onClick.AddListener(this.SwitchToRuler);
        view.mapMode.onClick.AddListener(this.SwitchToMap);
        view.sectionCut.onClick.AddListener(this.SwitchToSectionCut);
        view.video.onClick.AddListener(this.SwitchToVideo);  
        view.switchToolbarMode.clickCallback += this.SwitchToolbarMode_clickCallback;
        view.LoadUnloadLinksBtn.onClick.AddListener(this.SwitchToLoadUnloadLinks);

        this.gestureHandlersBuilder = new GestureHandlersBuilder();
        // CanCallOnChanged stays false while the initial handlers are added. The gesture system is
        // then refreshed once with the full list, and OnHandlerChanged is hooked only after that,
        // so later additions refresh it again.
        this.gestureHandlersBuilder.CanCallOnChanged = false;

        //------------this is need for not blocking mouse events to under windows
        this.gestureHandlersBuilder.TryAddHandler(this.hoverNoneHandler, GestureHandlersBuilder.Priority.HoverNoneHandler);
        // Both drag handlers go in at Layout priority. The dialog, wait window and popup blockers
        // go in at Blocker priority.
        this.gestureHandlersBuilder.TryAddHandler(this.view.windowsDragHandler, GestureHandlersBuilder.Priority.Layout);
        this.gestureHandlersBuilder.TryAddHandler(this.view.bordersDragHandler, GestureHandlersBuilder.Priority.Layout);
        this.gestureHandlersBuilder.TryAddHandler(SetUserPropertyDialogLogic.Instance, GestureHandlersBuilder.Priority.Blocker);
        this.gestureHandlersBuilder.TryAddHandler(Singleton<WindowWaitingForOperationsEnd>.Instance,GestureHandlersBuilder.Priority.Blocker);
        this.gestureHandlersBuilder.TryAddHandler(Singleton<ClicksBlockerPanel5>.Instance.GetBloker(),GestureHandlersBuilder.Priority.Blocker);
        this.gestureHandlersBuilder.TryAddHandler(Singleton<ProjectHasNoStampsPopup>.Instance.GetBloker(),GestureHandlersBuilder.Priority.Blocker);

        // Each Init_ call registers one panel with its button and gesture handlers. This call
        // order becomes the order of allPresenters and of registration in queuePanels.
        this.Init_SelectionTree(this.gestureHandlersBuilder);
        this.Init_SelectionInspector(this.gestureHandlersBuilder);
        this.Init_AppearanceProfiler(this.gestureHandlersBuilder);
        this.Init_AppearanceSets(this.gestureHandlersBuilder);
        this.Init_SearchSet(this.gestureHandlersBuilder);
        this.Init_FindItems(this.gestureHandlersBuilder);
        this.Init_Properties(this.gestureHandlersBuilder);
        this.Init_ViewpointsPanel(this.gestureHandlersBuilder);
        this.Init_RoomsPanel(this.gestureHandlersBuilder);
        this.Init_ClashDetection(this.gestureHandlersBuilder);
        this.Init_CameraShare(this.gestureHandlersBuilder);

        view.gestureSystem.Refresh(this.gestureHandlersBuilder.ToList());
        this.gestureHandlersBuilder.CanCallOnChanged = true;

        this.gestureHandlersBuilder.OnHandlerChanged += () =>
        {
            view.gestureSystem.Refresh(this.gestureHandlersBuilder.ToList());
        };

        this.InitHotkeys();

        // Sets the initial rooms and camera share button state before any scene event arrives.
        Repaint();
        InitMaximizeMinimizeButton();
    }

    /// <summary>
    /// Extra consumers join the per-panel queue, which is reached through queueAll.
    /// </summary>
    public void AddKeyConsumer(IInteractableConsumer consumer)
    {
        this.queuePanels.Register(consumer);
    }

    /// <summary>
    /// For handlers added after construction. callOnChanged is passed on to TryAddHandler.
    /// </summary>
    public void AddGestureBlocker(IGestureHandler handler, GestureHandlersBuilder.Priority priority, bool callOnChanged = true)
    {
        this.gestureHandlersBuilder.TryAddHandler(handler, priority, callOnChanged);
    }

    /// <summary>
    /// The data source cache is dropped before repainting, so condition data cached for the
    /// previous project is not reused.
    /// </summary>
    private void HandleProjectChanged(Project arg1, Project arg2)
    {
        this.dataSource.DropCache();
        this.Repaint();
    }

    /// <summary>
    /// A stored FULL gives true and a stored SHORT gives false. Any other stored value falls back
    /// to the current Is_Standalone value, so a user who never switched modes gets the full toolbar
    /// on standalone builds.
    /// </summary>
    private bool DetermineToolbarState()
    {
        var a = this.settingsP.toolbar3dLastState.Value;

        if (a == LAST_3D_TOOLBAR_STATE.FULL)
        {
            return true;
        }
        else if (a == LAST_3D_TOOLBAR_STATE.SHORT)
        {
            return false;
        }
        else
        {
            return GlobalObservers.Is_Standalone.Value;
        }
    }

    public IGetEventedProperty<bool> IsVisiblePropGetter => this.IsVisibleProp;

    public bool IsVisible => this.IsVisibleProp.Value;

    /// <summary>
    /// True while either a border or a whole window is being dragged.
    /// </summary>
    public bool IsDragging()
    {
        return view.bordersDragHandler.IsDragging() || view.windowsDragHandler.IsDragging();
    }

    /// <summary>
    /// When the panels are hidden, each registered presenter's RefreshCanvasHack is called after
    /// the canvas is disabled.
    /// </summary>
    private void IsVisible_OnChanged(bool visib)
    {
        this.view.canvas.enabled = visib;
        if (!visib)
        {
            foreach (var a in this.presenter2button.Keys)
            {
                a.RefreshCanvasHack();
            }
        }

        // Removing the handler before adding it keeps at most one subscription when visibility is
        // set true again. While hidden, the handler stays detached.
        Singleton<iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged -= CollaborationAdminPanelVisibiltyChanged;
        if(visib == true)
        { 
            Singleton<iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged += CollaborationAdminPanelVisibiltyChanged;
        }
    }

    /// <summary>
    /// With no SceneBuilder, IsExistRooms becomes false. Camera share is interactable only when the
    /// last web connection succeeded, a project is loaded, that project is not local, and change
    /// operations are enabled.
    /// </summary>
    private void Repaint()
    {
        IsExistRooms.Value = SceneBuilder.Instance?.IsExistRooms ?? false;
        view.cameraShareToggleBtn.SetInteractable(amazon.lib.Web.LastConnected && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal && GlobalObservers.isChangeOperationsEnabled.Value);
    }

    /// <summary>
    /// Flips the mode, saves it as the last toolbar state so DetermineToolbarState restores it next
    /// time, and records an expand or collapse statistic with the platform name.
    /// </summary>
    private void SwitchToolbarMode_clickCallback()
    {
        IsFullToolbar.Value = !IsFullToolbar.Value;
        this.settingsP.toolbar3dLastState.Value = IsFullToolbar.Value ? LAST_3D_TOOLBAR_STATE.FULL : LAST_3D_TOOLBAR_STATE.SHORT;

        if(this.settingsP.toolbar3dLastState.Value == LAST_3D_TOOLBAR_STATE.FULL)
        {
            Statistics.AddStat(StatActionType.expand_3d_toolbar, "App", Application.platform.ToString());
        }
        else
        {
            Statistics.AddStat(StatActionType.collapse_3d_toolbar, "App", Application.platform.ToString());
        }
    }

    private settings.Paramerters settingsP => Singleton<SettingsService>.Instance.CurrentSettings;

    private void SwitchToVideo()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;
    }

    private void SwitchToLoadUnloadLinks()
    {
        LSingleton<SelectLinksForReload3D>.Instance.Open();
    }

    /// <summary>
    /// The ruler needs scene collisions. Without them only a warning is shown and the screen state
    /// stays as it was.
    /// </summary>
    private void SwitchToRuler()
    {
        if (Singleton<FeaturesHlp>.Instance.AreCollisionsPresent)
        {
            Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.RULER_SCREEN);
        }
        else
        {
            Trace.Warning(UserText.theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance);
        }
    }

    private void SwitchToMap()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
    }

    /// <summary>
    /// With no tree model nothing happens. If objects are selected and no box or plane cut exists
    /// yet, a box cut fitted to the selection's bounding box opens and the screen is not switched.
    /// In every other case the screen switches to SECTION_CUT.
    /// </summary>
    private void SwitchToSectionCut()
    {
        var b = SceneBuilder.Instance?.TreeModel;
        if (b == null)
            return;

        if (b.CountSelected > 0)
        {
            if (!SceneBuilder.IsBoxCutPresentProp.Value && !SceneBuilder.IsPlaneCutPresentProp.Value)
            {
                b.GetIsSelectedAABB(out var min, out var max);
                LSingleton<Manager>.Instance.OpenWithBoxCut(new Manager.MinMax(min, max));
                return;
            }
        }

        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
    }

    /// <summary>
    /// Returns the 3D view's margins from the screen edges. The top margin is shifted by
    /// toolbarHeight. For example, position (10, 20), size (300, 200) on a 1920x1080 screen gives
    /// left 10, top 101, right 1920-10-300 = 1610 and bottom 1080-101-200 = 779.
    /// </summary>
    public RectOffsetStruct GetCameraArea()
    {
        int toolbarHeight = 81;
        RectOffsetStruct rectOffset = new RectOffsetStruct();
        var size = view.tree.view3dNode.GetEstimateSize();
        Vector2 pos = view.tree.view3dNode.GetEstimatePosition();
        pos.y += toolbarHeight;
        rectOffset.left = Mathf.RoundToInt(pos.x);
        rectOffset.top = Mathf.RoundToInt(pos.y);
        rectOffset.right = Mathf.RoundToInt(UnityHelpers.ui3ScreenWidth - rectOffset.left - size.x);
        rectOffset.bottom = Mathf.RoundToInt(UnityHelpers.ui3ScreenHeight - rectOffset.top - size.y);
        return rectOffset;
    }

    /// <summary>
    /// Passes the layout tree's 3D-view size change on to On3dSizeChanged subscribers.
    /// </summary>
    private void View3dNode_OnSizeChanged()
    {
        On3dSizeChanged?.Invoke();
    }

    public event Action OnCreateIssue, OnStampsClick;
    public event Action<IPostSelectionCountStrategy> OnCreateIssueFromSI, OnCreateStampFromSI;
    public event Action On3dSizeChanged;

    #endregion init

    #region Open_Close

    /// <summary>
    /// Does nothing if already visible. The first call restores the saved layout. Panels that Close
    /// left VISIBLE_DEACTIVATED become active again, while CLOSED panels stay closed.
    /// </summary>
    public void Open()
    {
        if (!IsVisible)
        {
            if(!isLayoutInitialized)
            {
                InitializeLayout();
            }

            IsVisibleProp.Value = true;
            view.gestureSystem.SetActive(true, true);
            // Resolution changes while hidden are skipped by HandleResolutionChanged, so the root
            // size is refreshed here on every show.
            this.view.tree.RefreshRootSize();

            foreach (var a in presenter2button.Keys)
            {
                if (a.state == ui6.windows.WindowState.VISIBLE_DEACTIVATED)
                {
                    a.SetState(ui6.windows.WindowState.VISIBLE_ACTIVE);
                }
            }

            RoomsInScene5.Instance.Connect(this);
        }
    }

    /// <summary>
    /// Active panels become VISIBLE_DEACTIVATED rather than CLOSED, which is what lets Open tell
    /// them apart and reactivate only those.
    /// </summary>
    public void Close()
    {
        if (IsVisible)
        {
            IsVisibleProp.Value = false;
            view.gestureSystem.SetActive(false, true);

            foreach (var a in presenter2button.Keys)
            {
                if (a.state == ui6.windows.WindowState.VISIBLE_ACTIVE)
                {
                    a.SetState(ui6.windows.WindowState.VISIBLE_DEACTIVATED);
                }
            }

            RoomsInScene5.Instance.Disconnect(this);
        }
    }

    #endregion Open_Close

    #region layout

    private ui6.windows.tree.LayoutStorage layoutStorage = new ui6.windows.tree.LayoutStorage();

    /// <summary>
    /// TryLoadCurrentLayout gives a nullable value. When nothing is saved, the tree is left as
    /// built. The flag is set either way, and the minimize state is then derived from the restored
    /// panel states.
    /// </summary>
    private void InitializeLayout()
    {
        var data = this.layoutStorage.TryLoadCurrentLayout();
        if(data != null)
        {
             ApplyLayoutFromData(data.Value);
        }
        this.isLayoutInitialized = true;
        MaxMin_LayoutInitedHandler();
    }

    /// <summary>
    /// The tree rebuilds its nodes from the saved data and returns one request per saved window. An
    /// unknown window id, or a presenter that already has a node (the same id saved twice), gets
    /// its node queued for removal. Otherwise the view is placed in the node, and windows saved as
    /// visible are activated with their buttons switched on.
    /// </summary>
    private void ApplyLayoutFromData(ui6.windows.tree.serialization.NodeData rootNodeData)
    {
        var requests = this.view.tree.ApplyDataFromSave(rootNodeData);

        var toRemove = new List<ui6.windows.tree.WindowsTree.ApplyWindowToNodeRequest>();

        var tokens = new List<char>(requests.Count);

        foreach (var req in requests)
        {
            // Each request adds one char, rejected ones included. They are sorted before being
            // logged, so the Panels statistic does not depend on layout order: chars 'c' and 'a'
            // give "ac".
            tokens.Add(req.id.ToStatChar());
            
            if (!this.windowIdToPresenter.TryGetValue(req.id, out var presenter))
            {
                Debug.LogWarningFormat("Cannot apply node data - unsupported window id: {0}", req.id);
                toRemove.Add(req);
            }
            else
            {
                if (presenter.View.Node != null)
                {
                    Debug.LogErrorFormat("Cannot apply node data - window duplicate found: {0}", req.id);
                    toRemove.Add(req);
                }
                else
                {
                    var view = presenter.View;
                    this.view.tree.TrySetWindowToNode(req.node, view);
                    view.Node = req.node;
                    if (req.visible)
                    {
                        presenter.SetState(ui6.windows.WindowState.VISIBLE_ACTIVE);
                        this.presenter2button[presenter].SetState(true);
                    }
                }
            }
        }

        // Rejected nodes are removed from the tree only after every request has been handled.
        foreach (var req in toRemove)
        {
            this.view.tree.RemoveNode(req.node);
        }

        tokens.Sort();

        var data = new Dictionary<string, string>()
                {
                    { "App", Application.platform.ToString() },
                    { "Panels", new string(tokens.ToArray() )}
                };

        Statistics.AddStat(StatActionType.panel_restored_after_start , data);
    }

    /// <summary>
    /// Saves are ignored until the layout has been restored; see isLayoutInitialized.
    /// </summary>
    private void View_OnSaveCurrentLayoutNeeded()
    {
        if (this.isLayoutInitialized)
        {
            var data = this.view.tree.GetDataForSave();
            this.layoutStorage.SaveCurrentLayout(data);
        }
    }

    /// <summary>
    /// Only acts while visible. A hidden state is covered by the RefreshRootSize call in Open.
    /// </summary>
    public void HandleResolutionChanged()
    {
        if(this.IsVisible)
        {
            this.view.tree.RefreshRootSize();
        }
    }
    #endregion layout

    #region select_panels

    /// <summary>
    /// The panel is opened first, and then it is asked to load the clash test and show the clash
    /// with the given number.
    /// </summary>
    public void Open_ClashDetection(Guid clashTestGuid, long clashNumber)
    {
        OpenOrExpand(clashDetection);
        clashDetection.OpenClashTestAndShowClash(clashTestGuid, clashNumber);
    }

    public void Open_SelectionTree()
    {
        OpenOrExpand(selectionTree);
    }

    public void OpenViewpointsWindow()
    {
        OpenOrExpand(ViewpointsPanel);
    }

    public void OpenCameraShareWindow()
    {
        OpenOrExpand(cameraSharePresenter);
    }


    /// <summary>
    /// Three independent steps run in this order: open, add a condition, replace a condition. One
    /// call can do several of them.
    /// </summary>
    public void ApplyFindItemsParams([CanBeNull] FindItems.Params data)
    {
        if (data.openOrExpand)
        {
            OpenOrExpand(this.findItems);
        }

        if (data.addCondition.HasValue)
        {
            var a = data.addCondition.Value;
            this.findItems.AddCondition(a.group, a.condition);
        }

        if (data.editCondition.HasValue)
        {
            var a = data.editCondition.Value;
            this.findItems.ReplaceCondition(a.presenter, a.condition);
        }
    }

    /// <summary>
    /// Only the scroll position is applied, and only when present.
    /// </summary>
    public void ApplySelectionInspectorParams(SelectionInspector.Params data)
    {
        if(data.ScrollPos.HasValue)
        {
            this.selectionInspector.RestoreScrollPos(data.ScrollPos.Value);
        }
    }

    public void Open_Viewpoints()
    {
        OpenOrExpand(this.ViewpointsPanel);
    }

    public void Open_Properties()
    {
        OpenOrExpand(this.propsPresenter);
    }

    public string GetSearchSetUniqName(string name)
    {
        return this.searchSetPresenter.GetTopLevelSearchSetUniqName(name);
    }

    #endregion select_panels

    #region Init_branches

    V50.ObjectsTree selectionTree => LSingleton<V50.ObjectsTree>.Instance;

    /// <summary>
    /// When the objects tree asks to show properties, the properties panel opens.
    /// </summary>
    void Init_SelectionTree(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(this.selectionTree, this.view.selectionTreeToggleBtn, gesturesBuilder);
        selectionTree.OnShowPropsRequested += SelectionTree_OnShowPropsRequested;
    }

    void SelectionTree_OnShowPropsRequested()
    {
        Open_Properties();
    }

    ui6.windows.ViewpointTreePresenter ViewpointsPanel => ui6.windows.ViewpointTreePresenter.Instance;

    void Init_ViewpointsPanel(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(this.ViewpointsPanel, this.view.viewPointTreeToggleBtn, gesturesBuilder);
    }

    /// <summary>
    /// Clears the selection, marks the room as last interacted and selects only it, inside a
    /// CollectChangedVisualState scope that closes at the end of the using block. The objects tree
    /// is then expanded to the selection even when no tree model exists.
    /// </summary>
    void SelectAndExpandObjectTree(EntityID roomId)
    {
        var tree = SceneBuilder.Instance?.TreeModel;
        if (tree != null)
        {
            using (var a = new SceneBuilder.CollectChangedVisualState(false))
            {
                tree.UnSelectedAll();
                // SelectedAll strace not coorect for click on 3d obkect with "preffered" options
                tree.SetLastInteracted(roomId);
                tree.SetIsSelected(roomId, true);
            }
        }
        this.selectionTree.ExpandToCurrentSelection();
    }

    private ui6.windows.RoomsWindowPresenter RoomsPanel => ui6.windows.RoomsWindowPresenter.Instance;

    void Init_RoomsPanel(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(this.RoomsPanel, this.view.rooms, gesturesBuilder);

        this.RoomsPanel.OnShowProperties += (EntityID id) => Open_Properties();
        this.RoomsPanel.OnSelectAndExpandObjectTree += SelectAndExpandObjectTree;
    }

    /// <summary>
    /// Clicks on EntityID.Empty are ignored. Other clicks go to the rooms panel.
    /// </summary>
    void RoomsInScene5.IConnection.HandleClick(EntityID entityId)
    {
        if (!entityId.Equals(EntityID.Empty))
        {
            this.RoomsPanel.HandleClick(entityId);
        }
    }

    /// <summary>
    /// A second click on a real entity opens the properties panel.
    /// </summary>
    void RoomsInScene5.IConnection.HandleSecondClick(EntityID entityId)
    {
        if (!entityId.Equals(EntityID.Empty))
        {
            this.Open_Properties();
        }
    }

    ClashDetectionPresenter clashDetection => LSingleton<ClashDetectionPresenter>.Instance;

    void Init_ClashDetection(GestureHandlersBuilder gestureHandlersBuilder)
    {
        InitPanel(this.clashDetection, this.view.clashDetectionToggleBtn, gestureHandlersBuilder);
    }

    AppearanceProfilerPresenter appearanceProfiler => LSingleton<AppearanceProfilerPresenter>.Instance;

    private void Init_AppearanceProfiler(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(this.appearanceProfiler, this.view.appearanceProfilerToggleBtn, gesturesBuilder);
        this.appearanceProfiler.OnTestSelection += this.AppearanceProfiler_OnTestSelection;
        this.appearanceProfiler.RefreshAppearanceSetToUpdateRequested += this.AppearanceProfiler_OnRefreshAppearanceSetToUpdateRequested;
        this.appearanceProfiler.OnOpenSearchSetInFindObjectsRequest += this.AppearanceProfiler_OnOpenSearchSetInFindObjectsRequested;
    }

    /// <summary>
    /// Find items is opened before the search set is loaded into it.
    /// </summary>
    private void AppearanceProfiler_OnOpenSearchSetInFindObjectsRequested(MarkerSearchSet mss)
    {
        this.OpenOrExpand(this.findItems);
        this.findItems.RefreshBySearchSets(new List<MarkerSearchSet> { mss});
    }

    /// <summary>
    /// The appearance sets panel decides which set is the current target, and that answer is handed
    /// to the profiler.
    /// </summary>
    private void AppearanceProfiler_OnRefreshAppearanceSetToUpdateRequested()
    {
        var setToUpdate = this.appearanceSets.GetSetToUpdate();
        this.appearanceProfiler.SetAppearanceSetAsSetToUpdate(setToUpdate);
    }

    private void AppearanceProfiler_OnTestSelection(Condition condition)
    {
        HelperV5.ApplySearchToScene(condition, true, true);
    }

    AppearanceTemplatesPresenter appearanceSets => LSingleton<AppearanceTemplatesPresenter>.Instance;

    private void Init_AppearanceSets(GestureHandlersBuilder gestureBuilder)
    {
        this.InitPanel(this.appearanceSets, this.view.appearanceSetsToggleBtn, gestureBuilder);
        this.appearanceSets.OnOpenAppearanceProfilerRequested += this.ApperanceSets_OnOpendAppearanceProfilerRequestHandler;
    }

    private void ApperanceSets_OnOpendAppearanceProfilerRequestHandler()
    {
        this.OpenOrExpand(this.appearanceProfiler);
    }

    SelectionInspector selectionInspector => LSingleton<SelectionInspector>.Instance;

    void Init_SelectionInspector(GestureHandlersBuilder gesturesBuilder)
    {
        this.InitPanel(this.selectionInspector, this.view.selectionInspectorToggleBtn, gesturesBuilder);
        this.selectionInspector.OnCreateIssueRequested += this.SelectionInspector_OnCreateIssueRequested;
        this.selectionInspector.OnCreateStampRequested += this.SelectionInspector_OnCreateStampRequested;
        this.selectionInspector.ExportToCSVRequested += SelectionInspector_OnExportToCSVRequested;
        this.selectionInspector.OnShowEntityInObjectsTreeRequested += this.SelectionInspector_OnShowEntityInObjectsTreeRequested;
    }

    private void SelectionInspector_OnShowEntityInObjectsTreeRequested(EntityID entity)
    {
        this.selectionTree.ExpandPathToEntityAndAnimate(entity);
    }

    /// <summary>
    /// The attribute list is read from the current preset before the operation is queued, so the
    /// background work uses this fixed list. The queued function returns null when no SceneBuilder
    /// exists.
    /// </summary>
    private void SelectionInspector_OnExportToCSVRequested()
    {
        var attribs = new List<AttribBase>();
        PropertiesPresetController.Instance.CurrentPreset.attribs.ForEach(a => attribs.Add(a.Get()));

        //we cant use async versions bcoz of .Do() unity error
        WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Selection inspector export to CSV", cancelToken =>
        {
            var builder = SceneBuilder.Instance;
            if (builder == null)
                return null;
            return builder.TreeModel.ExportSelectedEntitiesToCsv(attribs);
        }
        );
    }

    private void SelectionInspector_OnCreateIssueRequested(IPostSelectionCountStrategy sel)
    {
        OnCreateIssueFromSI?.Invoke(sel);
    }

    private void SelectionInspector_OnCreateStampRequested(IPostSelectionCountStrategy sel)
    {
        OnCreateStampFromSI?.Invoke(sel);
    }

    FindItems.Manager findItems => LSingleton<FindItems.Manager>.Instance;

    void Init_FindItems(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(findItems, view.findItemsToggleBtn, gesturesBuilder);
        findItems.OnCreateSearchSetRequested += FindItems_OnCreateSearchSetRequested;

        findItems.OnUpdateExistingSearchSetRequested += FindItems_OnUpdateExistingSearchSetRequested;
        findItems.OnUpdateCurrentSearchSetRequested += FindItems_OnUpdateCurrentSearchSetRequested;
        findItems.OnRefreshSetToUpdateRequest += this.FindItems_OnRefreshSetToUpdateRequested;
        findItems.OnFindAllRequested += FindItems_OnFindAllRequested;

        findItems.OnTestSelectionRequested += FindItems_OnTestSelectionRequested;
        findItems.OnAddBoxConditionRequested += this.FindItems_OnAddBoxConditionRequested;
        findItems.OnBoxConditionEditRequested += this.FindItems_OnBoxConditionEditRequested;
        findItems.OnConditionReplaceBySectionBoxRequested += this.FindItems_OnConditionReplaceBySectionBoxRequested;
    }

    /// <summary>
    /// The picker preselects the last selected search set when there is one. Whichever set the user
    /// picks gets its conditions replaced by the given set.
    /// </summary>
    private void FindItems_OnUpdateExistingSearchSetRequested(Set set)
    {
        var setToUpdate = SearchSetController.LastSelectedSearchSet;

        if (setToUpdate != null)
        {
            SearchSetPicker.Instance.OpenAndSelectSets(new List<Guid>() { setToUpdate.GUID }, false, false, (selected) => UpdateExistingSet(selected.Set, set));
        }
        else
        {
            SearchSetPicker.Instance.Open(false, false, (selected) => UpdateExistingSet(selected.Set, set));
        }
    }

    private void FindItems_OnRefreshSetToUpdateRequested()
    {
        var setToUpdate = searchSetPresenter.GetSelectedSetToUpdate();
        this.findItems.SetSearchSetToUpdate(setToUpdate);
    }

    /// <summary>
    /// The update runs only when both sets exist and their GUIDs match. In any other case an error
    /// is logged and nothing is changed.
    /// </summary>
    private void FindItems_OnUpdateCurrentSearchSetRequested(Set set, MarkerSearchSet setToUpdate)
    {
        var selectedSet = searchSetPresenter.GetSelectedSetToUpdate();

        if(setToUpdate != null && selectedSet != null)
        {
            if (selectedSet.GUID.Equals(setToUpdate.GUID))
            {
                UpdateExistingSet(setToUpdate, set);
                return;
            }
        }

        Debug.LogError("SelectedSet and SetToUpdate are not equal");
    }

    /// <summary>
    /// Works in two steps. The tree model prepares the marker search set with the new conditions
    /// and reports back through the callback, and HandleSetUpdatePrepared then pushes the change
    /// through the marker API.
    /// </summary>
    void UpdateExistingSet(MarkerSearchSet selected, Set newConditions)
    {
        SceneBuilder.Instance.TreeModel.RequestPrepareForSave(
            selected,
            newConditions,
            res => HandleSetUpdatePrepared(res, selected));
    }

    /// <summary>
    /// A result other than OK is only logged, and nothing is sent to the marker API.
    /// </summary>
    void HandleSetUpdatePrepared(SceneBuilder.TreeModelResult res, MarkerSearchSet selected)
    {
        if (res == SceneBuilder.TreeModelResult.OK)
        {
            var changeres = vim.Marker.api.SearchSets.Change(new List<MarkerSearchSet> { selected });
            if (changeres.res != amazon.lib.Result.ok)
                Debug.LogError("HandleSetUpdatePrepared change: " + res);
        }
        else
        {
            Debug.LogError("HandleSetUpdatePrepared: " + res);
        }
    }

    /// <summary>
    /// Opens the box editor preloaded with a copy of the condition's planes and zooms the camera to
    /// fit. Finishing replaces the condition with a box condition, and the other two callbacks
    /// reopen the panels with find items.
    /// </summary>
    void FindItems_OnBoxConditionEditRequested(FindItems.SectionBoxConditionPresenter presenter)
    {
        var b1 = new Manager.OpenBoxData(
            presenter.GetPlanesCopy(),
        (planes) => OpenFindItemsAndReplaceConditionWithBoxCondition(presenter, planes),
            OpenPanels3dWithFindItems,
            OpenPanels3dWithFindItems
        );
        LSingleton<Manager>.Instance.OpenEditBox(b1);
        CameraHelper.ZoomToFit(Singleton<AdvancedCamera>.Instance, false);
    }

    /// <summary>
    /// Same flow as the edit above, but the box editor starts without planes.
    /// </summary>
    void FindItems_OnConditionReplaceBySectionBoxRequested(FindItems.ISingleConditionPresenter presenter)
    {
        var b1 = new Manager.OpenBoxData(
            null,
            (planes) => OpenFindItemsAndReplaceConditionWithBoxCondition(presenter, planes),
            OpenPanels3dWithFindItems,
            OpenPanels3dWithFindItems
        );
        LSingleton<Manager>.Instance.OpenEditBox(b1);
    }

    /// <summary>
    /// The planes are bound to the scene, but the replacement is not applied here. It is packed
    /// into OpenData with openOrExpand set and passed to OpenPanels3D_OrIT.
    /// </summary>
    void OpenFindItemsAndReplaceConditionWithBoxCondition(FindItems.ISingleConditionPresenter presenter, List<vim.Marker.Plane> planes)
    {
        var b = new SceneBinding(planes).GetBind();
        var data = new ui.screens.ModePanles3D.OpenData()
        {
            findItemsParams = new FindItems.Params()
            {
                openOrExpand = true,
                editCondition = new FindItems.EditConditionParam(presenter, new SectionBoxCondition(planes, b)),
            }
        };
        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
    }

    /// <summary>
    /// Same box editor flow, but the finished box is added to the group as a new condition.
    /// </summary>
    void FindItems_OnAddBoxConditionRequested(FindItems.GroupPresenter group)
    {
        var b1 = new Manager.OpenBoxData(
            null,
            (planes) => HandleBoxForConditionDone(group, planes),
            OpenPanels3dWithFindItems,
            OpenPanels3dWithFindItems
        );
        LSingleton<Manager>.Instance.OpenEditBox(b1);
    }
    void HandleBoxForConditionDone(FindItems.GroupPresenter group, List<vim.Marker.Plane> sectionPlanes)
    {
        var b = new SceneBinding(sectionPlanes).GetBind();
        var data = new ui.screens.ModePanles3D.OpenData()
        {
            findItemsParams = new FindItems.Params()
            {
                openOrExpand = true,
                addCondition = new FindItems.AddConditionParam(group, new SectionBoxCondition(sectionPlanes, b)),
            }
        };
        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
    }

    /// <summary>
    /// Reopens the panels with only find items open and no condition change.
    /// </summary>
    void OpenPanels3dWithFindItems()
    {
        var data = new ui.screens.ModePanles3D.OpenData()
        {
            findItemsParams = new FindItems.Params() { openOrExpand = true }
        };
        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
    }

    /// <summary>
    /// The search sets panel is opened before the new set is created.
    /// </summary>
    void FindItems_OnCreateSearchSetRequested(Set searchSet)
    {
        OpenOrExpand(this.searchSetPresenter);
        SearchSetController.Instance.CreateNewSearchSet(searchSet);
    }

    void FindItems_OnTestSelectionRequested(Condition condition)
    {
        HelperV5.ApplySearchToScene(condition, true, true);
    }

    /// <summary>
    /// With elements-only on, the "nothing found" caption gets an extra hint after two line breaks.
    /// Otherwise the empty string adds nothing.
    /// </summary>
    void FindItems_OnFindAllRequested(Condition condition, bool isElementsOnly)
    {
        string soolInfo = string.Empty;

        if (isElementsOnly)
        {
            soolInfo = "\r\n\r\n" + UserText.NoItemsFoundInFindItemsWithElementOnlyEnabled;
        }

        HelperV5.ApplySearchToScene(condition, true, true, additionalNothingFoundedCaption: soolInfo);
    }

    SearchSetPresenter searchSetPresenter => LSingleton<SearchSetPresenter>.Instance;

    void Init_SearchSet(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(searchSetPresenter, view.searchSetToggleBtn, gesturesBuilder);

        searchSetPresenter.AddSetsToFindItemsAndOpenRequested += SearchSet_AddSetsToFindItemsAndOpenRequested;
        searchSetPresenter.OnUserRequested_AddSetsToFindItems += SearchSet_OnUserRequested_AddSetsToFindItems;
        searchSetPresenter.OnApplyClicked += SearchSet_OnApplyClicked;
    }

    private void SearchSet_OnApplyClicked(Condition condition)
    {
        HelperV5.ApplySearchToScene(condition, true, true);
    }

    void SearchSet_AddSetsToFindItemsAndOpenRequested(List<MarkerSearchSet> list)
    {
        OpenOrExpand(this.findItems);
        this.findItems.RefreshBySearchSets(list);
    }

    /// <summary>
    /// Unlike AddSetsToFindItemsAndOpenRequested, this neither opens nor expands find items. The
    /// sets are added only if that panel is already active, and the request is dropped otherwise.
    /// </summary>
    void SearchSet_OnUserRequested_AddSetsToFindItems(List<MarkerSearchSet> sets)
    {
        if (this.findItems.state == ui6.windows.WindowState.VISIBLE_ACTIVE)
        {
            this.findItems.RefreshBySearchSets(sets);
        }
    }

    /// <summary>
    /// This presenter is built here from the view's viewer and facade, not taken from a singleton,
    /// so it must exist before InitPanel registers it.
    /// </summary>
    void Init_Properties(GestureHandlersBuilder gesturesBuilder)
    {
        propsPresenter = new PropertiesPresenter(view.propertiesViewer, view.propertiesFacade);
        InitPanel(propsPresenter, view.propertiesToggleBtn, gesturesBuilder);

        propsPresenter.CreateNewSearchSetRequested += Properties_CreateNewSearchSetRequested;
        propsPresenter.AddToCurrentSearchSetRequested += Properties_AddToCurrentSearchSetRequested;
    }

    void Properties_CreateNewSearchSetRequested(List<AttribValue> attribs)
    {
        OpenOrExpand(this.findItems);// focus may be important
        findItems.RefreshByPropertyConditions(attribs);
    }

    void Properties_AddToCurrentSearchSetRequested(List<AttribValue> attribs)
    {
        OpenOrExpand(this.findItems);// focus may be important
        findItems.AddPropertyConditions(attribs);
    }

    CameraSharePresenter cameraSharePresenter => LSingleton<CameraSharePresenter>.Instance;

    void Init_CameraShare(GestureHandlersBuilder gesturesBuilder)
    {
        InitPanel(cameraSharePresenter, view.cameraShareToggleBtn, gesturesBuilder);
    }

    /// <summary>
    /// The button's toggle state follows isPanelsMinimized.
    /// </summary>
    void InitMaximizeMinimizeButton()
    {
        this.view.MaximizeMinimizeToggleButton.OnClick.AddListener(this.MaximizeMinimizeButtonClickedHandler);

        this.isPanelsMinimized.SetHandlerAndRefresh(value => this.view.MaximizeMinimizeToggleButton.SetState(value));
    }

    /// <summary>
    /// The panels count as minimized when no panel is visible after restore. The button is then
    /// disabled, because openedPresenters is empty and there is nothing to bring back.
    /// </summary>
    private void MaxMin_LayoutInitedHandler()
    {
        this.isPanelsMinimized.Value = !this.allPresenters.Any(p => p.state == ui6.windows.WindowState.VISIBLE_ACTIVE ||
            p.state == ui6.windows.WindowState.VISIBLE_DEACTIVATED);

        if (this.isPanelsMinimized.Value)
        {
            this.view.MaximizeMinimizeToggleButton.SetInteractable(false);
        }
    }

    /// <summary>
    /// When minimized with remembered panels, each one is reopened and the list is cleared. When
    /// not minimized, every panel that is neither CLOSED nor DOCKED is remembered and closed with
    /// the closed handler suppressed, since that handler would overwrite the list. For example,
    /// with tree and properties open, one click closes both and the next reopens both.
    /// </summary>
    private void MaximizeMinimizeButtonClickedHandler()
    {
        if (this.isPanelsMinimized.Value && this.openedPresenters.Count > 0)
        {
            foreach (var presenter in this.openedPresenters)
            {
                this.OpenOrExpand(presenter);
            }
            this.openedPresenters.Clear();
            this.isPanelsMinimized.Value = false;
            this.view.MaximizeMinimizeToggleButton.SetInteractable(true);
        }
        else if (!this.isPanelsMinimized.Value)
        {
            this.openedPresenters.Clear();

            foreach (var presenter in this.allPresenters)
            {
                if (presenter.state != ui6.windows.WindowState.CLOSED &&
                    presenter.state != ui6.windows.WindowState.DOCKED)
                {
                    this.openedPresenters.Add(presenter);
                    this.SetClosed(presenter, callMaxMiniHandler: false);
                }
            }
            this.isPanelsMinimized.Value = true;
            this.view.MaximizeMinimizeToggleButton.SetInteractable(true);
        }
    }

    private List<IWindowPresenter3D> openedPresenters = new List<IWindowPresenter3D>();
    private EventedProperty<bool> isPanelsMinimized = new EventedProperty<bool>(false);

    /// <summary>
    /// Runs after each close. When no panel is visible any more, only the panel just closed is
    /// remembered, so the button reopens that one.
    /// </summary>
    private void MaxMin_WindowClosedHandler(IWindowPresenter3D window)
    {
        if (!this.allPresenters.Any(w => w.state == ui6.windows.WindowState.VISIBLE_ACTIVE ||
            w.state == ui6.windows.WindowState.VISIBLE_DEACTIVATED))
        {
            this.openedPresenters.Clear();
            this.openedPresenters.Add(window);
            this.isPanelsMinimized.Value = true;
            this.view.MaximizeMinimizeToggleButton.SetInteractable(true);
        }
    }

    private void MaxMin_WindowOpenHandler()
    {
        this.isPanelsMinimized.Value = false;
        this.view.MaximizeMinimizeToggleButton.SetInteractable(true);
    }

    #endregion Init_branches

    #region show_hide

    /// <summary>
    /// Registers a panel in all three collections and in queuePanels, starts it CLOSED, and wires
    /// its expand and close events and its toggle button. Its gesture handler and blocker are added
    /// at Panel and PanelBlocker priority.
    /// </summary>
    private void InitPanel(IWindowPresenter3D panel, ui6.ToggleButton6 button, GestureHandlersBuilder gesturesBuilder)
    {
        presenter2button[panel] = button;
        this.windowIdToPresenter.Add(panel.View.Id, panel);
        this.allPresenters.Add(panel);
        queuePanels.Register(panel);

        panel.SetState(ui6.windows.WindowState.CLOSED);
        panel.OnExpand += () => ExpandPresenter(panel);
        panel.OnClose += () => SetClosed(panel);

        button.OnClick.AddListener(() => Toggle(panel));

        var h1 = panel.TryGetGestureHandler();
        gesturesBuilder.TryAddHandler(h1, GestureHandlersBuilder.Priority.Panel);

        var h2 = panel.TryGetGestureBlockerHandler();
        gesturesBuilder.TryAddHandler(h2, GestureHandlersBuilder.Priority.PanelBlocker);
    }

    /// <summary>
    /// Activates the panel if needed, then grows it to its preferred size if its node is smaller
    /// than the minimum in either dimension. For example, size (200, 400) with minimum (250, 300)
    /// is too narrow, so it expands.
    /// </summary>
    void OpenOrExpand(IWindowPresenter3D panel)
    {
        if (panel.state != ui6.windows.WindowState.VISIBLE_ACTIVE)
        {
            SetVisbileActive(panel);
        }

        if (IsLessMinSize(panel))
        {
            ExpandPresenter(panel);
        }
    }

    /// <summary>
    /// Any state other than CLOSED, including deactivated or docked, closes the panel.
    /// </summary>
    void Toggle(IWindowPresenter3D panel)
    {
        if (panel.state == ui6.windows.WindowState.CLOSED)
        {
            SetVisbileActive(panel);
        }
        else
        {
            SetClosed(panel);
        }
    }

    /// <summary>
    /// The tree node is created or shown before the state changes. Opening any panel clears the
    /// minimized flag.
    /// </summary>
    void SetVisbileActive(IWindowPresenter3D panel)
    {
        OpenUIForPresenter(panel);
        panel.SetState(ui6.windows.WindowState.VISIBLE_ACTIVE);
        this.presenter2button[panel].SetState(true);
        MaxMin_WindowOpenHandler();
    }

    /// <summary>
    /// By default the node is only hidden, so reopening shows it in the same place. With
    /// removeFromLayout, the view is moved to the hidden holder and its node is deleted.
    /// </summary>
    void SetClosed(IWindowPresenter3D panel, bool removeFromLayout = false, bool callMaxMiniHandler = true)
    {
        CloseUIForPresenter(panel, removeFromLayout);
        panel.SetState(ui6.windows.WindowState.CLOSED);
        this.presenter2button[panel].SetState(false);
        if (callMaxMiniHandler)
        {
            MaxMin_WindowClosedHandler(panel);
        }
    }

    bool IsLessMinSize(IWindowPresenter3D panel)
    {
        var size = panel.View.Node.GetEstimateSize();
        var minSize = panel.View.MinimumSize;
        return size.x < minSize.x || size.y < minSize.y;
    }

    #endregion show_hide

    #region node_visibility

    /// <summary>
    /// Lazily yields the views of active presenters, skipping presenters without a view.
    /// </summary>
    IEnumerable<ui6.windows.IPanel3D_UI> ActiveWindows
    {
        get
        {
            foreach (var presenter in this.allPresenters)
            {
                if (IsPresenterActive(presenter) && presenter.View != null)
                {
                    yield return presenter.View;
                }
            }
        }
    }

    bool IsPresenterActive(IWindowPresenter presenter)
    {
        return presenter.IsActive;
    }

    /// <summary>
    /// Does nothing for a panel with no layout node.
    /// </summary>
    void ExpandPresenter(IWindowPresenter3D presenter)
    {
        var node = presenter.View.Node;
        if (node != null)
        {
            var size = presenter.View.PreferredSize;
            treeAPI.ExpandNode(node, size);
        }
    }

    void CloseUIForPresenter(IWindowPresenter3D presenter, bool removeFromLayout = false)
    {
        var node = presenter.View.Node;
        if (node != null)
        {
            if (removeFromLayout == true)
            {
                presenter.View.RectTransform.SetParent(view.hiddenPanelsHolder, false);
                treeAPI.RemoveNode(node);
            }
            else
            {
                treeAPI.HideNodeFor(presenter.View);
            }
        }
    }

    /// <summary>
    /// A panel with no node gets a new one, and a hidden node is shown again. A visible node is
    /// left as it is.
    /// </summary>
    void OpenUIForPresenter(IWindowPresenter presenter)
    {
        if (presenter.View.Node == null)
        {
            treeAPI.AddNodeFor(presenter.View);
        }
        else if (!presenter.View.Node.Visible)
        {
            treeAPI.ShowNodeFor(presenter.View);
        }
    }

    #endregion node_visibility

    #region IConsumer engine

    /// <summary>
    /// Every input item goes to queueAll, which holds the panel queue and the common hotkeys.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        if(queueAll != null)
        {
            queueAll.Consume(inputData);
        }
    }

    void IConsumer.Fill(Input2Log log)
    {
        this.queueAll.Fill(log);
    }

    /// <summary>
    /// The panel queue is registered first, wrapped with a condition that is always true, and the
    /// common hotkeys come second.
    /// </summary>
    void InitHotkeys()
    {
        this.queueAll.Register(new ConsumerWrapper(this.queuePanels, () => true));
        this.queueAll.Register(GetCommonHotkeys());
    }

    /// <summary>
    /// The switchback trigger is added only on platforms that support it. Each button gets a
    /// trigger whose tooltip comes from its StaticTooltip component. Plain M and LeftControl+M are
    /// told apart by the modifier list. Because Add is used, two entries for the same button would
    /// throw.
    /// </summary>
    IToggleConsumer GetCommonHotkeys()
    {
        List<TriggerData> l = new List<TriggerData>();

        l.Add(GetTrigger_Igloo());
        l.Add(Input2.GetTrigger_ESC_UnselectAll());
        l.Add(Input2.GetTrigger_HideUnhideSelected());

        if (Input2.IsSwitchbackPlatform)
            l.Add(Input2.GetTrigger_Swtchback());

        var hkToItemMap = new Dictionary<Button, HotKeyConfig>();

        hkToItemMap.Add(view.addMarker.GetAreaForHotKey(), Input2.createIssueConfig);
        hkToItemMap.Add(view.stampsBtn.GetAreaForHotKey(), Input2.createStampConfig);
        hkToItemMap.Add(this.view.rullerMode, new HotKeyConfig(KeyCode.M, new KeyCode[] {KeyCode.LeftControl}));
        hkToItemMap.Add(this.view.mapMode, new HotKeyConfig(KeyCode.M, new KeyCode[0]));
        hkToItemMap.Add(this.view.sectionCut, new HotKeyConfig(KeyCode.X, new KeyCode[] { KeyCode.LeftControl }));
        hkToItemMap.Add(this.view.video, new HotKeyConfig(KeyCode.T, new KeyCode[] { KeyCode.LeftControl }));
        hkToItemMap.Add(this.view.viewPointTreeToggleBtn.GetAreaForHotKey(), new HotKeyConfig(KeyCode.W, new KeyCode[] { KeyCode.LeftControl }));
        hkToItemMap.Add(this.view.selectionTreeToggleBtn.GetAreaForHotKey(), new HotKeyConfig(KeyCode.B, new KeyCode[] { KeyCode.LeftControl }));
        hkToItemMap.Add(this.view.rooms.GetAreaForHotKey(), new HotKeyConfig(KeyCode.R, new KeyCode[] { KeyCode.LeftControl }));

        foreach (var itemToHotKey in hkToItemMap)
        {
            l.Add(TriggerData.GenerateWithTooltip(itemToHotKey.Key, itemToHotKey.Key.GetComponent<StaticTooltip>(), itemToHotKey.Value));
        }

        return new TriggersContainer("Common", l);
    }

    TriggerData GetTrigger_Igloo()
    {
        var trigger = new HotKeyConfig(KeyCode.G, new KeyCode[] { KeyCode.LeftControl });
        return new TriggerData("Toggle Igloo", ToggleIgloo, trigger);
    }

    /// <summary>
    /// Acts only when the igloo controller exists and igloo mode is active; otherwise the hotkey
    /// does nothing.
    /// </summary>
    void ToggleIgloo()
    {
        var igloo = Singleton<ViewerIglooControllerBridge>.Instance;
        if(igloo != null && igloo.iglooModeIsActive == true)
        {
            igloo.SwitchIglooController();
        }
    }

    /// <summary>
    /// The root size refresh is deferred by one frame through a coroutine on the view, and only
    /// while the panels are visible.
    /// </summary>
    private void CollaborationAdminPanelVisibiltyChanged(bool value)
    {
        if (IsVisible)
            view.StartCoroutine(RefreshRootSizeAfterFrame());
    }

    /// <summary>
    /// yield return null resumes on the next frame. Visibility is checked again because the panels
    /// may have closed in between.
    /// </summary>
    private System.Collections.IEnumerator RefreshRootSizeAfterFrame()
    {
        yield return null;

        if (IsVisible)
            view.tree.RefreshRootSize();
    }

    #endregion IConsumer engine
}
