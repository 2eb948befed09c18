/*
 * Shows the entities selected in the scene as a table whose columns are the attributes of the
 * current properties preset and whose rows are built chunk by chunk as the list scrolls.
 * SelectionInspectorLoadedData receives the main scroll view and the scroll position and raises
 * add and remove requests. The add handler fetches property values for a chunk and spawns row
 * presenters into the chunks list the scroll view is linked to. A tree-model selection change
 * rebuilds every chunk, a post-selection change only re-marks loaded rows, and preset, project and
 * display-unit changes re-create columns or refill rows; flags defer that work while the window is
 * hidden. Header drags reorder and resize columns, with widths kept per attribute hash in
 * PlayerPrefs and orders per preset GUID in memory, while buttons, the context menu and hotkeys
 * turn the post-selection into stamps, issues, visual operations, CSV export or deselection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using input2;
using ui5;

/// <summary>
/// The presenter is also its own gesture handler: TryGetGestureHandler returns this instance, so
/// the pointer callbacks near the end of the class receive the window's input, while dropdown
/// gestures go to a separate blocker.
/// </summary>
public class SelectionInspector : BaseWindowPresenter<SelectionInspectorViewer>, IAdvancedGestureHandler, IGestureHandler {
    public const int VOP_ENTITIES_COUNT = 500;
    public const int MAX_MULTISTAMP_COUNT = 256;
    private const string SAVE_COLUMNS_WIDTH_KEY = "SelectionInspector_columns_width";
    /// <summary>
    /// Handed to SelectionInspectorLoadedData together with the main scroll view when that object
    /// is built in the constructor.
    /// </summary>
    private int maxLoadedDatasAtMoment = 40;
    /// <summary>
    /// Decides which parts of the selection are loaded: it raises the chunk add and remove requests
    /// handled below and supplies ChunkSize and SelectedCount, which are used for row indices and
    /// content height.
    /// </summary>
    private SelectionInspectorLoadedData loadedEntities;
    /// <summary>
    /// Shared by reference with the header builder through LinkColumnsList, so the header sees
    /// every in-place reorder, clear and add made to this list.
    /// </summary>
    private List<SelInspector.ColumnPresenter> columns = new List<SelInspector.ColumnPresenter>();
    /// <summary>
    /// Linked to the main scroll view and re-sorted by chunk Index after each add, so it stays in
    /// ascending Index order; each entry holds the row presenters spawned for one loaded chunk.
    /// </summary>
    private List<SelInspector.DataChunk<SelectionInspectorRowPresenter>> chunks = new List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>();
    /// <summary>
    /// Cached by ApplyPreset so that an alias-name change redraws the header only when a column
    /// shows the EvvirelNameAttrib attribute.
    /// </summary>
    private bool hasEvvirelNameAsColumn;
    /// <summary>
    /// Set when a preset refresh arrives while the window is hidden; SetVisible(true) then runs the
    /// deferred RefreshCurrentPreset.
    /// </summary>
    private bool needReloadPreset;
    /// <summary>
    /// Starts true so rows are refreshed for the current unit settings the first time the window is
    /// shown; a selection change clears it because every row is spawned again anyway.
    /// </summary>
    private bool needRefreshDisplayUnits = true;
    /// <summary>
    /// The preset chosen in the controller, even when its attribute list is empty and the default
    /// preset's columns are shown instead; it is used for the name label and by HasValueForRefresh.
    /// </summary>
    private PropertiesPresetData currentPreset;
    private SelectionInspector.ColumnsWidthDict columnWidthDict;
    /// <summary>
    /// Remembers a column order per preset GUID after the user reorders the columns of a preset
    /// this window cannot manage, so re-applying that preset restores the order.
    /// </summary>
    private SelectionInspector.ColumnsOrderPresetBuilder orderBuilder;
    private PropsHelper.DropdownGestureBlocker dropdownGestureBlocker;
    private List<AppProfiler.DropdownOptions> contextMenuOptions = new List<AppProfiler.DropdownOptions>();
    private List<AppProfiler.DropdownOptions> presetList;
    private PresetEditorController.Connector presetEditorConnector;
    private DragAndDropHelper dragAndDropHelper;
    private List<TriggerData> triggers;
    private SelInspector.SelectionComponent selectionComponent;
    /// <summary>
    /// Entity last focused, together with its row presenter when that row was loaded; the entity
    /// part lets rows spawned later recognise that they are focused.
    /// </summary>
    private SelectionInspector.PresenterAndEntityWrapper? focusedElement;
    private UpDownArrowsConsumer verticalArrowsConsumer;
    /// <summary>
    /// Null whenever SceneBuilder.Instance is null; callers that dereference it directly require a
    /// loaded scene.
    /// </summary>
    public static SceneBuilder.ITreeModel treeModel {
        get {
            return SceneBuilder.Instance?.TreeModel;
        }
    }
    public bool IsActive {
        get {
            return viewer.IsVisible;
        }
    }
    public static SelectionInspector Instance {
        get {
            return aux.LSingleton<SelectionInspector>.Instance;
        }
    }
    private AllTrueProps canCreateIssueOrStamp;
    private PropertiesPresetController presetController {
        get {
            return PropertiesPresetController.Instance;
        }
    }
    /// <summary>
    /// Raised with the post-selection strategy, and only after ExecutePostSelectionActionOrShowMsg
    /// has accepted it.
    /// </summary>
    public event Action<HelperV5.IPostSelectionCountStrategy>? OnCreateIssueRequested;
    public event Action<HelperV5.IPostSelectionCountStrategy>? OnCreateStampRequested;
    public event Action? ExportToCSVRequested;
    public event Action<ralveto.Project.Props5.EntityID>? OnShowEntityInObjectsTreeRequested;
    private SelectionInspectorViewer viewer {
        get {
            return aux.Singleton<SelectionInspectorViewer>.Instance;
        }
    }
    /// <summary>
    /// True while the collapsed placeholder is active; IsConsume then reports the pointer as not
    /// consumed for every gesture.
    /// </summary>
    private bool isWindowCollapsed {
        get {
            return view.layoutElement.collapsedContent.activeSelf;
        }
    }
    /// <summary>
    /// Wiring order matters: the width dictionary is loaded before any column can read widths, the
    /// columns list is linked before the first preset is applied, and the selection flags are
    /// combined before their handlers set button states.
    /// </summary>
    public SelectionInspector() : base(aux.Singleton<SelectionInspectorViewer>.Instance) {
        presetEditorConnector = new PresetEditorController.Connector("Selection Inspector");
        viewer.Event_OnApplicationQuit += OnApplicationQuit;
        viewer.Event_OnApplicationPause += OnApplicationPause;
        viewer.Event_OnLateUpdate += this.LateUpdate;
        presetList = new List<AppProfiler.DropdownOptions>();
        // Groups the preset, context and transparency dropdowns into the gesture blocker that
        // TryGetGestureBlockerHandler and GetGestureBlocker return.
        dropdownGestureBlocker = new PropsHelper.DropdownGestureBlocker(new AppProfiler.Dropdown?[] { viewer.selectPresetDropdown, viewer.ContextMenuDropdown, viewer.contextMenuTransparency });
        columnWidthDict = new SelectionInspector.ColumnsWidthDict();
        columnWidthDict.Load();
        orderBuilder = new SelectionInspector.ColumnsOrderPresetBuilder();
        selectionComponent = new SelInspector.SelectionComponent(viewer.UnselectAllBtn);
        selectionComponent.OnScrollToElementRequested += Selection_OnScrollToElementRequested;
        loadedEntities = new SelectionInspectorLoadedData(maxLoadedDatasAtMoment, viewer.mainScrollView);
        loadedEntities.OnAddChunkRequsted += LoadedData_OnAddChunkRequestHandler;
        loadedEntities.OnRemoveChunkRequested += LoadedData_OnRemoveChunkRequestHandler;
        SceneBuilder.OnChangedVisualState += TreeModel_VisualStateChangeHandler;
        SceneBuilder.OnChangedAliasEvvirelName += SceneBuilder_OnChangedAliasNameHandler;
        viewer.ColumnBuilder.OnChangeHeaderPosition += MainHeader_ChangeHeadPositionHandler;
        viewer.ColumnBuilder.LinkColumnsList(columns);
        viewer.ContextMenuBtn.BeforeOpening += Viewer_ContextMenuBtnClickHandler;
        viewer.CreateMultipleStampsBtn.onClick.AddListener(HandleCreateMultipleStampsBtnClicked);
        viewer.CreateStampBtn.onClick.AddListener(HandleCreateStampBtnClicked);
        // On tablets the CSV export button is hidden and gets no click listener, so this class
        // never raises ExportToCSVRequested there.
        if (GlobalObservers.Is_Tablet.Value) {
            viewer.ExportToCSVBtn.gameObject.SetActive(false);
        } else {
            viewer.ExportToCSVBtn.gameObject.SetActive(true);
            viewer.ExportToCSVBtn.onClick.AddListener(HandleExportToCSVBtnClicked);
        }
        // OnCurrentPresetChanged passes true, which drops the remembered column order for the
        // current preset; OnPresetSelected passes false and keeps it.
        presetController.OnCurrentPresetChanged += delegate () {
            ChangePreset_Handler(true);
        };
        presetController.OnPresetSelected += delegate () {
            ChangePreset_Handler(false);
        };
        // While the window is not visible this only sets needReloadPreset, and the columns are
        // then built on the first SetVisible(true).
        RefreshCurrentPreset();
        viewer.OnEditPresetClicked += EditPreset_ClickHandler;
        viewer.OnClickNowhere += Viewer_ClickNowhereHandler;
        viewer.mainScrollView.LinkList(chunks);
        viewer.selectPresetButton.BeforeOpening += SelectPreset_ClickHanlder;
        LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
        InitDisplaySettings();
        GlobalObservers.hasAny3dObjectSelected.SetHandlerAndRefresh(HandleHasSelectedObjectsChanged);
        // Built from both the selected and post-selected flags; its value sets whether the
        // context-menu button is interactable, and it also feeds canCreateIssueOrStamp below.
        AllTrueProps handleTrigger = new AllTrueProps(new IGetEventedProperty<bool>[] {
            GlobalObservers.hasAny3dObjectSelected,
            GlobalObservers.hasAny3dObjectPostSelected
        });
        handleTrigger.SetHandlerAndRefresh(HandleHasSelectedAndPostSelectedChanged);
        // Adds createIssueInteractableFlags to the combined selection flags. The same value drives
        // both stamp buttons here and is also passed to the stamp and issue entries built in
        // RefreshContextMenu.
        canCreateIssueOrStamp = new AllTrueProps(new IGetEventedProperty<bool>[] {
            handleTrigger,
            GlobalObservers.createIssueInteractableFlags
        });
        canCreateIssueOrStamp.SetHandlerAndRefresh(HandleCanCreateMultiStamps);
        canCreateIssueOrStamp.SetHandlerAndRefresh(HandleCanCreateStamp);
        // Shows the zero-item caption until the first selection change reports real counts.
        RefreshItemsSelectedText(0, 0);
        dragAndDropHelper = new DragAndDropHelper(DragStartHandled, EndDragHandler);
        InitHotkeys();
    }
    /// <summary>
    /// Scrolls as little as needed to bring a row into view, and only the row's top edge is tested.
    /// With 30-pixel rows and a 300-pixel viewport, index 20 has a top of 600. From offset 0 the
    /// view bottom is 299, so the offset becomes 600 - (300 - 30) = 330 and the row sits at the
    /// bottom. A row above the viewport is aligned to the top instead, and a row already inside
    /// leaves the scroll untouched.
    /// </summary>
    private void Selection_OnScrollToElementRequested(int index) {
        float topOffset = (float)index * HelperV5.UIElementHeight;
        float contentTopOffset = viewer.LinkedScrolls.GetContentTopOffset();
        float viewBottom = viewer.LinkedScrolls.GetContentTopOffset() + viewer.LinkedScrolls.mainScroll.viewport.rect.height - 1f;
        if (contentTopOffset >= topOffset) {
            RestoreScrollPos(topOffset);
            return;
        }
        if (viewBottom <= topOffset) {
            topOffset -= viewer.LinkedScrolls.mainScroll.viewport.rect.height - HelperV5.UIElementHeight;
            RestoreScrollPos(topOffset);
        }
    }
    /// <summary>
    /// Takes an offset from the content top, the same measure GetContentTopOffset returns.
    /// </summary>
    public void RestoreScrollPos(float scrollPos) {
        viewer.LinkedScrolls.SetContentTopOffset(scrollPos);
    }
    /// <summary>
    /// The context-menu and button paths run the same multi-stamp creation and differ only in the
    /// statistic they record; the logged count is read after creation.
    /// </summary>
    private void HandleCreateMultipleStampsDropdownClicked() {
        CreateMultipleStamps();
        Statistics.AddStat(vim.StatActionType.SelectionInspector_CreateMultipleStampsFromContextMenu, "selectedCount", treeModel.CountPostSelected.ToString());
    }
    private void HandleCreateMultipleStampsBtnClicked() {
        CreateMultipleStamps();
        Statistics.AddStat(vim.StatActionType.SelectionInspector_CreateMultipleStamps, "selectedCount", treeModel.CountPostSelected.ToString());
    }
    private void CreateMultipleStamps() {
        MultiStampingHelper.HandleCreateMultipleStampsBtnClicked((MultiStampingHelper.ISelectionDataProvider)new MultiStampingHelper.PostSelectionStampsDataProvider());
    }
    private void HandleCanCreateMultiStamps(bool value) {
        this.viewer.CreateMultipleStampsBtn.interactable = value;
    }
    private void HandleCanCreateStamp(bool value) {
        this.viewer.CreateStampBtn.interactable = value;
    }
    private void HandleHasSelectedAndPostSelectedChanged(bool value) {
        this.viewer.ContextMenuBtn.interactable = value;
    }
    private void HandleHasSelectedObjectsChanged(bool hasSelected) {
        this.viewer.ExportToCSVBtn.interactable = hasSelected;
    }
    /// <summary>
    /// Widths are written on quit and when the app pauses, but not on resume; Save itself writes
    /// nothing unless a width has changed.
    /// </summary>
    private void OnApplicationQuit() {
        if (this.columnWidthDict != null) {
            this.columnWidthDict.Save();
        }
    }
    private void OnApplicationPause(bool pause) {
        if (!(pause && this.columnWidthDict != null)) {
            return;
        }
        this.columnWidthDict.Save();
    }
    /// <summary>
    /// Does per-frame work only while the window is visible: every loaded row is ticked first, then
    /// the drag helper and the loaded-data tracker.
    /// </summary>
    private void LateUpdate() {
        if (this.IsActive) {
            using (List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>.Enumerator enumerator = this.chunks.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    using (List<SelectionInspectorRowPresenter>.Enumerator enumerator2 = enumerator.Current.Datas.GetEnumerator()) {
                        while (enumerator2.MoveNext()) {
                            SelectionInspectorRowPresenter current2 = enumerator2.Current;
                            current2.Tick();
                        }
                    }
                }
            }
            this.dragAndDropHelper.Tick();
            this.loadedEntities.Tick();
        }
    }
    public override void RefreshCanvasHack() {
        base.view.layoutElement.RefreshCanvasHack();
    }
    /// <summary>
    /// Both the closed state and the visible-but-deactivated state hide the table; only the
    /// visible-active state shows it, and that shown state is what IsActive reads back from the
    /// viewer.
    /// </summary>
    protected override void EnterClosedState() {
        base.EnterClosedState();
        this.Close();
    }
    protected override void EnterVisibleDeactivatedState() {
        base.EnterVisibleDeactivatedState();
        this.Close();
    }
    protected override void EnterVisibleActiveState() {
        base.EnterVisibleActiveState();
        this.Show();
    }
    private void Show() {
        this.SetVisible(true);
    }
    private void Close() {
        this.SetVisible(false);
    }
    protected override IAdvancedGestureHandler TryGetGestureHandler() {
        return this;
    }
    public override IGestureHandler TryGetGestureBlockerHandler() {
        return SelectionInspector.Instance.GetGestureBlocker();
    }
    /// <summary>
    /// Rebuilds the menu entries right before the dropdown opens, so their enabled values reflect
    /// the current selection.
    /// </summary>
    private void Viewer_ContextMenuBtnClickHandler() {
        this.RefreshContextMenu();
        this.Interact();
    }
    /// <summary>
    /// newIndex is treated as a slot counted while the dragged column is still in place, so moving
    /// right needs one less after removal. For A B C D, dragging A (0) to slot 3 becomes index 2,
    /// giving B C A D.
    /// </summary>
    private void MainHeader_ChangeHeadPositionHandler(int oldIndex, int newIndex) {
        SelInspector.ColumnPresenter columnPresenter = this.columns[oldIndex];
        if (newIndex > oldIndex) {
            newIndex--;
        }
        this.columns.RemoveAt(oldIndex);
        this.columns.Insert(newIndex, columnPresenter);
        // When the preset can be managed, the new order is written into it and the method returns;
        // this branch neither redraws the header nor notifies rows.
        if (this.presetController.CanManageCurrentPreset) {
            this.RefreshOrderInCurrentPreset();
            return;
        }
        // For a preset that cannot be managed, the header and every loaded row are updated here,
        // and the order is stored under the preset GUID so that RebuildOrder restores it on the
        // next ApplyPreset.
        this.viewer.ColumnBuilder.RedrawColumns();
        using (var enumerator = this.chunks.GetEnumerator()) {
            while (enumerator.MoveNext()) {
                using (List<SelectionInspectorRowPresenter>.Enumerator enumerator2 = enumerator.Current.Datas.GetEnumerator()) {
                    while (enumerator2.MoveNext()) {
                        SelectionInspectorRowPresenter current = enumerator2.Current;
                        current.PropsOrderChangedHandler();
                    }
                }
            }
        }
        this.orderBuilder.ApplyColumnsOrderPreset(this.currentPreset, this.columns);
    }
    /// <summary>
    /// Replaces the attribute list of the controller's current preset with the columns in their
    /// present order, then hands that single preset to TryUpdatePresets.
    /// </summary>
    private void RefreshOrderInCurrentPreset() {
        PropertiesPresetData curPreset = this.presetController.CurrentPreset; curPreset.attribs.Clear();
        foreach (SelInspector.ColumnPresenter presenter in this.columns) {
            curPreset.attribs.Add(new vim.FavoriteAttrib.Attrib(presenter.attrib));
        }
        this.presetController.TryUpdatePresets(new List<PropertiesPresetData>{ curPreset });
    }
    private void Viewer_ClickNowhereHandler() {
        this.selectionComponent.ClearSelection();
        this.Interact();
    }
    /// <summary>
    /// A non-null project resets the highlight, the remembered orders and the caption, and it
    /// re-applies the preset even while the window is hidden. A null project only releases rows and
    /// drops the tracker's chunks. The pivot is refreshed in both cases.
    /// </summary>
    private void LoadedProject_OnProjectWasChanged(ralveto.Project from, ralveto.Project to) {
        bool hasValue = !(to is null);
        if (hasValue) {
            this.selectionComponent.ClearSelection();
            this.orderBuilder.Clear();
            this.RefreshCurrentPreset(true);
            this.RefreshItemsSelectedText(0, 0);
        } else {
            this.ClearChunks();
            this.loadedEntities.ClearChunks();
        }
        this.selectionComponent.RefreshPivot();
    }
    private void FocusOnElement(SelectionInspectorRowPresenter row) {
        if (row == null) {
            return;
        }
        FocusOnEntity(row.GetEntity(), row);
    }
    /// <summary>
    /// row is null when the entity's chunk is not loaded, as from KeyEnterHandler. The wrapper
    /// still keeps the entity, so SpawnNewPresenter can mark the row focused once it appears.
    /// </summary>
    private void FocusOnEntity(ralveto.Project.Props5.EntityID entity, SelectionInspectorRowPresenter row) {
        // Clears the focus mark on the previous row; its Presenter may itself be null.
        if (this.focusedElement != null) {
            this.focusedElement.Value.Presenter?.SetIsFocused(false);
        }
        HelperV5.FocusOnElement(entity);
        this.focusedElement = new SelectionInspector.PresenterAndEntityWrapper(row, entity);
        if (row != null) {
            row.SetIsFocused(true);
        }
        this.OnShowEntityInObjectsTreeRequested?.Invoke(entity);
        Statistics.AddStat(vim.StatActionType.SelectionInspector_FocusOnElement, null);
    }
    /// <summary>
    /// Compares entity ids, so a row rebuilt for the same entity still counts as focused.
    /// </summary>
    private bool IsEntityFocused(ralveto.Project.Props5.EntityID entity) {
        bool result;
        if (! this.focusedElement.HasValue) {
            result = false;
        } else {
            ralveto.Project.Props5.EntityID value = this.focusedElement.Value.Entity;
            result = entity.Equals(value);
        }
        return result;
    }
    /// <summary>
    /// Collects every post-selected entity and passes the list to the switchback helper; nothing
    /// happens without a tree model.
    /// </summary>
    private void SwitchbackForPostSelected() {
        List<ralveto.Project.Props5.EntityID> list = new List<ralveto.Project.Props5.EntityID>();
        if (SelectionInspector.treeModel != null) {
            SelectionInspector.treeModel.GetAllPostSelected(list);
            SwitchbackHelper.SwitchbackCurrentViewOrMessage(list, vim.StatActionType.SelectionInspector_Switchback);
        }
    }
    /// <summary>
    /// Entries are rebuilt from scratch each time. Remove, stamp, multi-stamp and issue come first,
    /// the switchback entry is added only on standalone PC, and the visual options appended by
    /// AppearanceProfilerFilterData follow with CM_ApplyVisualOperation as their callback.
    /// </summary>
    private void RefreshContextMenu() {
        this.contextMenuOptions.Clear();
        this.contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SelectionInspector_RemoveFromSelection, null, null, CM_RemoveFromSelection));
        // canCreateIssueOrStamp.Value is read while the menu is built and passed to each of the
        // next three entries.
        this.contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SelectionInspector_CreateStamp, null, null, HandleCreateStampDropdownClicked,0,
            canCreateIssueOrStamp.Value));
        this.contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SelectionInspector_CreateMultipeStamp, null, null, HandleCreateMultipleStampsDropdownClicked,0,
            canCreateIssueOrStamp.Value));
        this.contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SelectionInspector_CreateIssue, null, null, HandleCreateIssueBtnClicked, 0,
            canCreateIssueOrStamp.Value));
        if (GlobalObservers.IsPC_Standalone.Value) {
            this.contextMenuOptions.Add(new AppProfiler.DropdownOptions(SwitchbackHelper.GetSwitchbackCaption(), null, null, SwitchbackForPostSelected));
        }
        aux.LSingleton<AppearanceProfilerFilterData>.Instance.BuildVisualOptionsList(this.contextMenuOptions, CM_ApplyVisualOperation, 1, false);
        this.viewer.ContextMenuDropdown.SetOptions(this.contextMenuOptions);
        this.Interact();
    }
    /// <summary>
    /// Color and Transparent first open a follow-up picker. Isolate-in-transparency uses its
    /// default data, and every other operation is created without parameters.
    /// </summary>
    private void CM_ApplyVisualOperation(SceneBuilder.VisualOperationEnum op) {
        if (op == SceneBuilder.VisualOperationEnum.Color) {
            CM_ApplyColorOperation(); return;
        }
        if (op == SceneBuilder.VisualOperationEnum.Transparent) {
            ContextMenu_OnMakeTransparent(); return;
        }
        if (op == SceneBuilder.VisualOperationEnum.IsolateInTransparency) {
            this.TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.DefaultIsolateInTransparency()); return;
        }
        TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(op));
    }
    private void ContextMenu_OnMakeTransparent() {
        AppProfiler.Dropdown transparencyDropdown = viewer.contextMenuTransparency;
        List<AppProfiler.DropdownOptions> transparentOptions = TransparencyV5.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparency);
        transparencyDropdown.SetOptions(transparentOptions);
        // The transparency list opens next to the context-menu item that was clicked when one is
        // recorded; otherwise it opens at the mouse.
        RectTransform clickedElement = viewer.ContextMenuDropdown.LastClickedElement;
        if (clickedElement != null) {
            transparencyDropdown.OpenByRectWithoutOffsets(clickedElement.transform as RectTransform);
            return;
        }
        transparencyDropdown.OpenByMouse();
    }
    private void HandleResetTransparency() {
        TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetTransparency));
    }
    private void HandleTransparencyPicked(TransparencyV5.Level level) {
        TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateTransparency(level));
    }
    /// <summary>
    /// The picker gets three callbacks: the first does nothing, the second queues a ResetColor
    /// operation, and the third applies the chosen colour.
    /// </summary>
    private void CM_ApplyColorOperation() {
        Action act1 = () => {
        };
        Action act2 = () => {
            TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetColor));
        };
        Action<Color32> colorPicked = delegate (Color32 color) {
            TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateColor(color));
        };
        ColorPickerScreen.Instance.OpenWithLastUsedColor(act1, act2, colorPicked);
    }
    /// <summary>
    /// The selection and the list of differing items are captured before the action runs. The extra
    /// task handed to the blocker UI calls RestoreSelectionAndPostSelection_WithBlockUI with them,
    /// or returns null when no selection was captured. The second selection from
    /// GetPostSelectionStrategyDiff is discarded.
    /// </summary>
    private void TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData op) {
        Statistics.AddVisualOPStat(vim.StatActionType.SelectionInspector_VisualOperation, op.op);
        HelperV5.IPostSelectionCountStrategy strategy= HelperV5.GetPostSelectionCountStrategy();
        SceneBuilder.SmartSelection selection;
        SceneBuilder.SmartSelection _;
        List<ralveto.Project.Props5.EntityID> diffItems;

        strategy.GetPostSelectionStrategyDiff(out selection, out _, out diffItems);
        ExecutePostSelectionActionOrShowMsg(strategy, delegate (NN<SceneBuilder.SmartSelection> sel) {
            Func<System.Threading.Tasks.Task>? extraTaskInBlockerUI=delegate(){
                NN<SceneBuilder.SmartSelection>? inSelection=GeneralHelper.CreateNN<SceneBuilder.SmartSelection>(selection);
                       return (inSelection != null) ? strategy.RestoreSelectionAndPostSelection_WithBlockUI(inSelection.Value, diffItems) : null;
                   };
            ApplyVisualOperation_WithBlockerUI(sel, op, extraTaskInBlockerUI);
        });
    }
    private void HandleCreateStampDropdownClicked() {
        CreateStamp();
        Statistics.AddStat(vim.StatActionType.SelectionInspector_CreateStampFromContextMenu, "selectedCount", treeModel.CountPostSelected.ToString());
    }
    private void HandleCreateStampBtnClicked() {
        CreateStamp();
        Statistics.AddStat(vim.StatActionType.SelectionInspector_CreateStamp, "selectedCount", treeModel.CountPostSelected.ToString());
    }
    /// <summary>
    /// The current scroll offset is stored on the strategy before the event is raised, so
    /// subscribers receive it with the post-selection. They get the strategy, not the selection
    /// passed to the delegate.
    /// </summary>
    private void CreateStamp() {
        HelperV5.IPostSelectionCountStrategy strategy = HelperV5.GetPostSelectionCountStrategy();
        strategy.SelectionInspectorScrollPos = viewer.LinkedScrolls.GetContentTopOffset();
        ExecutePostSelectionActionOrShowMsg(strategy, delegate (NN<SceneBuilder.SmartSelection> sel) {
            OnCreateStampRequested?.Invoke(strategy);
        });
    }
    /// <summary>
    /// The event is raised first. The logged count falls back to the selected count when nothing is
    /// post-selected: 12 selected with 0 post-selected logs 12, and with 3 post-selected it logs 3.
    /// </summary>
    private void HandleExportToCSVBtnClicked() {
        ExportToCSVRequested?.Invoke();
        int count = 0;
        if (treeModel.CountPostSelected == 0) {
            count = treeModel.CountSelected;
        } else {
            count = treeModel.CountPostSelected;
        }
        Statistics.AddStat(vim.StatActionType.SelectionInspector_ExportToCSV, "selectedCount", count.ToString());
    }
    /// <summary>
    /// Follows the same flow as CreateStamp but raises OnCreateIssueRequested; the statistic is
    /// recorded whether or not the action ran.
    /// </summary>
    private void HandleCreateIssueBtnClicked() {
        HelperV5.IPostSelectionCountStrategy strategy = HelperV5.GetPostSelectionCountStrategy();
        strategy.SelectionInspectorScrollPos = viewer.LinkedScrolls.GetContentTopOffset();
        ExecutePostSelectionActionOrShowMsg(strategy, delegate (NN<SceneBuilder.SmartSelection> sel) {
            OnCreateIssueRequested?.Invoke(strategy);
        });
        Statistics.AddStat(vim.StatActionType.SelectionInspector_CreateIssue, null);
    }
    /// <summary>
    /// Guards every post-selection action. A custom post-selection that is too large shows a
    /// warning and stops, and a null post-selection skips act without any message.
    /// </summary>
    private void ExecutePostSelectionActionOrShowMsg(HelperV5.IPostSelectionCountStrategy strategy, Action<NN<SceneBuilder.SmartSelection>> act) {
        if (strategy.IsTooManyCustomPostSelected()) {
            MessageBoxPopup.Instance.ShowWarning(UserText.SelectionInspector_LargeCustomSelectionMsg);
            return;
        }
        SceneBuilder.SmartSelection? tryGetPostSelection = strategy.TryGetPostSelection();
        if (tryGetPostSelection != null) {
            act(GeneralHelper.CreateNN<SceneBuilder.SmartSelection>(tryGetPostSelection).Value!);
        }
    }
    /// <summary>
    /// Wraps the single operation in a list and passes clearOtherVisualOps as true, together with
    /// the optional extra task.
    /// </summary>
    private void ApplyVisualOperation_WithBlockerUI(NN<SceneBuilder.SmartSelection> smartSelection, SceneBuilder.VisualOpData op,Func<System.Threading.Tasks.Task>? extraTaskInBlockerUI) {
        SceneBuilder.VisualOperation visualOp = SceneBuilder.VisualOperation.SafeCreate(smartSelection.nn, op);
        List<SceneBuilder.VisualOperation> list = new List<SceneBuilder.VisualOperation> { visualOp };
        bool clearOtherVisualOps = true;
        HelperV5.AddVisualOperationsAsync_WithBlockerUI(list, clearOtherVisualOps,extraTaskInBlockerUI);
    }
    private void CM_RemoveFromSelection() {
        RemovePostSelectedFromSelectedEntities();
        Statistics.AddStat(vim.StatActionType.SelectionInspector_RemoveFromSelection, null);
    }
    /// <summary>
    /// When the selection component's count equals the tree model's selected count, the whole
    /// selection is cleared; otherwise only post-selected entities are deselected. A count of 10
    /// against 10 selected clears everything, while a count of 3 takes the second branch.
    /// </summary>
    private void RemovePostSelectedFromSelectedEntities() {
        int count = selectionComponent.Count;
        bool hasRemovedUnselected = count == treeModel.CountSelected;
        if (hasRemovedUnselected) {
            treeModel.UnSelectedAll();
        } else {
            treeModel.DeselectPostSelectedInSelected();
        }
    }
    /// <summary>
    /// Reads both counts once and feeds them to the caption and to the unselect-all button, so both
    /// show the same numbers.
    /// </summary>
    private void OnChangePostSelection() {
        int postSelected = treeModel.CountPostSelected;
        int selected = treeModel.CountSelected;
        RefreshItemsSelectedText(selected, postSelected);
        UpdateUncheckAllBtn(selected, postSelected);
    }
    /// <summary>
    /// With nothing post-selected the caption shows the selected total through XItemsFormat;
    /// otherwise SelectedOf gets the post-selected count first, for example 3 then 12.
    /// </summary>
    private void RefreshItemsSelectedText(int selected, int postSelected) {
        string text = "";
        if (postSelected == 0) {
            text = string.Format(UserText.XItemsFormat, selected);
        } else {
            text = string.Format(UserText.SelectedOf, postSelected, selected);
        }
        this.viewer.ItemsSelectedText.text = text;
    }
    /// <summary>
    /// None when nothing is post-selected, All when post-selected equals selected, Partial
    /// otherwise: 0/12 gives None, 12/12 gives All and 3/12 gives Partial. The button gets the
    /// value cast to int, and the component gets the enum.
    /// </summary>
    private void UpdateUncheckAllBtn(int selected, int postSelected) {
        SelInspector.EUnselectAllState state = SelInspector.EUnselectAllState.None;
        if (postSelected > 0) {
            state = (postSelected == selected) ? SelInspector.EUnselectAllState.All : SelInspector.EUnselectAllState.Partial;
        }
        this.viewer.UnselectAllBtn.SetState((int)state);
        this.selectionComponent.SetUnselectAllState(state);
    }
    /// <summary>
    /// Options are rebuilt each time the dropdown opens; the callback passed along only records a
    /// statistic.
    /// </summary>
    private void SelectPreset_ClickHanlder() {
        presetList.Clear();
        PropsHelper.PresetDropdown.BuildPresetList(presetList, () => Statistics.AddStat(vim.StatActionType.SelectionInspector_SelectPreset, null));
        viewer.selectPresetDropdown.SetOptions(presetList);
        this.Interact();
    }
    private void EditPreset_ClickHandler() {
        PresetEditorPresenter.Instance.Open(presetEditorConnector);
    }
    /// <summary>
    /// The remembered order is dropped before the refresh, so ApplyPreset finds no stored order for
    /// that GUID and keeps the preset's own attribute order.
    /// </summary>
    private void ChangePreset_Handler(bool changeOrder) {
        bool needRemove= changeOrder;
        if (needRemove) {
            this.orderBuilder.RemovePreset(this.presetController.CurrentPreset.GUID);
        }
        this.RefreshCurrentPreset();
    }
    /// <summary>
    /// A hidden window only marks the preset for reload, unless runInInactive is true as on a
    /// project change. A preset with no attributes falls back to the default preset's columns,
    /// while currentPreset still holds the selected one. Afterwards every loaded chunk is refilled
    /// with the new attribute list.
    /// </summary>
    private void RefreshCurrentPreset(bool runInInactive  =false) {
        if (! runInInactive && ! this.IsActive) {
            this.needReloadPreset = true;
            return;
        }
        this.currentPreset = PropertiesPresetController.Instance.CurrentPreset;
        base.view.IconIsCurrentPresetShared.SetActive(this.presetController.CurrentPreset.IsShared);
        this.RefreshPresetName();
        this.needReloadPreset = false;
        if (this.currentPreset.attribs.Count == 0) {
            this.ApplyPreset(this.presetController.DefaultPreset);
        } else {
            this.ApplyPreset(this.currentPreset);
        }
        List<ralveto.db.AttribBase> attribs = new List<ralveto.db.AttribBase>();
        foreach (SelInspector.ColumnPresenter presenter in this.columns) {
            attribs.Add(presenter.attrib);
        }
        foreach (SelInspector.DataChunk<SelectionInspectorRowPresenter> current in this.chunks) {
            this.FillChunkWithNewAttribs(current, attribs);
        }
    }
    /// <summary>
    /// Old column presenters are released before new ones are created. The first attribute reuses
    /// the fixed main header element, and each further attribute spawns a header from pfColumn
    /// under additionalHeadersParent. RebuildOrder applies any remembered order before the header
    /// is redrawn.
    /// </summary>
    private void ApplyPreset(PropertiesPresetData preset) {
        this.columns.ForEach(delegate (SelInspector.ColumnPresenter c) {
            c.Release();
        });
        this.columns.Clear();
        int columnIndex = 0;
        foreach (vim.FavoriteAttrib.Attrib attrib in preset.attribs) {
            this.columns.Add(SpawnColumn(attrib.Get(), (columnIndex == 0) ? this.viewer.ColumnBuilder.mainColumn : this.viewer.ColumnBuilder.pfColumn.Spawn(this.viewer.ColumnBuilder.additionalHeadersParent)));
            columnIndex++;
        }
        hasEvvirelNameAsColumn = HasEvvirelNameAsColumn();
        orderBuilder.RebuildOrder(preset, columns);
        this.RebuildColumns();
    }
    /// <summary>
    /// Column events capture the presenter itself, so each handler gets the exact column that
    /// fired.
    /// </summary>
    private SelInspector.ColumnPresenter SpawnColumn(ralveto.db.AttribBase attrib, SelectionInspectorElementHeaderColumn element) {
        SelInspector.ColumnPresenter presenter = new SelInspector.ColumnPresenter(attrib, this.columnWidthDict, element);
        presenter.OnClick += delegate () {
            this.Column_ClickHandler(presenter);
        };
        presenter.OnWidthChanged += delegate () {
            this.Column_ChangeWidthHandler(presenter);
        };
        return presenter;
    }
    /// <summary>
    /// Builds an equals condition on the clicked column's category, property and value type and
    /// opens the filter popup with it. When entities are post-selected, values are awaited for the
    /// batch requested with arguments 0 and 20. The first property of each item is added once,
    /// compared by Hash, and items without properties add nothing. With nothing post-selected the
    /// value list stays empty.
    /// </summary>
    private async void Column_ClickHandler(SelInspector.ColumnPresenter column) {
        ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags = 0;
        ralveto.Project.Props5.Search.PropertyCondition.NameType category = column.attrib.CategoryAsNameType;
        ralveto.Project.Props5.Search.PropertyCondition.NameType property = column.attrib.PropertyAsNameType;
        ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum data = column.attrib.ValueTypeAsDataTypeEnum;
        ralveto.Project.Props5.Search.PropertyCondition.TestEnum operation = ralveto.Project.Props5.Search.PropertyCondition.TestEnum.equals;
        List<ralveto.Project.Props5.Value> values = new List<ralveto.Project.Props5.Value>();
        if (treeModel.CountPostSelected > 0) {
            List<ralveto.Project.Props5.EntityID> cach = new List<ralveto.Project.Props5.EntityID>();
            treeModel.GetPostSelected(cach, 0, 20);
            SceneBuilder.TreeModelResultQuickAttribValues valuesByPostSelected=await treeModel.GetQuickAttribValuesAsync(cach, new List<ralveto.db.AttribBase>{column.attrib});
            valuesByPostSelected.Items.ForEach((SceneBuilder.TreeModelResultQuickAttribValues.Item item) => {
                if (item.Props.Count > 0) {
                    ralveto.Project.Props5.Value value = item.Props[0].Value;
                    if (values.Find((ralveto.Project.Props5.Value v) => v.Hash == value.Hash) == null) {
                        values.Add(value);
                    }
                }
            });
        }
        ralveto.Project.Props5.Search.PropertyCondition.DataType dataType = new ralveto.Project.Props5.Search.PropertyCondition.DataType(data, values);
        ralveto.Project.Props5.Search.PropertyCondition condition = new ralveto.Project.Props5.Search.PropertyCondition(flags, category, property, dataType, operation);
        SelInspector.FilterByColumnPopup.Instance.Open(condition);
    }
    /// <summary>
    /// The width is stored per attribute hash first. Rows are updated only when the header reports
    /// a dragged column index above 0, and they receive that index minus one: a dragged index of 3
    /// resizes row column 2, while index 0 changes no row cells here.
    /// </summary>
    private void Column_ChangeWidthHandler(SelInspector.ColumnPresenter presenter) {
        this.columnWidthDict.SetWidth(presenter.attrib, presenter.Width);
        int draggedColumnIndex = this.viewer.ColumnBuilder.DraggedColumnIndex;
        if (draggedColumnIndex > 0) {
            using (List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>.Enumerator enumerator = this.chunks.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    using (List<SelectionInspectorRowPresenter>.Enumerator enumerator2 = enumerator.Current.Datas.GetEnumerator()) {
                        while (enumerator2.MoveNext()) {
                            SelectionInspectorRowPresenter current2 = enumerator2.Current;
                            current2.SetColumnWidth(draggedColumnIndex - 1, presenter.Width);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Compares attribute hashes, not attribute objects, against EvvirelNameAttrib.
    /// </summary>
    private bool HasEvvirelNameAsColumn() {
        long hash = ralveto.db.EntityAttributes.EvvirelNameAttrib.Hash;
        foreach (SelInspector.ColumnPresenter presenter in this.columns) {
            if (presenter.attrib.Hash.Equals(hash)) {
                return true;
            }
        }
        return false;
    }
    private void RebuildColumns() {
        this.viewer.ColumnBuilder.RedrawColumns();
    }
    private void RefreshPresetName() {
        if (this.currentPreset != null) {
            this.viewer.selectedPresetLabel.text = this.currentPreset.Name;
        }
    }
    private void SceneBuilder_OnChangedAliasNameHandler() {
        if (this.hasEvvirelNameAsColumn) {
            this.RebuildColumns();
        }
    }
    /// <summary>
    /// A selection change recomputes the content height from the new count, releases all rows and
    /// tells the tracker to reload. needRefreshDisplayUnits is cleared because every row will be
    /// spawned again. A post-selection change only updates the highlight on rows already loaded.
    /// Either change refreshes the caption and the unselect-all button.
    /// </summary>
    private void TreeModel_VisualStateChangeHandler(SceneBuilder.ChangedVisualState states) {
        bool selection = states.Selection;
        if (selection) {
            needRefreshDisplayUnits = false;
            float scrollPos = viewer.mainScrollView.GetScrollPos();
            RefreshScrollContentSize();
            float scrollPos2 = Mathf.Clamp(scrollPos, 0f, viewer.mainScrollView.Height);
            ClearChunks();
            loadedEntities.OnTreeModelSelectionChangedHandler();
            selectionComponent.RefreshPivot();
        }

        if (states.PostSelection) {
            using (List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>.Enumerator enumerator = chunks.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    using (List<SelectionInspectorRowPresenter>.Enumerator enumerator2 = enumerator.Current.Datas.GetEnumerator()) {
                        while (enumerator2.MoveNext()) {
                            SelectionInspectorRowPresenter current = enumerator2.Current;
                            ralveto.Project.Props5.EntityID entity = current.GetEntity();
                            bool isPostSelected = treeModel.GetIsPostSelected(entity);
                            current.SetIsSelected(isPostSelected);
                        }
                    }
                }
            }
        }
        bool postSelection = states.PostSelection;
        if (postSelection || selection) {
            OnChangePostSelection();
        }
    }
    /// <summary>
    /// Releases every row before dropping its chunk; loadedEntities keeps its own chunks, which a
    /// project unload clears separately.
    /// </summary>
    private void ClearChunks() {
        foreach (var chunk in chunks) {
            foreach (SelectionInspectorRowPresenter item in chunk.Datas) {
                item.Release();
            }
            chunk.Datas.Clear();
        }
        chunks.Clear();
    }
    /// <summary>
    /// All three scroll views get the same content height so they stay aligned; with 30-pixel rows
    /// and 120 selected entities the height is 3600.
    /// </summary>
    private void RefreshScrollContentSize() {
        float newHeight = HelperV5.UIElementHeight * (float)(loadedEntities.SelectedCount);
        viewer.mainScrollView.Height = newHeight;
        viewer.addScrollView.Height = newHeight;
        viewer.deselectScrollView.Height = newHeight;
    }
    /// <summary>
    /// Hiding an active window closes the preset editor opened from it without saving. Showing it
    /// first runs the preset reload and unit refresh deferred while hidden, then lets
    /// loadedEntities load chunks for the current scroll position.
    /// </summary>
    private void SetVisible(bool value) {
        if (IsActive && value == false) {
            PresetEditorPresenter.Instance.CloseWithoutSaving(presetEditorConnector);
        }
        viewer.SetVisible(value);
        viewer.ToolbarPresetDropdownArea.Refresh();
        loadedEntities.SetIsActive(value);
        if (value) {
            if (needReloadPreset == true) {
                RefreshCurrentPreset();
            }
            if (needRefreshDisplayUnits == true) {
                RefreshRowsBySettings();
            }
            loadedEntities.TryUpdate(viewer.mainScrollView.GetScrollPos());
        }
    }
    /// <summary>
    /// Scrolling is disabled on all three views while a chunk's properties are fetched, and the
    /// fetch callback enables it again.
    /// </summary>
    private void SetScrollEnabled(bool value) {
        viewer.addScrollView.ScrollRect.enabled = value;
        viewer.mainScrollView.ScrollRect.enabled = value;
        viewer.deselectScrollView.ScrollRect.enabled = value;
    }
    /// <summary>
    /// The empty presenter chunk is added and the list re-sorted by Index at once, so the scroll
    /// view already holds the chunk, and rows appear when GetPropertiesOfEntity calls back. Row
    /// indices continue across chunks: with a chunk size of 25, entity 3 of chunk 2 gets index 53.
    /// The attribute list is copied from the columns at request time.
    /// </summary>
    private void LoadedData_OnAddChunkRequestHandler(SelInspector.DataChunk<ralveto.Project.Props5.EntityID> chunk) {
        List<ralveto.db.AttribBase> attribs = new List<ralveto.db.AttribBase>();
        foreach (SelInspector.ColumnPresenter presenter in this.columns) {
            attribs.Add(presenter.attrib);
        }
        SelInspector.DataChunk<SelectionInspectorRowPresenter> presenterChunk = new SelInspector.DataChunk<SelectionInspectorRowPresenter>(chunk.Index, new List<SelectionInspectorRowPresenter>());
        void OnAssignEnntitesToPresenters(PropsHelper.GetPropertiesOfEntityResult result) {
            SetScrollEnabled(true);
            int indexBase = chunk.Index * loadedEntities.ChunkSize;
            for (int i = 0; i < result.entities.Count; i++) {
                SelectionInspectorRowPresenter spawnedPresenter = SpawnNewPresenter(result.entities[i], indexBase + i);
                presenterChunk.Datas.Add(spawnedPresenter);
            }
            this.view.mainScrollView.SetDirty();
        }
        this.SetScrollEnabled(false);
        this.chunks.Add(presenterChunk);
        this.chunks.Sort((SelInspector.DataChunk<SelectionInspectorRowPresenter> a, SelInspector.DataChunk<SelectionInspectorRowPresenter> b) => a.Index.CompareTo(b.Index));
        PropsHelper.PropertiesFavoritePropGetter.GetPropertiesOfEntity(chunk.Datas, attribs, OnAssignEnntitesToPresenters);
    }
    /// <summary>
    /// Re-fetches values for the same entities as the chunk's current rows. The callback then
    /// releases those rows and spawns replacements at the same indices, so the chunk keeps its
    /// place while its columns change.
    /// </summary>
    private void FillChunkWithNewAttribs(SelInspector.DataChunk<SelectionInspectorRowPresenter> chunk, List<ralveto.db.AttribBase> attribs) {
        int chunk_count = chunk.Datas.Count;
        List<ralveto.Project.Props5.EntityID> though = new List<ralveto.Project.Props5.EntityID>(chunk_count);
        for (int i = 0; i < chunk_count; i++) {
            though.Add(chunk.Datas[i].GetEntity());
        }
        PropsHelper.PropertiesFavoritePropGetter.GetPropertiesOfEntity(though, attribs, delegate (PropsHelper.GetPropertiesOfEntityResult result) {
            chunk.Datas.ForEach(delegate (SelectionInspectorRowPresenter p) {
                p.Release();
            });
            chunk.Datas.Clear();
            int indexBase = chunk.Index * loadedEntities.ChunkSize;
            for (int i = 0; i < result.entities.Count; i++) {
                SelectionInspectorRowPresenter spawnedPresenter = SpawnNewPresenter(result.entities[i], indexBase + i);
                chunk.Datas.Add(spawnedPresenter);
            }
            view.mainScrollView.SetDirty();
        });
    }
    /// <summary>
    /// The loop stops right after Remove, because continuing a foreach over a list that was just
    /// modified would throw. The scroll view is marked dirty even when no chunk with that Index is
    /// found.
    /// </summary>
    private void LoadedData_OnRemoveChunkRequestHandler(SelInspector.DataChunk<ralveto.Project.Props5.EntityID> chunk) {
        foreach (SelInspector.DataChunk<SelectionInspectorRowPresenter> item in this.chunks) {
            if (item.Index == chunk.Index) {
                item.Datas.ForEach(delegate (SelectionInspectorRowPresenter presenter) {
                    presenter.Release();
                });
                this.chunks.Remove(item);
                break;
            }
        }
        this.view.mainScrollView.SetDirty();
    }
    /// <summary>
    /// Each row is told at creation whether it is focused and whether the selection component
    /// already highlights its entity. A focused row replaces the stored presenter, so later focus
    /// clearing reaches this live row.
    /// </summary>
    public SelectionInspectorRowPresenter SpawnNewPresenter(PropsHelper.EntitiesProps props, int index) {
        bool isFocused = this.IsEntityFocused(props.entity);
        SelectionInspectorRowPresenter row = new SelectionInspectorRowPresenter(props, viewer.ColumnBuilder, columnWidthDict, index, isFocused, this.selectionComponent.IsSelected(props.entity));
        if (isFocused) {
            focusedElement = new SelectionInspector.PresenterAndEntityWrapper(row, props.entity);
        }
        row.RequestFocus += delegate () {
            FocusOnElement(row);
        };
        row.OnClick += delegate () {
            Row_OnClickHandler(row);
        };
        row.RequestUnselect += delegate () {
            Row_UnselectRequested(row);
        };
        row.OnRightClick += delegate () {
            Row_OnRightClick(row);
        };
        row.OnSelectBtnClick += delegate () {
            Row_SelectBtnClicked(row);
        };
        return row;
    }
    /// <summary>
    /// A plain row click selects the row through the component with false as the second argument
    /// and asks the objects tree to show its entity.
    /// </summary>
    private void Row_OnClickHandler(SelectionInspectorRowPresenter row) {
        selectionComponent.Select(row, false);
        this.OnShowEntityInObjectsTreeRequested?.Invoke(row.GetEntity());
        this.Interact();
    }
    /// <summary>
    /// An unhighlighted row is selected first, so the removal that follows includes it.
    /// </summary>
    private void Row_UnselectRequested(SelectionInspectorRowPresenter row) {
        if (!row.IsSelected) {
            selectionComponent.Select(row, false);
        }
        RemovePostSelectedFromSelectedEntities();
        this.Interact();
    }
    /// <summary>
    /// Right-clicking a highlighted row keeps the current highlight and only records the row as
    /// last interacted; otherwise the row is selected first. The menu is then rebuilt and opened at
    /// the mouse.
    /// </summary>
    private void Row_OnRightClick(SelectionInspectorRowPresenter row) {
        bool isSelected = row.IsSelected;
        if (isSelected) {
            selectionComponent.SetLastInteracted(row.GetEntity());
        } else {
            selectionComponent.Select(row, false);
        }
        this.RefreshContextMenu();
        this.viewer.ContextMenuDropdown.OpenByMouse();
        this.Interact();
    }
    /// <summary>
    /// The second argument is true unless Shift is held.
    /// </summary>
    private void Row_SelectBtnClicked(SelectionInspectorRowPresenter row) {
        selectionComponent.Select(row, !InputHelper.IsAnyShiftPressed);
        this.OnShowEntityInObjectsTreeRequested?.Invoke(row.GetEntity());
        this.Interact();
    }
    /// <summary>
    /// Ctrl+A takes LeftControl as its modifier, Delete has no modifier, and Return is passed as a
    /// single key.
    /// </summary>
    private void InitHotkeys() {
        this.verticalArrowsConsumer = new UpDownArrowsConsumer();
        this.verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
        this.triggers = new List<TriggerData>();
        this.triggers.Add(new TriggerData("Post-select all", KeyCtrlAHandler, new HotKeyConfig[] { new HotKeyConfig(KeyCode.A, new KeyCode[] { KeyCode.LeftControl }) }));
        this.triggers.Add(new TriggerData("Unselect all post-selected elements", KeyDeleteHandler, new HotKeyConfig[] { new HotKeyConfig(KeyCode.Delete, Array.Empty<KeyCode>()) }));
        this.triggers.Add(new TriggerData("Focus", KeyEnterHandler, KeyCode.Return));
    }
    private void VerticalArrowsHandler(bool isDown, IReusableData inputData) {
        this.Interact();
        this.selectionComponent.VerticalArrowsHandler(isDown);
    }
    /// <summary>
    /// Focuses the pivot row's entity. The pivot is clamped into 0..CountSelected-1, so 12 with 10
    /// selected becomes 9 and -1 becomes 0. The entity is read from the tree model, so focusing
    /// still works when the row's chunk is not loaded and the presenter is null; the list then
    /// scrolls to that index.
    /// </summary>
    private void KeyEnterHandler() {
        if ((treeModel?.CountSelected ?? 0) > 0) {
            this.Interact();
            int pivot = this.selectionComponent.Pivot;
            pivot = Mathf.Clamp(pivot, 0, treeModel.CountSelected - 1);
            SelectionInspectorRowPresenter presenter=GetPresenterByIndex(pivot);
            List<ralveto.Project.Props5.EntityID> cach = new List<ralveto.Project.Props5.EntityID>();
            treeModel?.GetSelected(cach, pivot, 1);
            if (cach.Count > 0) {
                ralveto.Project.Props5.EntityID entity = cach[0];
                FocusOnEntity(entity,presenter);
                Selection_OnScrollToElementRequested(pivot);
            }
        }
    }

    /// <summary>
    /// Finds the chunk by integer division, so index 53 with a chunk size of 25 falls in chunk 2,
    /// then matches the row whose ID equals the index. Returns null when that chunk is not loaded.
    /// </summary>
    private SelectionInspectorRowPresenter? GetPresenterByIndex(int presenterIndex) {
        int chunkId = Mathf.FloorToInt(presenterIndex / loadedEntities.ChunkSize);
        foreach (SelInspector.DataChunk<SelectionInspectorRowPresenter> chunk in chunks) {
            if (chunk.Index==chunkId) {
                foreach (SelectionInspectorRowPresenter dataItem in chunk.Datas) {
                    if (dataItem.ID == presenterIndex) {
                        return dataItem;
                    }
                }
            }
        }
        return null;
    }
    private void KeyDeleteHandler() {
        RemovePostSelectedFromSelectedEntities();
    }
    private void KeyCtrlAHandler() {
        selectionComponent.SetIsPostSelectedToAll(true);
    }
    private void Interact() {
        CallOnInteracted();
    }
    /// <summary>
    /// Arrow keys go to the arrows consumer before the trigger list is checked.
    /// </summary>
    protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData) {
        this.verticalArrowsConsumer.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }
    protected override void FillWindowSpecificHotkeys(Input2Log log) {
    }
    /// <summary>
    /// Mouse-down is never blocked; Click and DoubleClick only report whether the pointer is over
    /// an expanded window.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) {
        return false;
    }
    public bool Click(Vector2 mouse) {
        return this.IsConsume(mouse);
    }
    public bool DoubleClick(Vector2 mouse) {
        return this.IsConsume(mouse);
    }
    /// <summary>
    /// A press inside the window asks the header what lies under the pointer. A column body starts
    /// a reorder drag with a ghost as wide as the column, and a border starts a resize (true passed
    /// to OnPress). Any other target leaves the drag helper untouched but still returns consumed.
    /// </summary>
    public bool Press(Vector2 mouse) {
        bool consume = this.IsConsume(mouse);
        if (consume) {
            SelInspector.DragResult result = this.viewer.ColumnBuilder.ConsumeDragStart(mouse, Vector2.zero);
            SelInspector.HoverTarget targetElement = result.TargetElement;
            if (targetElement == SelInspector.HoverTarget.BODY) {
                this.viewer.DraggedGhost.SetWidth(result.Width);
                this.dragAndDropHelper.OnPress(mouse, false);
            } else {
                if (targetElement == SelInspector.HoverTarget.BORDER) {
                    this.dragAndDropHelper.OnPress(mouse, true);
                }
            }
        }
        return consume;
    }
    public void PressUp() {
        this.dragAndDropHelper.OnPressUp();
    }
    public bool RightClick(Vector2 mouse) {
        return false;
    }
    /// <summary>
    /// Sets the cursor only while the pointer is inside the window: horizontal drag over a column
    /// border, drag over a column body, none elsewhere.
    /// </summary>
    public bool Hover(Vector2 mouse) {
        bool consume = this.IsConsume(mouse);
        if (consume) {
            SelInspector.HoverTarget hoverTarget = this.viewer.ColumnBuilder.ConsumeHover(mouse);
            CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
            SelInspector.HoverTarget targetEl = hoverTarget;
            if (targetEl == SelInspector.HoverTarget.BORDER) {
                cursor = CursorManager.CURSOR.eDRAG_HORIZONTAL;
            } else {
                if (targetEl == SelInspector.HoverTarget.BODY) {
                    cursor = CursorManager.CURSOR.eDRAG;
                }
            }
            CursorManager.SetCursor(cursor);
        }
        return consume;
    }
    /// <summary>
    /// The drag helper was built with DragStartHandled and EndDragHandler as its callbacks; this
    /// method only forwards the start position.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        bool out_ = this.dragAndDropHelper.OnDragStart(mouseFrom);
        return out_;
    }
    /// <summary>
    /// For a body drag, the ghost is shown at the mouse and stretched to the scroll area's height.
    /// The return value only reports whether the pointer is inside the window.
    /// </summary>
    private bool DragStartHandled(Vector2 mouse) {
        bool consume = this.IsConsume(mouse);
        if (consume && this.viewer.ColumnBuilder.ConsumeDragStart(mouse, Vector2.zero).TargetElement == SelInspector.HoverTarget.BODY) {
            this.viewer.DraggedGhost.UpdatePositionByMousePosition();
            this.viewer.DraggedGhost.gameObject.SetActive(true);
            this.viewer.DraggedGhost.SetHeight(this.viewer.ScrollsAreaRT.rect.height);
        }
        return consume;
    }
    private void HideDragGhost() {
        this.viewer.DraggedGhost.gameObject.SetActive(false);
    }
    /// <summary>
    /// The drop line follows the target column's X position only while the pointer is inside both
    /// the window and the scroll area over a column body; in every other case it is hidden.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta) {
        SelInspector.DragResult result = new SelInspector.DragResult(SelInspector.HoverTarget.NONE, 0f);
        if (this.IsConsume(mouseFrom) && this.IsConsumedByScrollsArea(mouseFrom)) {
            result = this.viewer.ColumnBuilder.ConsumeDrag(mouseFrom, delta);
        }
        if (result.TargetElement == SelInspector.HoverTarget.BODY) {
            this.viewer.DropColumnLine.gameObject.SetActive(true);
            this.viewer.DropColumnLine.position = new Vector2(result.ColumnXPos, this.viewer.DropColumnLine.position.y);
        } else {
            this.viewer.DropColumnLine.gameObject.SetActive(false);
        }
    }
    public void FinishDrag() {
    }
    public bool Wheel(Vector2 center, float value) {
        return false;
    }
    public bool ZoomGesture(Vector2 center, float value) {
        return false;
    }
    /// <summary>
    /// Converts UI coordinates to screen coordinates first, because RectangleContainsScreenPoint
    /// tests screen points.
    /// </summary>
    private bool IsConsumedByScrollsArea(Vector2 mouse) {
        Vector2 screenPoint = aux.UnityHelpers.AdoptUIToScreen(mouse);
        return RectTransformUtility.RectangleContainsScreenPoint(viewer.ScrollsAreaRT, screenPoint);
    }
    private bool IsConsume(Vector2 mouse) {
        if (!isWindowCollapsed) {
            Vector2 screenPoint = aux.UnityHelpers.AdoptUIToScreen(mouse);
            return RectTransformUtility.RectangleContainsScreenPoint(viewer.RectTransform, screenPoint);
        }
        return false;
    }
    public IGestureHandler GetGestureBlocker() {
        return this.dropdownGestureBlocker;
    }
    /// <summary>
    /// Input.mousePosition is in screen space, so it is converted to UI space because IsConsume and
    /// IsConsumedByScrollsArea take UI points. The drop is applied only inside the scroll area, and
    /// the ghost and drop line are hidden in every case.
    /// </summary>
    private void EndDragHandler() {
        Vector3 mousePosition = Input.mousePosition;
        mousePosition = aux.UnityHelpers.AdoptScreenToUI(mousePosition);
        if (this.IsConsume(mousePosition) && this.IsConsumedByScrollsArea(mousePosition)) {
            this.viewer.ColumnBuilder.ConsumeDrop(mousePosition);
        }
        this.viewer.DraggedGhost.gameObject.SetActive(false);
        this.viewer.DropColumnLine.gameObject.SetActive(false);
    }
    private settings.Paramerters CurrentSettings {
        get {
            return aux.Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }
    /// <summary>
    /// All four unit and precision settings lead to the same row refresh.
    /// </summary>
    private void InitDisplaySettings() {
        this.CurrentSettings.LinearUnitsChanged += CurrentSettings_OnUnitsChanged;
        this.CurrentSettings.AngularUnitsChanged += new Action<settings.AngularUnitsEnum>(this.CurrentSettings_FindItemsAngularUnitsChanged);
        this.CurrentSettings.DecimalPrecisionChanged += new Action<settings.MeterAccuracyEnum>(this.CurrentSettings_FindItemsDecimalPrecisionChanged);
        this.CurrentSettings.FractionPrecisionChanged += new Action<settings.FeetAccuracyEnum>(this.CurrentSettings_FindItemsFractionPrecisionChanged);
    }
    private void CurrentSettings_FindItemsFractionPrecisionChanged(settings.FeetAccuracyEnum feetAcuracy) {
        this.RefreshRowsBySettings();
    }
    private void CurrentSettings_FindItemsDecimalPrecisionChanged(settings.MeterAccuracyEnum meterAccuracy) {
        this.RefreshRowsBySettings();
    }
    private void CurrentSettings_FindItemsAngularUnitsChanged(settings.AngularUnitsEnum units) {
        this.RefreshRowsBySettings();
    }
    private void CurrentSettings_OnUnitsChanged(settings.UnitsEnum units) {
        this.RefreshRowsBySettings();
    }
    /// <summary>
    /// A hidden window only records that a refresh is due, and SetVisible performs it later. A
    /// visible window refreshes every loaded row only when HasValueForRefresh finds a double-typed
    /// attribute; otherwise nothing is refreshed and the flag stays cleared.
    /// </summary>
    private void RefreshRowsBySettings() {
        this.needRefreshDisplayUnits = !this.IsActive;
        bool val= IsActive;
        if (val==false) {
            return;
        }
        if (this.HasValueForRefresh()) {
            using (List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>.Enumerator enumerator = this.chunks.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    using (List<SelectionInspectorRowPresenter>.Enumerator enumerator2 = enumerator.Current.Datas.GetEnumerator()) {
                        while (enumerator2.MoveNext()) {
                            SelectionInspectorRowPresenter current2 = enumerator2.Current;
                            current2.RefreshValues();
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returns true at the first attribute of currentPreset whose value type
    /// UnitsConverter.IsDouble accepts, and false for a null preset or a preset with no such
    /// attribute.
    /// </summary>
    private bool HasValueForRefresh() {
        bool out_ = false;
        if (this.currentPreset != null) {
            foreach (vim.FavoriteAttrib.Attrib attrib in this.currentPreset.attribs) {
                if (UnitsConverter.IsDouble(attrib.Get().ValueTypeAsDataTypeEnum)) {
                    out_ = true;
                    break;
                }
            }
        }
        return out_;
    }
    /// <summary>
    /// Pairs a possibly null row presenter with the entity it showed, so focus survives the row
    /// being released and spawned again.
    /// </summary>
    private struct PresenterAndEntityWrapper {
        public PresenterAndEntityWrapper(SelectionInspectorRowPresenter presenter, ralveto.Project.Props5.EntityID entity) {
            this.Presenter = presenter;
            this.Entity = entity;
        }
        public SelectionInspectorRowPresenter Presenter;
        public ralveto.Project.Props5.EntityID Entity;
    }
    /// <summary>
    /// Column widths keyed by attribute hash, with 100 for any attribute never resized. isDataDirty
    /// lets Save write only when SetWidth has been called since the last save.
    /// </summary>
    [Serializable]
    public class ColumnsWidthDict {
        private Dictionary<long, float> dict;
        private bool isDataDirty = false;
        private float defaultWidth = 100f;
        public ColumnsWidthDict() {
            this.dict = new Dictionary<long, float>();
        }
        public float GetWidth(ralveto.db.AttribBase attrib) {
            long hash = attrib.Hash;
            float result;
            if (this.dict.ContainsKey(hash)) {
                result = this.dict[hash];
            } else {
                result = this.defaultWidth;
            }
            return result;
        }
        public void SetWidth(ralveto.db.AttribBase attrib, float width) {
            this.dict[attrib.Hash] = width;
            this.isDataDirty = true;
        }
        public void Save() {
            // Clears the dirty flag before writing. Values are stored rounded to whole numbers, so
            // 123.6 is saved as 124.
            if (this.isDataDirty) {
                this.isDataDirty = false;
                string text = LitJson.JsonMapper.ToJson(new ColumnsWidthDict.SaveData(this));
                PlayerPrefs.SetString("SelectionInspector_columns_width", text);
            }
        }
        /// <summary>
        /// When the key exists, replaces all in-memory widths with the saved ones; keys and values
        /// are parallel arrays written by SaveData. A missing key leaves the dictionary untouched.
        /// </summary>
        public void Load() {
            bool isLoading = PlayerPrefs.HasKey("SelectionInspector_columns_width");
            if (isLoading) {
                ColumnsWidthDict.SaveData data = LitJson.JsonMapper.ToObject<ColumnsWidthDict.SaveData>(PlayerPrefs.GetString("SelectionInspector_columns_width"));
                this.dict.Clear();
                for (int i = 0; i < data.keys.Length; i++) {
                    this.dict.Add(data.keys[i], (float)data.values[i]);
                }
            }
        }
        [Serializable]
        private struct SaveData {
            /// <summary>
            /// Copies the dictionary into two arrays of equal length in enumeration order, so
            /// keys[i] belongs to values[i].
            /// </summary>
            public SaveData(ColumnsWidthDict widthDict) {
                this.keys = new long[widthDict.dict.Count];
                this.values = new int[widthDict.dict.Count];
                int entryIndex = 0;
                foreach (KeyValuePair<long, float> keyValuePair in widthDict.dict) {
                    this.keys[entryIndex] = keyValuePair.Key;
                    this.values[entryIndex] = Mathf.RoundToInt(keyValuePair.Value);
                    entryIndex++;
                }
            }
            public long[] keys;
            public int[] values;
        }
    }
    /// <summary>
    /// Holds, per preset GUID, a list of attribute hashes in the order the columns were last
    /// arranged; it lives only in memory and is emptied on a project change.
    /// </summary>
    public class ColumnsOrderPresetBuilder {
        public void RemovePreset(Guid guid) {
            dict.Remove(guid);
        }
        public void Clear() {
            dict.Clear();
        }
        public void ApplyColumnsOrderPreset(PropertiesPresetData preset, List<SelInspector.ColumnPresenter> columns) {
            var curOrder = new List<long>();
            foreach (SelInspector.ColumnPresenter col in columns) {
                curOrder.Add(col.attrib.Hash);
            }
            dict[preset.GUID] = curOrder;
        }
        /// <summary>
        /// Columns named in the remembered order come first, in that order, and the rest follow in
        /// their previous order; hashes without a matching column are skipped. A remembered C, A
        /// over columns A, B, C gives C, A, B. FindColumn removes each match from the copy, so no
        /// column is added twice.
        /// </summary>
        public void RebuildOrder(PropertiesPresetData preset, List<SelInspector.ColumnPresenter> columns) {
            var oldColumns = new List<SelInspector.ColumnPresenter>(columns);
            var order = GetOrder(preset.GUID);
            columns.Clear();
            for (int i = 0, cnt = order.Count; i < cnt; i++) {
                var hash = order[i];
                var column = FindColumn(oldColumns, hash);
                if (column != null) {
                    columns.Add(column);
                }
            }
            columns.AddRange(oldColumns);
            oldColumns.Clear();
        }
        private SelInspector.ColumnPresenter? FindColumn(List<SelInspector.ColumnPresenter> cols, long hash) {
            for (int i = 0, cnt = cols.Count; i < cnt; i++) {
                if (cols[i].attrib.Hash == hash) {
                    var res = cols[i]; cols.RemoveAt(i);
                    return res;
                }
            }
            return null;
        }
        /// <summary>
        /// An unknown GUID yields an empty list, which leaves the column order unchanged.
        /// </summary>
        private List<long> GetOrder(Guid guid) {
            if (dict.ContainsKey(guid)) {
                return dict[guid];
            }
            return new List<long>(0);
        }
        private Dictionary<Guid, List<long>> dict = new Dictionary<Guid, List<long>>();
    }
    public struct Params {
        public float? ScrollPos;
    }
}
