/*
 * Runs the stamp-management screen. It mirrors the stamp provider's categories into presenter
 * objects that the list builder draws, and routes clicks, hotkeys and the delete/export toggle
 * buttons to whichever mode object is current. It also moves a stamp to another category by drag
 * and drop. The constructor wires the lasting handlers once; Open and Close, reached through
 * screen-state changes from the features controller, attach and detach the per-visit handlers,
 * rebuild or clear the list and swap the mode. Update switches between the add-defaults and
 * regular modes as user-made content appears or vanishes, and LateUpdate runs the edit-panel
 * delay, drag cleanup and edge scrolling.
 */
using Markers;
/// <summary>
/// Acts as the drag controller that the UI's drag demultiplexer forwards to, since the constructor
/// sets it there, and as a toggleable input consumer registered with the input system. Its IsActive
/// value follows isVisible.
/// </summary>
public class ManageStampsLogic : IDragableController, input2.IToggleConsumer, input2.IConsumer {
    public static ManageStampsLogic Instance => aux.LSingleton<ManageStampsLogic>.Instance;
    private ManageStampsUI ui;
    private ManageStampsSharedData shared;
    /// <summary>
    /// Target screen for the Back button, read by GoBack. It is set on each Open; when the screen
    /// is opened through a state change it is NOT_SET, and Back then reverts the features
    /// controller state.
    /// </summary>
    private ManageStampsUI.ReturnMode returnMode;
    /// <summary>
    /// True only while both isVisible and isInfoVisible are true; its changes show or hide the info
    /// panel.
    /// </summary>
    private AllTrueProps infoVisibleFlags;
    /// <summary>
    /// Set in the constructor and replaced only through SetMode. Handlers that dereference it
    /// without a check rely on it being non-null once construction has finished.
    /// </summary>
    private IManageStampMode currentMode;
    /// <summary>
    /// Holds the three consumers registered in InitHotkeys (current mode, common triggers, up/down
    /// arrows); the IConsumer methods delegate to it.
    /// </summary>
    private input2.tools.ConsumersQueueAll queue;
    /// <summary>
    /// Raised on Open and on every provider change; Update consumes it once to choose between the
    /// add-defaults mode and the regular mode.
    /// </summary>
    private bool checkForEmptyStateNextFrame;
    /// <summary>
    /// Frames LateUpdate still has to count down before waitedAfterEditModeClosed turns true again;
    /// set to 10 on every single-edit GUI toggle.
    /// </summary>
    private int waitExtraFrame;
    /// <summary>
    /// True from OnBeginDrag until OnEndDrag or ResetDragData. While it is set, stamp pointer
    /// events are ignored, and ScrollWhileDragging and the drop handlers are active.
    /// </summary>
    private bool isDraggingMode;
    /// <summary>
    /// Stamp that got the last left-button press, cleared on left-button release or drag reset.
    /// OnBeginDrag treats it as the element being dragged.
    /// </summary>
    private IManageStampListElement lastPointedNode;
    /// <summary>
    /// Backing field of DropToNode; assign through the property so the highlight stays in step.
    /// </summary>
    private StampCategoryPresenterSpecific _dropToNode;
    private BrokenStampMessage brokenStampMessage {
        get {
            return aux.Singleton<BrokenStampMessage>.Instance;
        }
    }
    /// <summary>
    /// Screen id compared with the features controller's target state. Switching to it opens this
    /// screen and switching away closes it.
    /// </summary>
    [System.NonSerialized]
    private application.logic.ScreensEnum thisScreenEnum = application.logic.ScreensEnum.MANAGE_STAMPS_SCREEN;
    /// <summary>
    /// One presenter per category, kept sorted by Order. This same list instance is linked to the
    /// list builder and handed to the modes through ManageStampsSharedData, so it is only changed
    /// in place.
    /// </summary>
    private System.Collections.Generic.List<StampCategoryPresenterSpecific> categories = new System.Collections.Generic.List<StampCategoryPresenterSpecific>();
    /// <summary>
    /// Holds the single current list element, a category or a stamp. Select changes it and notifies
    /// the mode, but the drag code calls Set directly, so the mode is not told about selections
    /// made by starting a drag.
    /// </summary>
    private ui6.ToggleHolder<IManageStampListElement> selection = new ui6.ToggleHolder<IManageStampListElement>();
    /// <summary>
    /// True while the screen is open. It drives UI minimizing, hotkey availability, the input
    /// IsActive flag and, through infoVisibleFlags, the info panel.
    /// </summary>
    private EventedProperty<bool> isVisible = new EventedProperty<bool>();
    private EventedProperty<bool> isInfoVisible = new EventedProperty<bool>();
    /// <summary>
    /// Combined in the constructor with "no edit GUI open" and the post-edit delay to enable the
    /// regular-issues checkbox.
    /// </summary>
    private ManageStampsLogic.CanShowDisableRegularIssueCheckbox canShowDisableRegularIssueCheckboxObs = new ManageStampsLogic.CanShowDisableRegularIssueCheckbox();
    /// <summary>
    /// Mirrors the open state that the info panel last reported for its single-edit GUI.
    /// </summary>
    private EventedProperty<bool> infoEditionsIsOpen = new EventedProperty<bool>(false);
    /// <summary>
    /// False from any single-edit GUI toggle until LateUpdate has run out waitExtraFrame. Until
    /// then the regular-issues checkbox stays disabled.
    /// </summary>
    private EventedProperty<bool> waitedAfterEditModeClosed = new EventedProperty<bool>(true);
    /// <summary>
    /// Pointer grab point and view size captured when a potential drag starts, keyed by the pressed
    /// stamp. It places the dragable and gives its offset while dragging, and is cleared together
    /// with the dragables.
    /// </summary>
    private System.Collections.Generic.Dictionary<IManageStampListElement, UnityEngine.Rect> node2InitialViewRectCache = new System.Collections.Generic.Dictionary<IManageStampListElement, UnityEngine.Rect>();
    /// <summary>
    /// Pooled dragable views spawned for dragged nodes. ReleaseAllDragables returns them to the
    /// pool and clears both caches.
    /// </summary>
    private System.Collections.Generic.Dictionary<IManageStampListElement, DragableView> node2dragableViewCache = new System.Collections.Generic.Dictionary<IManageStampListElement, DragableView>();
    /// <summary>
    /// Wires handlers meant to live as long as the instance; per-visit handlers are attached later
    /// in Subscribe. The shared data and list link are prepared before SetMode, and SetMode
    /// installs the minimized mode before InitHotkeys registers this object for input.
    /// </summary>
    public ManageStampsLogic() {
        this.ui = aux.Singleton<ManageStampsUI>.Instance;
        // Every screen transition reported by the features controller goes through
        // ProcessStateChanging, which opens or closes this screen.
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += new System.Action<application.logic.ScreensEnum, application.logic.ScreensEnum>(ProcessStateChanging);
        this.ui.importButton.onClick.AddListener(new UnityEngine.Events.UnityAction(HandleImportClick));
        this.ui.deleteBtn.clickCallback += new System.Action(HandleDeleteClick);
        this.ui.exportBtn.clickCallback += new System.Action(HandleExportClick);
        this.ui.backBtn.onClick.AddListener(new UnityEngine.Events.UnityAction(HandleBackClick));
        // Passing null makes the create dialogs start empty instead of duplicating an existing
        // preset.
        this.ui.createNewStampType.onClick.AddListener(new UnityEngine.Events.UnityAction(() => {
            CreateNewStamp(null);
        } ));
        this.ui.createNewCategory.onClick.AddListener(new UnityEngine.Events.UnityAction(() => {
            CreateNewCategory(null);
        } ));
        infoVisibleFlags = new AllTrueProps(new System.Collections.Generic.List<IGetEventedProperty<bool>>(){isVisible, isInfoVisible});
        infoVisibleFlags.OnChanged += new System.Action<bool>(InfoVisibleFlags_OnStateChanged);
        // Pre-creates pools of 5 category and 10 stamp prefab instances.
        ObjectPoolExtensions.CreatePool(this.ui.categoryPrefab.GAME_OBJ, 5);
        ObjectPoolExtensions.CreatePool(this.ui.stampPrefab.GAME_OBJ, 10);
        // The list is linked by reference, so later in-place edits followed by SetDirty are what
        // the list builder works from.
        this.ui.listBuilder.LinkList(categories, StampsListUI.ListMode.FULL_LIST);
        shared = new ManageStampsSharedData();
        shared.categories = categories;
        shared.listBuilder = this.ui.listBuilder;
        isVisible.OnChanged += new System.Action<bool>(IsThisVisible_OnChanged);
        SetMode(new System.Func<IManageStampMode>(EmptyModeGetter));
        // The info panel may be created after this object. In that case the hook waits for
        // OnInstantiated; otherwise it is attached at once.
        if (aux.Singleton<ManageStampsInfoPanel>.IsInstantiated()) {
            HandleInfoInstantiated();
        } else {
            aux.Singleton<ManageStampsInfoPanel>.OnInstantiated += new System.Action(HandleInfoInstantiated);
        }
        this.ui.disableRegularIssuesCheckbox.OnClick += new System.Action(DisableRegularIssuesCheckboxClickHandler);
        // Keeps the checkbox's checked state in step with the global flag and applies the current
        // value right away. ChangeIssuePermitedState never sets the checked state itself.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(GlobalObservers.regularIssuesCreationDisabled, new System.Action<bool>((bool value) => {
            this.ui.disableRegularIssuesCheckbox.SetState(value);
        } ));
        // Enabled only when the project is not local and the user has the watched right, no
        // single-edit GUI is open, and the post-edit delay has elapsed.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(new AllTrueProps(new IGetEventedProperty<bool>[]{canShowDisableRegularIssueCheckboxObs, new PropertyNot(infoEditionsIsOpen), waitedAfterEditModeClosed}), new System.Action<bool>((bool value) => {
            this.ui.disableRegularIssuesCheckbox.SetIsEnabled(value);
        } ));
        this.ui.dragDemultiplexer.DragableController = this;
        InitHotkeys();
    }
    private void HandleInfoInstantiated() {
        this.ui.infoPanel.OnTogglingSingleEditGUI += new System.Action<bool>(InfoPanel_OnTogglingSingleEditGUI);
    }
    /// <summary>
    /// Both opening and closing restart the delay. waitedAfterEditModeClosed stays false while
    /// LateUpdate counts 10 down to 0, and turns true on the next LateUpdate, so about 11 frames
    /// pass before the checkbox can be enabled again.
    /// </summary>
    private void InfoPanel_OnTogglingSingleEditGUI(bool obj) {
        waitedAfterEditModeClosed.Value = false;
        waitExtraFrame = 10;
        infoEditionsIsOpen.Value = obj;
    }
    /// <summary>
    /// The popup text follows the project's current flag: if creation is already disabled it offers
    /// to enable it, otherwise to disable it. Nothing changes until the user confirms.
    /// </summary>
    private void DisableRegularIssuesCheckboxClickHandler() {
        string message;
        if (LoadedProject.Instance.Params.RegularIssuesCreationDisabled) {
            message = aux.UserText.ManageStamps_EnableRegularIssuesCreationPopup;
        } else {
            message = aux.UserText.ManageStamps_DisableRegularIssuesCreationPopup;
        }
        MessageBoxPopup.Instance.ShowConfirmation(message, aux.UserText.Proceed, aux.UserText.Cancel, new System.Action<bool>(ChangeIssuePermitedState));
    }
    /// <summary>
    /// Sends the inverse of the flag as read at confirmation time. The checkbox shows its loading
    /// state until the callback arrives. A failed result is only logged as a warning, and a
    /// cancelled popup does nothing.
    /// </summary>
    private void ChangeIssuePermitedState(bool yes) {
        if (yes) {
            bool disabled = LoadedProject.Instance.Params.RegularIssuesCreationDisabled;
            this.ui.disableRegularIssuesCheckbox.SetIsLoadMode(true);
            amazon.lib.RevisionControl.RequestSetRegularIssuesCreationDisabled(LoadedProject.Instance, !disabled, new System.Action<amazon.lib.ResultInfo>((amazon.lib.ResultInfo result) => {
                this.ui.disableRegularIssuesCheckbox.SetIsLoadMode(false);
                if (!result.IsOk) {
                    aux.Trace.Warning(GetErrorCaption(result));
                }
            } ));
        }
    }
    /// <summary>
    /// Result codes -21 and -7 get the connection-advice text, and any other code is shown by its
    /// enum name. The second format argument is always an empty string.
    /// </summary>
    private string GetErrorCaption(amazon.lib.ResultInfo resultInfo) {
        string reason;
        if ((int)resultInfo.res == -21 || (int)resultInfo.res == -7) {
            reason = aux.UserText.CheckYourInternetConnection;
        } else {
            reason = resultInfo.res.ToString();
        }
        return string.Format(aux.UserText.OperationCannotBeExecutedReasonFormat, reason, "");
    }
    /// <summary>
    /// Hiding minimizes the UI; the list and handlers are handled separately by Close.
    /// </summary>
    private void IsThisVisible_OnChanged(bool visible) {
        this.ui.IsMinimized = !visible;
    }
    /// <summary>
    /// Order matters. The regular mode is set first so the presenters created by Refresh use its
    /// view mode. Subscribing comes before Refresh so that later provider changes are caught.
    /// SetThisScreenState sets isVisible before changing the controller state, so the
    /// ProcessStateChanging callback it triggers finds the screen already visible and does nothing.
    /// The first category, if any, is then selected and scrolled to. The import button is shown
    /// only when Is_Standalone is true.
    /// </summary>
    public void Open(ManageStampsUI.ReturnMode mode, bool openCreateStamp = false) {
        returnMode = mode;
        SetRegularMode();
        checkForEmptyStateNextFrame = true;
        Subscribe();
        this.ui.listBuilder.IsActive = true;
        Refresh();
        SetThisScreenState();
        if (categories.Count > 0) {
            Select(categories[0], true);
        }
        if (openCreateStamp) {
            CreateNewStamp(null);
        }
        this.ui.importButton.gameObject.SetActive(GlobalObservers.Is_Standalone.Value);
    }
    /// <summary>
    /// Reverses Open. isVisible is cleared first, which minimizes the UI and hides the info panel.
    /// Then the handlers come off, the list builder is released and the presenters dropped.
    /// ClearSelection runs before the mode swap, so the outgoing mode still receives the null
    /// selection, and the minimized mode takes over last.
    /// </summary>
    private void Close() {
        isVisible.Value = false;
        Unsubscribe();
        this.ui.listBuilder.Release();
        categories.Clear();
        ClearSelection();
        this.ui.listBuilder.IsActive = false;
        SetMode(new System.Func<IManageStampMode>(EmptyModeGetter));
    }
    /// <summary>
    /// The statistic is recorded only on a hidden-to-visible transition, not on repeated Open calls
    /// while already shown.
    /// </summary>
    private void SetThisScreenState() {
        if (!isVisible.Value) {
            Statistics.AddStat((vim.StatActionType)129, null);
        }
        isVisible.Value = true;
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = thisScreenEnum;
    }
    /// <summary>
    /// Message and modal boxes are ignored, so a popup over this screen does not close it.
    /// Otherwise the screen opens only when the target is this screen and it is hidden, with
    /// ReturnMode.NOT_SET, and closes only when the target is elsewhere and it is visible.
    /// </summary>
    private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {
        if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX) {
            return;
        }
        bool isThisScreen = to == thisScreenEnum;
        if (isThisScreen != isVisible.Value) {
            if (isThisScreen) {
                Open(ManageStampsUI.ReturnMode.NOT_SET, false);
                return;
            }
            Close();
        }
    }
    /// <summary>
    /// Unsubscribe runs first, so repeated Open calls cannot stack duplicate handlers. The
    /// interactable flags are applied immediately as well as on each change.
    /// </summary>
    private void Subscribe() {
        Unsubscribe();
        stampsProvider.OnChanged += new System.Action(OnModelChanged);
        this.ui.SetFrameUpdateHandler(new System.Action(Update));
        this.ui.OnLateUpdate += new System.Action(LateUpdate);
        GlobalObservers.manageStampsInteractableFlags.OnChanged += new System.Action<bool>(RefreshButtonsInteractable);
        RefreshButtonsInteractable(GlobalObservers.manageStampsInteractableFlags.Value);
    }
    private void Unsubscribe() {
        // Removing a new delegate works because delegates bound to the same method on the same
        // instance compare equal. The late-update handler is removed here as well.
        stampsProvider.OnChanged -= new System.Action(OnModelChanged);
        // Clearing the frame handler stops Update, and with it the empty-state check, while the
        // screen is closed.
        this.ui.SetFrameUpdateHandler(null);
        this.ui.OnLateUpdate -= new System.Action(LateUpdate);
        GlobalObservers.manageStampsInteractableFlags.OnChanged -= new System.Action<bool>(RefreshButtonsInteractable);
    }
    /// <summary>
    /// Covers only import and the two create buttons. The delete and export toggles get the same
    /// global flag through the AllTrueProps built in SetMode.
    /// </summary>
    private void RefreshButtonsInteractable(bool interactable) {
        this.ui.importButton.interactable = interactable;
        this.ui.createNewStampType.interactable = interactable;
        this.ui.createNewCategory.interactable = interactable;
    }
    /// <summary>
    /// Closes the old mode before the creator builds the new one. It then pushes the new view mode
    /// into every existing presenter and re-binds the delete and export toggles to the new mode's
    /// ToggleButtonData.
    /// </summary>
    private void SetMode(System.Func<IManageStampMode> modeCreator) {
        if (currentMode != null) {
            currentMode.Close();
        }
        currentMode = modeCreator();
        foreach (StampCategoryPresenterSpecific category in categories) {
            category.RefreshViewMode(currentMode.ListElementsMode);
        }
        ToggleButtonData deleteData = currentMode.deleteBtnData;
        ui5.ButtonToggle5 deleteButton = this.ui.deleteBtn;
        SubscribeAndRefreshVisibility(deleteButton, deleteData.isVisible);
        System.Collections.Generic.List<IGetEventedProperty<bool>> deleteInteractableFlags = new System.Collections.Generic.List<IGetEventedProperty<bool>>();
        deleteInteractableFlags.Add(GlobalObservers.manageStampsInteractableFlags);
        // A null isInteractable adds no condition of the mode's own, leaving only the global
        // interactable flag.
        if (deleteData.isInteractable != null) {
            deleteInteractableFlags.Add(deleteData.isInteractable);
        }
        AllTrueProps deleteInteractable = new AllTrueProps(deleteInteractableFlags);
        SubscribeAndRefreshInteractable(deleteButton, deleteInteractable);
        SubscribeAndRefreshState(deleteButton, deleteData.state);
        ToggleButtonData exportData = currentMode.exportBtnData;
        ui5.ButtonToggle5 exportButton = this.ui.exportBtn;
        System.Collections.Generic.List<IGetEventedProperty<bool>> exportVisibleFlags = new System.Collections.Generic.List<IGetEventedProperty<bool>>();
        exportVisibleFlags.Add(GlobalObservers.Is_Standalone);
        // Export is always hidden outside standalone builds; a null mode flag adds no further
        // condition.
        if (exportData.isVisible != null) {
            exportVisibleFlags.Add(exportData.isVisible);
        }
        AllTrueProps exportVisible = new AllTrueProps(exportVisibleFlags);
        SubscribeAndRefreshVisibility(exportButton, exportVisible);
        System.Collections.Generic.List<IGetEventedProperty<bool>> exportInteractableFlags = new System.Collections.Generic.List<IGetEventedProperty<bool>>();
        exportInteractableFlags.Add(GlobalObservers.manageStampsInteractableFlags);
        if (exportData.isInteractable != null) {
            exportInteractableFlags.Add(exportData.isInteractable);
        }
        AllTrueProps exportInteractable = new AllTrueProps(exportInteractableFlags);
        SubscribeAndRefreshInteractable(exportButton, exportInteractable);
        SubscribeAndRefreshState(exportButton, exportData.state);
        // The presenters' view mode changed above, so the list builder is marked dirty.
        this.ui.listBuilder.SetDirty();
    }
    private void SubscribeAndRefreshVisibility(ui5.ButtonToggle5 btn, IGetEventedProperty<bool> prop) {
        System.Action<UnityEngine.GameObject, bool> refresh = new System.Action<UnityEngine.GameObject, bool>((UnityEngine.GameObject go, bool val) => {
            go.SetActive(val);
        } );
        this.SubscribeAndRefresh<UnityEngine.GameObject>(btn.gameObject, prop, refresh);
    }
    private void SubscribeAndRefreshInteractable(ui5.ButtonToggle5 btn, IGetEventedProperty<bool> prop) {
        System.Action<ui5.Toggle5, bool> refresh = new System.Action<ui5.Toggle5, bool>((ui5.Toggle5 tgl, bool val) => {
            tgl.SetInteractable(val);
        } );
        this.SubscribeAndRefresh<ui5.Toggle5>(btn, prop, refresh);
    }
    private void SubscribeAndRefreshState(ui5.ButtonToggle5 btn, IGetEventedProperty<bool> prop) {
        System.Action<ui5.Toggle5, bool> refresh = new System.Action<ui5.Toggle5, bool>((ui5.Toggle5 tgl, bool val) => {
            tgl.SetState(val);
        } );
        this.SubscribeAndRefresh<ui5.Toggle5>(btn, prop, refresh);
    }
    /// <summary>
    /// Applies the property's value immediately and again on every change; the lambda reads
    /// prop.Value rather than the event argument. A null property counts as false, so a mode that
    /// gives no visibility or state flag leaves that button hidden or off.
    /// </summary>
    private void SubscribeAndRefresh<T>(T obj, IGetEventedProperty<bool> prop, System.Action<T, bool> Refresh) {
        if (prop != null) {
            prop.OnChanged += new System.Action<bool>((bool val) => {
                Refresh(obj, prop.Value);
            } );
            Refresh(obj, prop.Value);
            return;
        }
        Refresh(obj, false);
    }
    /// <summary>
    /// The non-short-circuit OR means hiding is skipped while the info panel does not exist yet,
    /// while showing always goes through ui.infoPanel.
    /// </summary>
    private void InfoVisibleFlags_OnStateChanged(bool visible) {
        if (this.ui.infoPanelExists | visible) {
            this.ui.infoPanel.IsVisible = visible;
        }
    }
    /// <summary>
    /// Toolbar clicks go to the handler the current mode placed in its button data; a null handler
    /// makes the click do nothing.
    /// </summary>
    private void HandleDeleteClick() {
        if (currentMode.deleteBtnData.clickHandler != null) {
            currentMode.deleteBtnData.clickHandler();
        }
    }
    private void HandleExportClick() {
        if (currentMode.exportBtnData.clickHandler != null) {
            currentMode.exportBtnData.clickHandler();
        }
    }
    /// <summary>
    /// Also the OnDone target of the export and delete modes, so finishing either one returns to
    /// regular mode.
    /// </summary>
    private void SetRegularMode() {
        SetMode(new System.Func<IManageStampMode>(RegularModeGetter));
    }
    /// <summary>
    /// The minimized mode is used during construction and whenever the screen is closed.
    /// </summary>
    private ManageStampsMinimizedMode EmptyModeGetter() {
        return new ManageStampsMinimizedMode();
    }
    /// <summary>
    /// The regular mode is built with the current selection, the shared data, the info panel and
    /// isInfoVisible. Its duplicate event leads to HandleDuplicate, and its export and delete
    /// events switch to the matching modes.
    /// </summary>
    private ManageStampsRegularMode RegularModeGetter() {
        ManageStampsRegularMode mode = new ManageStampsRegularMode(shared, selection.current, this.ui.infoPanel, isInfoVisible, this.ui);
        mode.OnDuplicate += new System.Action<vim.MarkerPreset>(HandleDuplicate);
        mode.OnExportClick += new System.Action(RegularModeExportHandler);
        mode.OnDeleteClick += new System.Action(RegularModeDeleteHandler);
        return mode;
    }
    private void RegularModeDeleteHandler() {
        SetMode(new System.Func<IManageStampMode>(DeleteModeGetter));
    }
    private void RegularModeExportHandler() {
        SetMode(new System.Func<IManageStampMode>(ExportModeGetter));
    }
    private ManageStampsExportMode ExportModeGetter() {
        ManageStampsExportMode mode = new ManageStampsExportMode(shared, this.ui);
        mode.OnDone += new System.Action(SetRegularMode);
        return mode;
    }
    private ManageStampsDeleteMode DeleteModeGetter() {
        ManageStampsDeleteMode mode = new ManageStampsDeleteMode(shared, this.ui);
        mode.OnDone += new System.Action(SetRegularMode);
        return mode;
    }
    /// <summary>
    /// Set by Update while the provider reports no user-created stamp or category. Its buttons
    /// import the default stamps or open the create-stamp dialog.
    /// </summary>
    private ManageStampsAddDefaultStamsMode AddDefaultTemplatesModeGetter() {
        ManageStampsAddDefaultStamsMode mode = new ManageStampsAddDefaultStamsMode(this.ui);
        mode.OnAddDefaultStampsClick += new System.Action(AddDemoStamps);
        mode.OnCreateTemplateClick += new System.Action(() => {
            CreateNewStamp(null);
        } );
        return mode;
    }
    /// <summary>
    /// Reconciles the presenters with the provider's categories. CheckNewAndDeleted pairs
    /// presenters with data through IsThisCategoryHolder, refreshes each matched presenter and
    /// stores its data index in Order, and returns the indices of data that has no presenter.
    /// Presenters whose isExist is false afterwards are released and removed.
    /// </summary>
    private void Refresh() {
        System.Collections.Generic.List<StampsCategory> categoriesData = new System.Collections.Generic.List<StampsCategory>(stampsProvider.GetCategories());
        System.Collections.Generic.List<int> newIndices = UIHelper.CheckNewAndDeleted<StampCategoryPresenterSpecific, StampsCategory>(categories, categoriesData, new System.Func<StampCategoryPresenterSpecific, StampsCategory, bool>((StampCategoryPresenterSpecific categoryPresenter, StampsCategory data) => {
            return categoryPresenter.IsThisCategoryHolder(data);
        } ), new System.Action<StampCategoryPresenterSpecific, StampsCategory, int>((StampCategoryPresenterSpecific categoryPresenter, StampsCategory data, int index) => {
            categoryPresenter.RefreshData(data);
            categoryPresenter.Order = index;
        } ));
        categories.RemoveAll(new System.Predicate<StampCategoryPresenterSpecific>((StampCategoryPresenterSpecific elem) => {
            if (!elem.isExist) {
                elem.ReleaseWithChildren();
                return true;
            }
            return false;
        } ));
        // The selection is looked up again by id because its presenter may have just been removed.
        // If the id is found nowhere, the selection is cleared. This runs before new category
        // presenters are added below, so a selected category whose presenter is only created in
        // this call is not found by the lookup.
        if (selection.current != null) {
            bool reselected = false;
            IManageStampListElement selected = selection.current;
            if (selected != null) {
                reselected = TrySelectItemById(selected.id, false);
            }
            if (!reselected) {
                ClearSelection();
            }
        }
        // Each new presenter takes its Order from the data index, its view mode from the current
        // mode and its open state from the saved per-category state. Plain clicks and multiselect
        // clicks go to the same handler, which passes both on to the current mode.
        foreach (int index in newIndices) {
            StampsCategory categoryData = categoriesData[index];
            StampCategoryPresenterCreateDataSpecific createData = GetCreateData(categoryData, currentMode.ListElementsMode, false);
            StampCategoryPresenterSpecific categoryModel = new StampCategoryPresenterSpecific(createData){Order = index};
            bool isOpen = DetermineCategoryOpenState(categoryData);
            categoryModel.ToggleOpen(isOpen);
            categoryModel.OnClick += new System.Action(() => {
                HandleCategoryModel_Click(categoryModel);
            } );
            categoryModel.OnMultiselectClick += new System.Action(() => {
                HandleCategoryModel_Click(categoryModel);
            } );
            categoryModel.OnTriangleClick += new System.Action(() => {
                HandleCategoryModelTriangleClick(categoryModel);
            } );
            categoryModel.OnStampClick += new System.Action<StampTypePresenterSpecific>((StampTypePresenterSpecific st) => {
                HandleStamp_Click(categoryModel, st);
            } );
            categoryModel.OnStampPointerDownWasOccurred += new System.Action<UnityEngine.EventSystems.PointerEventData, StampTypePresenterSpecific>(Stamp_OnPointerDownWasOccurredHandler);
            categoryModel.OnStampPointerUpWasOccurred += new System.Action<UnityEngine.EventSystems.PointerEventData, StampTypePresenterSpecific>(Stamp_OnPointerUpWasOccurredHandler);
            categoryModel.OnDropWasOccurred += new System.Action<StampsCategory>(Category_OnDropWasOccurredHandler);
            categoryModel.OnReadyToDropWasOccurred += new System.Action(() => {
                Category_OnReadyToDropWasOccurredHandler(categoryModel);
            } );
            categoryModel.OnStampMultiselectClick += new System.Action<StampTypePresenterSpecific>((StampTypePresenterSpecific st) => {
                HandleStamp_Click(categoryModel, st);
            } );
            categoryModel.OnBrokenClick += new System.Action(() => {
                HandleCategoryBrokenClick(categoryModel);
            } );
            categoryModel.OnStampBrokenClick += new System.Action<StampTypePresenterSpecific>((StampTypePresenterSpecific st) => {
                HandleStampBrokenClick(st);
            } );
            categories.Add(categoryModel);
        }
        // Sorting by Order restores provider order. For example, matched presenters given indices
        // 0 and 2 plus a new one at index 1 end up ordered 0, 1, 2.
        categories.Sort(new System.Comparison<StampCategoryPresenterSpecific>(CompareElements));
        this.ui.listBuilder.SetDirty();
    }
    /// <summary>
    /// Refresh always passes false for isMultiselected, and the layout is always the full list.
    /// </summary>
    private StampCategoryPresenterCreateDataSpecific GetCreateData(StampsCategory categoryData, ManageStampsUI.ViewMode viewMode, bool isMultiselected) {
        return new StampCategoryPresenterCreateDataSpecific(){categoryData = categoryData, categoryPrefab = this.ui.categoryPrefab, stampPrefab = this.ui.stampPrefab, layoutMode = StampsListUI.ListMode.FULL_LIST, viewMode = viewMode, createFunc = new System.Func<StampTypePresenterCreateData<StampType>, StampTypePresenterSpecific>(CreatePresenterFunc), isMultiselected = isMultiselected};
    }
    private StampTypePresenterSpecific CreatePresenterFunc(StampTypePresenterCreateData<StampType> data) {
        return new StampTypePresenterSpecific(data);
    }
    /// <summary>
    /// Only the left/right arrow handlers check this. It blocks them while the screen is hidden or
    /// an input field has had focus within the last two frames.
    /// </summary>
    private bool CanUseHotkeys() {
        return isVisible.Value && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames;
    }
    bool input2.IToggleConsumer.IsActive {
        get {
            return isVisible.Value;
        }
    }
    /// <summary>
    /// Registers the current-mode consumer, the common triggers and the up/down arrow consumer in
    /// one queue, in that order, then registers this object with the input system, which reaches
    /// the queue through Consume and Fill.
    /// </summary>
    private void InitHotkeys() {
        UpDownArrowsConsumer arrowsConsumer = new UpDownArrowsConsumer();
        arrowsConsumer.HandleArrow += new System.Action<bool, input2.IReusableData>(HandleArrow);
        queue = new input2.tools.ConsumersQueueAll("Manage Stamps", true);
        queue.Register(GenerateCurrentModeConsumer());
        queue.Register(GenerateCommonConsumer());
        queue.Register(new input2.tools.ConsumerWrapper(arrowsConsumer, null));
        aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
    }
    void input2.IConsumer.Consume(input2.IReusableData inputData) {
        queue.Consume(inputData);
    }
    /// <summary>
    /// ConsumeByCurrentMode reads currentMode on every input, so swapping modes needs no
    /// re-registration.
    /// </summary>
    private input2.IToggleConsumer GenerateCurrentModeConsumer() {
        return new input2.tools.CutomConsumer(null, new System.Action<input2.IReusableData>(ConsumeByCurrentMode), new System.Action<input2.Input2Log>(FillUILog));
    }
    /// <summary>
    /// Log entries are written only when the info panel already exists.
    /// </summary>
    private void FillUILog(input2.Input2Log log) {
        infoLogPanel()?.Fill(log);
    }
    private input2.IToggleConsumer infoLogPanel() {
        if (!this.ui.infoPanelExists) {
            return null;
        }
        return this.ui.infoPanel;
    }
    private void ConsumeByCurrentMode(input2.IReusableData inputData) {
        if (currentMode != null) {
            currentMode.Consume(inputData);
        }
    }
    /// <summary>
    /// Right arrow opens and left arrow closes the selected category; Page Up/Down, Home and End
    /// scroll the list.
    /// </summary>
    private input2.IToggleConsumer GenerateCommonConsumer() {
        System.Collections.Generic.List<input2.TriggerData> triggers = new System.Collections.Generic.List<input2.TriggerData>();
        triggers.Add(new input2.TriggerData("Open Folder", new System.Action(HandleRightArrow), new input2.HotKeyConfig[]{new input2.HotKeyConfig(UnityEngine.KeyCode.RightArrow, input2.HotkeyOptions.ArrowLike)}));
        triggers.Add(new input2.TriggerData("Close Folder", new System.Action(HandleLeftArrow), new input2.HotKeyConfig[]{new input2.HotKeyConfig(UnityEngine.KeyCode.LeftArrow, input2.HotkeyOptions.ArrowLike)}));
        triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(new System.Action<bool>(KeysPageUpAndDownHandler)));
        triggers.Add(new input2.TriggerData("Key Home", new System.Action(KeyHomeHandler), UnityEngine.KeyCode.Home));
        triggers.Add(new input2.TriggerData("Key End", new System.Action(KeyEndHandler), UnityEngine.KeyCode.End));
        return new input2.tools.TriggersContainer("Common", triggers);
    }
    /// <summary>
    /// The helper derives the next offset from the current top offset and the viewport height, and
    /// the offset is applied at once.
    /// </summary>
    private void KeysPageUpAndDownHandler(bool down) {
        this.ui.listBuilder.SetTopOffsetNow(PageUpPageDownHelper.GetNextPagePos(down, this.ui.listBuilder.GetTopOffset(), this.ui.listBuilder.GetViewportHeight()));
    }
    private void KeyHomeHandler() {
        this.ui.listBuilder.SetTopOffsetNow(0f);
    }
    private void KeyEndHandler() {
        // End uses the total content height as the new top offset.
        this.ui.listBuilder.SetTopOffsetNow(this.ui.listBuilder.GetContentHeight());
    }
    void input2.IConsumer.Fill(input2.Input2Log log) {
        queue.Fill(log);
    }
    private void HandleLeftArrow() {
        HandleLeftRightArrow(true);
    }
    private void HandleRightArrow() {
        HandleLeftRightArrow(false);
    }
    /// <summary>
    /// Acts only when the selection is a category: left asks for it closed, right asks for it open,
    /// and nothing happens if it is already in that state or the selection is a stamp.
    /// </summary>
    private void HandleLeftRightArrow(bool left) {
        if (CanUseHotkeys() && selection.current != null) {
            StampCategoryPresenterSpecific categoryModel = selection.current as StampCategoryPresenterSpecific;
            bool open = !left;
            if (categoryModel != null && categoryModel.IsOpen != open) {
                ToggleCategoryOpen(categoryModel, open);
            }
        }
    }
    /// <summary>
    /// Moves the selection to the neighbouring row of the visible list and scrolls to it; nothing
    /// happens when no neighbour is returned. Unlike left/right, this path does not call
    /// CanUseHotkeys.
    /// </summary>
    private void HandleArrow(bool down, input2.IReusableData inputData) {
        IManageStampListElement next = FindConsecutiveElem(selection.current, down) as IManageStampListElement;
        if (next != null) {
            Select(next, true);
        }
    }
    /// <summary>
    /// Flattens the list builder's visible rows, so elements inside collapsed categories are
    /// skipped, then asks ListUtil for the row before or after currentItem.
    /// </summary>
    public IStampListElement FindConsecutiveElem(IStampListElement currentItem, bool next) {
        return aux.ListUtil.FindConsecutiveElem<IStampListElement>(this.ui.listBuilder.GetFullVisibleList().ConvertAll<IStampListElement>(new System.Converter<StampsListBuilder<StampCategoryPresenterSpecific, StampsCategory, StampTypePresenterSpecific, StampType>.ElementHeight, IStampListElement>((StampsListBuilder<StampCategoryPresenterSpecific, StampsCategory, StampTypePresenterSpecific, StampType>.ElementHeight t) => {
            return t.elem;
        } )), currentItem, next, null, true);
    }
    private bool TrySelectItemById(IStampDataForCreation data, bool moveScroll) {
        return TrySelectItemById(data.id, moveScroll);
    }
    /// <summary>
    /// Checks category ids first, then each category's stamps, and selects the first match. It
    /// searches the presenters rather than the provider, so an item is found only after Refresh has
    /// made a presenter for it.
    /// </summary>
    private bool TrySelectItemById(string id, bool moveScroll) {
        StampCategoryPresenterSpecific categoryModel = categories.Find(new System.Predicate<StampCategoryPresenterSpecific>((StampCategoryPresenterSpecific cat) => {
            return cat.category.id == id;
        } ));
        if (categoryModel != null) {
            Select(categoryModel, moveScroll);
            return true;
        }
        foreach (StampCategoryPresenterSpecific category in categories) {
            StampTypePresenterSpecific stampModel = category.TryGetStampById(id);
            if (stampModel != null) {
                Select(stampModel, moveScroll);
                return true;
            }
        }
        return false;
    }
    private int CompareElements(StampCategoryPresenterSpecific x, StampCategoryPresenterSpecific y) {
        return x.Order.CompareTo(y.Order);
    }
    /// <summary>
    /// The previous selection is captured before Select replaces it, so the mode receives both the
    /// old and the new element.
    /// </summary>
    private void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel) {
        IManageStampListElement previousSelection = selection.current;
        Select(stampModel, false);
        currentMode.HandleStamp_Click(categoryModel, stampModel, previousSelection);
    }
    private void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel) {
        IManageStampListElement previousSelection = selection.current;
        Select(categoryModel, false);
        currentMode.HandleCategoryModel_Click(categoryModel, previousSelection);
    }
    private void HandleCategoryModelTriangleClick(StampCategoryPresenterSpecific categoryModel) {
        ToggleCategoryOpen(categoryModel, !categoryModel.IsOpen);
    }
    private void ClearSelection() {
        Select(null, false);
    }
    /// <summary>
    /// The path for selection changes the mode must hear about. Scrolling happens only when
    /// requested and the item is not null.
    /// </summary>
    private void Select(IManageStampListElement item, bool moveScroll = false) {
        selection.Set(item);
        currentMode.HandleSelectionChanged(item);
        if (moveScroll && item != null) {
            this.ui.listBuilder.FocusOnDrawableElement(item);
        }
    }
    /// <summary>
    /// The filter limits the dialog to .vimtmpl preset files.
    /// </summary>
    private void HandleImportClick() {
        NativeDialogs.OpenSelectFileDialog(new System.Action<bool, string[]>(ImportFileCallback), _importFilter, false);
    }
    /// <summary>
    /// A cancelled dialog is ignored, and any count other than exactly one file is logged as an
    /// error. Only a successful parse sends the presets to the UI importer and records the
    /// statistic; a failed parse does nothing further.
    /// </summary>
    private void ImportFileCallback(bool slected, string[] fileNames) {
        if (!slected) {
            return;
        }
        if (fileNames.Length != 1) {
            UnityEngine.Debug.LogError("Stamps import presets error: wrong files number");
            return;
        }
        string fileName = fileNames[0];
        System.Collections.Generic.List<vim.MarkerPreset> presets;
        if (vim.Marker.api.Presets.Import(fileName, out presets).IsOk) {
            Statistics.AddStat((vim.StatActionType)127, null);
            this.ui._importer.ImportPresets(presets);
        }
    }
    private void AddDemoStamps() {
        StampsHelper.ImportDefaultStampsIntoProject_WithMessage(null);
    }
    /// <summary>
    /// Any provider change rebuilds the list now and leaves the empty-state check to the next
    /// Update.
    /// </summary>
    private void OnModelChanged() {
        checkForEmptyStateNextFrame = true;
        Refresh();
    }
    /// <summary>
    /// Switches to the add-defaults mode when no user-created stamp or category exists, and back to
    /// regular mode once one does. A mode that already matches the state is left alone.
    /// </summary>
    private void Update() {
        if (checkForEmptyStateNextFrame) {
            checkForEmptyStateNextFrame = false;
            if (currentMode is ManageStampsAddDefaultStamsMode && stampsProvider.HasStampOrCategoryCreatedByUser()) {
                SetRegularMode();
                return;
            }
            if (!(currentMode is ManageStampsAddDefaultStamsMode) && !stampsProvider.HasStampOrCategoryCreatedByUser()) {
                SetMode(new System.Func<IManageStampMode>(AddDefaultTemplatesModeGetter));
            }
        }
    }
    /// <summary>
    /// Drag state is reset every frame in which Escape is held, the left button is up or the cursor
    /// is hidden. A drag therefore ends even if OnEndDrag never arrives, and cached grab points
    /// only last while the button is held.
    /// </summary>
    private void LateUpdate() {
        if (!waitedAfterEditModeClosed.Value) {
            if (waitExtraFrame > 0) {
                waitExtraFrame--;
            } else {
                waitedAfterEditModeClosed.Value = true;
            }
        }
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.Escape) || !UnityEngine.Input.GetMouseButton(0) || !UnityEngine.Cursor.visible) {
            ResetDragData();
        }
        ScrollWhileDragging();
    }
    /// <summary>
    /// Back first tries the screen given at Open; if GoBack cannot go there, the features
    /// controller reverts to its previous state.
    /// </summary>
    private void HandleBackClick() {
        if (!GoBack()) {
            aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
        }
    }
    /// <summary>
    /// The 2D stamps and sheet issue-tracker targets need a remembered sheet UUID and fail without
    /// one. The 3D stamps and scene issue-tracker targets always succeed, and NOT_SET or any other
    /// value returns false.
    /// </summary>
    private bool GoBack() {
        if (returnMode == ManageStampsUI.ReturnMode.STAMPS_2D) {
            if (!string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID)) {
                aux.LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.STAMPS));
                return true;
            }
        } else {
            if (returnMode == ManageStampsUI.ReturnMode.STAMPS_3D) {
                Scene3DHelper.LoadSceneAndOpenStamps3D(default(SelectStampMode3D.SpecificOpenData));
                return true;
            }
            if (returnMode == ManageStampsUI.ReturnMode.SHEETS_ISSUE_TRACKER) {
                if (!string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID)) {
                    aux.LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.ISSUE_TRACKER));
                    return true;
                }
            } else if (returnMode == ManageStampsUI.ReturnMode.SCENE_ISSUE_TRACKER) {
                aux.LSingleton<global::ui.screens.SceneScreenLogic>.Instance.OpenWithIssueTracker();
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A role value of 1 is looked up by GUID as a stamp and duplicated through the create-stamp
    /// dialog. A role value of 2 is looked up as a category and duplicated through the
    /// create-category dialog, but only if it yields preset data. Other roles, or GUIDs that are
    /// not found, do nothing beyond the statistic.
    /// </summary>
    private void HandleDuplicate(vim.MarkerPreset preset) {
        Statistics.AddStat((vim.StatActionType)125, null);
        if (preset.node_role == (vim.MarkerPreset.NodeRole)1) {
            StampType stamp = stampsProvider.GetStampByGuid(preset.GUID);
            if (stamp != null) {
                CreateNewStamp(stamp);
                return;
            }
        } else if (preset.node_role == (vim.MarkerPreset.NodeRole)2) {
            StampsCategory category = stampsProvider.GetCategoryByGuid(preset.GUID);
            if (category != null) {
                vim.MarkerPreset categoryPreset = category.TryGetVimData();
                if (!(categoryPreset is null)) {
                    CreateNewCategory(categoryPreset);
                }
            }
        }
    }
    /// <summary>
    /// The optional source preset reaches HandleCategoryCreate through the dialog's create
    /// callback.
    /// </summary>
    private void CreateNewCategory(vim.MarkerPreset duplicateFromCategory = null) {
        aux.Singleton<CreateStampCategoryMessageBox>.Instance.Open(new System.Action(HandleCategoryCancel), new System.Action<string>((string name) => {
            HandleCategoryCreate(name, duplicateFromCategory);
        } ));
    }
    /// <summary>
    /// Empty names are ignored. If a category with the same name exists, that category is selected
    /// instead of creating a duplicate. Otherwise a new or copied preset is titled, added and
    /// looked up by GUID, and selected with scrolling when the provider returns it.
    /// </summary>
    private void HandleCategoryCreate(string name, vim.MarkerPreset duplicateFromCategory = null) {
        if (!string.IsNullOrEmpty(name)) {
            StampsCategory existing = stampsProvider.GetCategories().Find(new System.Predicate<StampsCategory>((StampsCategory cat) => {
                return cat.nameStr == name;
            } ));
            if (existing == null) {
                vim.MarkerPreset preset;
                if (duplicateFromCategory is null) {
                    preset = new vim.MarkerPreset((vim.MarkerPreset.NodeRole)2, name);
                } else {
                    preset = vim.MarkerPreset.CreateNewBasedOn(duplicateFromCategory);
                    preset.Title = name;
                }
                Statistics.AddStat((vim.StatActionType)124, null);
                vim.Marker.api.Presets.Add(new System.Collections.Generic.List<vim.MarkerPreset>(){preset});
                StampsCategory created = stampsProvider.GetCategoryByGuid(preset.GUID);
                if (created != null) {
                    TrySelectItemById(created.id, true);
                    return;
                }
            } else {
                TrySelectItemById(existing.id, true);
            }
        }
    }
    private void HandleCategoryCancel() {
    }
    /// <summary>
    /// isEdit is false because this path only creates. The dialog receives its own copy of the
    /// category list and a suggested default category.
    /// </summary>
    private void CreateNewStamp(StampType duplicateFromStamp = null) {
        bool isEdit = false;
        StampsCategory defaultCategory = DetermineDefaultCategoryForNewStamp(duplicateFromStamp);
        System.Collections.Generic.List<StampsCategory> allCategories = new System.Collections.Generic.List<StampsCategory>(stampsProvider.GetCategories());
        aux.Singleton<CreateStampTypeMessageBox>.Instance.Open(stampsProvider, isEdit, allCategories, new System.Action(HandleCancelCreateStamp), new System.Action<CreateStampTypeMessageBox.ReturnData>((CreateStampTypeMessageBox.ReturnData data) => {
            HandleFinishCreateStamp(data, duplicateFromStamp);
        } ), defaultCategory);
    }
    /// <summary>
    /// A duplicate goes into its source's category. Otherwise the selected element's category is
    /// suggested, except that a lone IsNoCategory category is dropped. With more than one category
    /// and no suggestion, the first category that is not IsNoCategory is used. For example,
    /// [NoCategory, A] with nothing selected gives A, while [NoCategory] alone with it selected
    /// gives null.
    /// </summary>
    private StampsCategory DetermineDefaultCategoryForNewStamp(StampType duplicateFromStamp) {
        StampsCategory category = null;
        if (duplicateFromStamp != null) {
            category = duplicateFromStamp.category;
        } else {
            if (selection.current != null) {
                category = selection.current.GetCategory();
            }
            bool hasSingleCategory = categories.Count == 1;
            bool isNoCategory = category != null && category.IsNoCategory;
            if (hasSingleCategory & isNoCategory) {
                category = null;
            }
            if (!hasSingleCategory && category == null) {
                StampCategoryPresenterSpecific firstRealCategory = categories.Find(new System.Predicate<StampCategoryPresenterSpecific>((StampCategoryPresenterSpecific cat) => {
                    return !cat.category.IsNoCategory;
                } ));
                if (firstRealCategory != null) {
                    category = firstRealCategory.category;
                }
            }
        }
        return category;
    }
    /// <summary>
    /// If no existing category was chosen but a new name was typed, a category preset is created in
    /// the same batch and becomes the stamp's parent. Otherwise the chosen category's GUID is used
    /// when TryGetGuid supplies one, and Guid.Empty is kept when it does not. The stamp is built
    /// fresh or copied from the source, then titled and abbreviated from the dialog data. All
    /// presets are added in one call with the category first, and the new stamp is selected if
    /// found.
    /// </summary>
    private void HandleFinishCreateStamp(CreateStampTypeMessageBox.ReturnData createData, StampType duplicateFromStamp = null) {
        System.Collections.Generic.List<vim.MarkerPreset> presets = new System.Collections.Generic.List<vim.MarkerPreset>();
        vim.MarkerPreset newCategory = null;
        StampsCategory selectedCategory = createData.selectedCategory;
        if (selectedCategory == null && !string.IsNullOrEmpty(createData.newCategoryName)) {
            newCategory = new vim.MarkerPreset((vim.MarkerPreset.NodeRole)2, createData.newCategoryName);
            presets.Add(newCategory);
            Statistics.AddStat((vim.StatActionType)124, null);
        }
        vim.MarkerPreset stampPreset;
        if (duplicateFromStamp == null) {
            stampPreset = new vim.MarkerPreset((vim.MarkerPreset.NodeRole)1, createData.Description);
        } else {
            stampPreset = vim.MarkerPreset.CreateNewBasedOn(duplicateFromStamp.vimStampData);
            stampPreset.Title = createData.Description;
        }
        stampPreset.StampAbbr = createData.ABR;
        System.Guid parentGuid = System.Guid.Empty;
        if (!(newCategory is null)) {
            parentGuid = newCategory.GUID;
        } else {
            System.Guid categoryGuid;
            if (selectedCategory != null && selectedCategory.TryGetGuid(out categoryGuid)) {
                parentGuid = categoryGuid;
            }
        }
        stampPreset.ParentGUID = parentGuid;
        Statistics.AddStat((vim.StatActionType)123, null);
        presets.Add(stampPreset);
        if (presets.Count > 0) {
            vim.Marker.api.Presets.Add(presets);
        }
        StampType createdStamp = stampsProvider.GetStampByGuid(stampPreset.GUID);
        if (createdStamp != null) {
            TrySelectItemById(createdStamp, true);
        }
    }
    private void HandleCancelCreateStamp() {
    }
    /// <summary>
    /// Saves the resulting open state under the category id, so DetermineCategoryOpenState restores
    /// it when presenters are created again.
    /// </summary>
    private void ToggleCategoryOpen(StampCategoryPresenterSpecific categoryModel, bool open) {
        categoryModel.ToggleOpen(open);
        this.ui.listBuilder.SetDirty();
        aux.LSingleton<LastCategoriesState>.Instance.SaveCategoryState(categoryModel.category.id, categoryModel.IsOpen);
    }
    /// <summary>
    /// Categories with no saved state start closed.
    /// </summary>
    private bool DetermineCategoryOpenState(StampsCategory category) {
        bool? state = aux.LSingleton<LastCategoriesState>.Instance.GetCategoryState(category.id);
        if (!state.HasValue) {
            return false;
        }
        return state.Value;
    }
    private Stamps stampsProvider {
        get {
            return aux.LSingleton<Stamps>.Instance;
        }
    }
    /// <summary>
    /// Assigning the same node does nothing. Otherwise the old node's highlight is switched off
    /// before the new one's is switched on, so at most one category is highlighted at a time.
    /// </summary>
    private StampCategoryPresenterSpecific DropToNode {
        get {
            return _dropToNode;
        }
        set {
            if (ReferenceEquals(_dropToNode, value)) {
                return;
            }
            if (_dropToNode != null) {
                _dropToNode.ToggleHighlight(false);
            }
            _dropToNode = value;
            if (_dropToNode != null) {
                _dropToNode.ToggleHighlight(true);
            }
        }
    }
    /// <summary>
    /// Reports whether a drop target was cleared, for ResetDragData's result.
    /// </summary>
    public bool ResetDropPosition() {
        bool hadDropNode = DropToNode != null;
        DropToNode = null;
        return hadDropNode;
    }
    /// <summary>
    /// Returns true if anything was cleared: a drop target, an active drag or spawned dragables.
    /// The non-short-circuit OR makes ReleaseAllDragables run even when changed is already true.
    /// </summary>
    public bool ResetDragData() {
        bool changed = ResetDropPosition() | isDraggingMode;
        isDraggingMode = false;
        lastPointedNode = null;
        this.ui.dragDemultiplexer.Output = DragDemultiplexer.OutputEnum.None;
        return changed | ReleaseAllDragables();
    }
    /// <summary>
    /// Left button only. It stores where the pointer sits inside the pressed stamp; only stamp
    /// presenters get a stored position. On touch devices without a mouse, the selection and
    /// dragable are set up right here; with a mouse this waits for OnBeginDrag.
    /// </summary>
    public void OnInitializePotentialDrag(UnityEngine.EventSystems.PointerEventData eventData) {
        if (eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) {
            return;
        }
        StampTypePresenterSpecific node = lastPointedNode as StampTypePresenterSpecific;
        StoreInitialPositionForNode(eventData, node);
        if (TouchInput.TouchablePlatform && !UnityEngine.Input.mousePresent) {
            selection.Set(node);
            InitializeDragablesForNode(node);
        }
    }
    /// <summary>
    /// A drag is refused while the export or delete toggle state is on. If no grab point was
    /// stored, no dragable appears, but drag mode still starts, so a drop can still move the
    /// selected stamp.
    /// </summary>
    public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData) {
        if (currentMode.exportBtnData.state.Value || currentMode.deleteBtnData.state.Value) {
            return;
        }
        isDraggingMode = true;
        if (!TouchInput.TouchablePlatform || UnityEngine.Input.mousePresent) {
            IManageStampListElement node = lastPointedNode;
            selection.Set(node);
            InitializeDragablesForNode(node);
        }
    }
    /// <summary>
    /// Moves the dragables and updates the drop highlight on each drag event, then marks the event
    /// as used.
    /// </summary>
    public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData) {
        if (!isDraggingMode) {
            return;
        }
        RepaintDragables(eventData);
        HighlightDropPosition(eventData);
        eventData.Use();
    }
    public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) {
        isDraggingMode = false;
        ResetDragData();
    }
    /// <summary>
    /// The stored position is the pointer in the view's local space, shifted by the dragables
    /// holder's x position; the stored size is the view's sizeDelta.
    /// </summary>
    private void StoreInitialPositionForNode(UnityEngine.EventSystems.PointerEventData eventData, StampTypePresenterSpecific node) {
        if (node == null) {
            return;
        }
        ui6.StampTypeView view = node.GEtView();
        if (view == null) {
            return;
        }
        UnityEngine.RectTransform rectTransform = view.transform as UnityEngine.RectTransform;
        UnityEngine.Vector2 localPoint = UnityEngine.Vector2.zero;
        UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, aux.UnityHelpers.UICamera, out localPoint);
        localPoint.x += this.ui.dragablesHolder.rect.position.x;
        UnityEngine.Rect initialRect = new UnityEngine.Rect(localPoint, rectTransform.sizeDelta);
        node2InitialViewRectCache.Add(node, initialRect);
    }
    /// <summary>
    /// Without a grab point stored by OnInitializePotentialDrag, no dragable is created.
    /// </summary>
    private void InitializeDragablesForNode(IManageStampListElement node) {
        if (node == null) {
            return;
        }
        UnityEngine.Rect initialRect;
        if (!node2InitialViewRectCache.TryGetValue(node, out initialRect)) {
            return;
        }
        UnityEngine.RectTransform rectTransform = SpawnDragable(node).transform as UnityEngine.RectTransform;
        rectTransform.position = initialRect.position;
        rectTransform.sizeDelta = initialRect.size;
    }
    /// <summary>
    /// Reuses the node's cached view if it has one; otherwise it spawns one from the pool, names it
    /// after the node id and caches it. The ActionDisposer wraps both return paths, and its action
    /// parents the view under the dragables holder.
    /// </summary>
    private DragableView SpawnDragable(IManageStampListElement node) {
        DragableView view = GetDraggableView(node);
        using (new aux.ActionDisposer(new System.Action(() => {
            if (view == null) {
                return;
            }
            view.transform.SetParent(this.ui.dragablesHolder, false);
        } ))) {
            if (view != null) {
                return view;
            }
            view = ObjectPoolExtensions.Spawn<DragableView>(this.ui.dragableViewPrefab);
            view.name = string.Format("{0}.dragable", node.id);
            node2dragableViewCache.Add(node, view);
            return view;
        }
    }
    /// <summary>
    /// Releases every spawned view and clears both caches, including grab points of nodes that
    /// never got a dragable.
    /// </summary>
    public bool ReleaseAllDragables() {
        bool hadDragables = node2dragableViewCache.Count > 0;
        foreach (System.Collections.Generic.KeyValuePair<IManageStampListElement, DragableView> pair in node2dragableViewCache) {
            pair.Value.Release();
        }
        node2dragableViewCache.Clear();
        node2InitialViewRectCache.Clear();
        return hadDragables;
    }
    private DragableView GetDraggableView(IManageStampListElement node) {
        if (node == null) {
            return null;
        }
        DragableView view;
        if (node2dragableViewCache.TryGetValue(node, out view)) {
            return view;
        }
        return null;
    }
    /// <summary>
    /// Each dragable is shifted by the distance between the pointer, taken in the view's local
    /// space, and the stored grab point. This keeps the grabbed spot under the pointer as it moves.
    /// </summary>
    private void RepaintDragables(UnityEngine.EventSystems.PointerEventData eventData) {
        foreach (System.Collections.Generic.KeyValuePair<IManageStampListElement, DragableView> pair in node2dragableViewCache) {
            IManageStampListElement node = pair.Key;
            DragableView view = pair.Value;
            UnityEngine.Rect initialRect;
            if (node2InitialViewRectCache.TryGetValue(node, out initialRect)) {
                UnityEngine.RectTransform rectTransform = view.transform as UnityEngine.RectTransform;
                UnityEngine.Vector2 localPoint = UnityEngine.Vector2.zero;
                UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, aux.UnityHelpers.UICamera, out localPoint);
                rectTransform.anchoredPosition = rectTransform.anchoredPosition + (localPoint - initialRect.position);
            }
        }
    }
    /// <summary>
    /// Clears the old target first. Then, only during a drag over the scroll viewport, hovered
    /// objects are checked from last to first, and the first category or stamp view found raises
    /// its ready-to-drop event; a category's event sets DropToNode through
    /// Category_OnReadyToDropWasOccurredHandler. With no such view hovered, the last category
    /// becomes the target.
    /// </summary>
    private void HighlightDropPosition(UnityEngine.EventSystems.PointerEventData eventData) {
        ResetDropPosition();
        if (!isDraggingMode) {
            return;
        }
        if (!eventData.hovered.Contains(this.ui.scrollViewport.gameObject)) {
            return;
        }
        for (int i = eventData.hovered.Count - 1; i >= 0; i--) {
            ui6.StampCategoryView categoryView = eventData.hovered[i].GetComponent<ui6.StampCategoryView>();
            if (categoryView != null) {
                categoryView.FireOnReadyToDrop();
                return;
            }
            ui6.StampTypeView stampView = eventData.hovered[i].GetComponent<ui6.StampTypeView>();
            if (stampView != null) {
                stampView.FireOnReadyToDrop();
                return;
            }
        }
        DropToNode = categories != null && categories.Count > 0 ? categories[categories.Count - 1] : null;
    }
    /// <summary>
    /// Unless a drag is already running, the press is forwarded to the drag demultiplexer, and a
    /// left-button press records the stamp for a later drag.
    /// </summary>
    private void Stamp_OnPointerDownWasOccurredHandler(UnityEngine.EventSystems.PointerEventData eventData, StampTypePresenterSpecific presenter) {
        if (isDraggingMode) {
            return;
        }
        this.ui.dragDemultiplexer.OnPointerDown(eventData);
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) {
            lastPointedNode = presenter;
        }
    }
    /// <summary>
    /// Unless a drag is already running, the release is forwarded to the demultiplexer, and a
    /// left-button release forgets the pressed stamp.
    /// </summary>
    private void Stamp_OnPointerUpWasOccurredHandler(UnityEngine.EventSystems.PointerEventData eventData, StampTypePresenterSpecific presenter) {
        if (isDraggingMode) {
            return;
        }
        this.ui.dragDemultiplexer.OnPointerUp(eventData);
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) {
            lastPointedNode = null;
        }
    }
    /// <summary>
    /// Runs every LateUpdate and acts only during a drag, with the mouse horizontally inside the
    /// viewport. The negated y is compared with 24 and with height minus 24, and the list moves 24
    /// units per frame past either edge. For example, with height 400, y 10 lowers the offset by
    /// 24, y 390 raises it by 24, and y 200 does nothing.
    /// </summary>
    private void ScrollWhileDragging() {
        if (!isDraggingMode) {
            return;
        }
        UnityEngine.Vector2 localPoint = UnityEngine.Vector2.zero;
        if (!UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(this.ui.scrollViewport, UnityEngine.Input.mousePosition, aux.UnityHelpers.UICamera, out localPoint)) {
            return;
        }
        UnityEngine.Rect viewportRect = this.ui.scrollViewport.rect;
        if (localPoint.x < 0f || localPoint.x > viewportRect.width) {
            return;
        }
        float edgeSize = 24f;
        float topEdge = edgeSize;
        float bottomEdge = viewportRect.height - edgeSize;
        localPoint.y *= -1f;
        if (localPoint.y > topEdge && localPoint.y < bottomEdge) {
            return;
        }
        float topOffset = this.ui.listBuilder.GetTopOffset();
        float scrollStep = 24f;
        if (localPoint.y < topEdge) {
            topOffset -= scrollStep;
        } else if (localPoint.y > bottomEdge) {
            topOffset += scrollStep;
        }
        this.ui.listBuilder.SetTopOffsetNow(topOffset);
        this.ui.listBuilder.SetDirty();
    }
    /// <summary>
    /// Uses the same hovered search as HighlightDropPosition but fires drop events instead.
    /// Releasing over the viewport where no category or stamp view is hovered passes the last
    /// category to the drop handler.
    /// </summary>
    public void OnDrop(UnityEngine.EventSystems.PointerEventData eventData) {
        if (!isDraggingMode) {
            return;
        }
        if (!eventData.hovered.Contains(this.ui.scrollViewport.gameObject)) {
            return;
        }
        for (int i = eventData.hovered.Count - 1; i >= 0; i--) {
            ui6.StampCategoryView categoryView = eventData.hovered[i].GetComponent<ui6.StampCategoryView>();
            if (categoryView != null) {
                categoryView.FireOnDropEvnt();
                return;
            }
            ui6.StampTypeView stampView = eventData.hovered[i].GetComponent<ui6.StampTypeView>();
            if (stampView != null) {
                stampView.FireOnDropEvnt();
                return;
            }
        }
        if (categories != null && categories.Count > 0) {
            StampCategoryPresenterSpecific lastCategory = categories[categories.Count - 1];
            Category_OnDropWasOccurredHandler(lastCategory.category);
        }
    }
    /// <summary>
    /// Only a selected stamp can be moved, and a null target category is ignored. The move goes to
    /// the provider, whose change event then rebuilds the list.
    /// </summary>
    private void Category_OnDropWasOccurredHandler(StampsCategory newCategory) {
        StampTypePresenterSpecific stampModel = selection.current as StampTypePresenterSpecific;
        if (stampModel == null) {
            return;
        }
        if (newCategory == null) {
            return;
        }
        StampType stamp = stampModel.stamp;
        stampsProvider.MoveStampToCategory(stamp, newCategory);
    }
    private void Category_OnReadyToDropWasOccurredHandler(StampCategoryPresenterSpecific model) {
        DropToNode = model;
    }
    /// <summary>
    /// Collects what the category's preset is missing and shows it in the broken-stamp message. The
    /// fix action captures that preset and missing set, and removes them from the preset.
    /// </summary>
    private void HandleCategoryBrokenClick(StampCategoryPresenterSpecific model) {
        vim.MarkerPreset preset = model.TryGetCategoryData();
        StampBrokenHelper.MissingsDict missings = StampBrokenHelper.TryGetMissingsInPreset(preset);
        brokenStampMessage.Show(model.category, missings, new System.Action(() => {
            StampBrokenHelper.RemoveMissingsFromPreset(preset, missings);
        } ));
    }
    /// <summary>
    /// Same flow as the category case, but using the stamp's preset and the stamp itself.
    /// </summary>
    private void HandleStampBrokenClick(StampTypePresenterSpecific model) {
        vim.MarkerPreset preset = model.TryGetStampData();
        StampBrokenHelper.MissingsDict missings = StampBrokenHelper.TryGetMissingsInPreset(preset);
        brokenStampMessage.Show(model.stamp, missings, new System.Action(() => {
            StampBrokenHelper.RemoveMissingsFromPreset(preset, missings);
        } ));
    }
    /// <summary>
    /// Maps the display label to the file pattern used by the import dialog.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> _importFilter = new System.Collections.Generic.Dictionary<string, string>(){{ "Preset (*.vimtmpl)", "*.vimtmpl" }};
    /// <summary>
    /// Evented flag that is true only when the loaded project is not local and the rights observer
    /// reports the watched right. Until the first project-change event IsLocalProject stays false,
    /// and a change to a null project keeps the previous value. Awake is called on the observer
    /// before its handler is attached and applied.
    /// </summary>
    private class CanShowDisableRegularIssueCheckbox : EventedProperty<bool> {
        private bool IsLocalProject;
        private bool HasManageProjectRights;
        public CanShowDisableRegularIssueCheckbox() {
            ProjectRightsObserver rightsObserver = new ProjectRightsObserver((vim.Marker.OP)22);
            rightsObserver.Awake();
            aux.TypeHelper.SetHandlerAndRefresh<bool>(rightsObserver, new System.Action<bool>(ManageProjectRightsChangedHandler));
            LoadedProject.OnProjectWasChanged += new System.Action<ralveto.Project, ralveto.Project>(OnLoadedProjectChangedHandler);
        }
        private void OnLoadedProjectChangedHandler(ralveto.Project from, ralveto.Project to) {
            if (!(to is null)) {
                IsLocalProject = to.IsLocal;
                Refresh();
            }
        }
        private void ManageProjectRightsChangedHandler(bool value) {
            HasManageProjectRights = value;
            Refresh();
        }
        private void Refresh() {
            Value = !IsLocalProject && HasManageProjectRights;
        }
    }
}
