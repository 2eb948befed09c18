/*
 * Runs the full-screen 2D sheet viewer. It opens a sheet revision into the view's presenter and
 * tracks back/forward history and the gallery's previous and next files. Exactly one ISheetMode is
 * current at a time, and every switch (minimized, normal, issue tracker, stamps, measurement, jump
 * to 3D, create viewport, align, create or edit issue, pasted texture edit) goes through
 * SetMode(Func). That method exits the old mode, builds and subscribes a fresh one, then pushes
 * its flags into the evented properties that the constructor combines with content and compare
 * state. The current sheet, the compare sheet and the compare settings live in the nested
 * SharedData, which every mode receives. Events from the issue list, project manager, screen state
 * controller and view buttons lead back into Open, SetMode or the refresh methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using loader;

/// <summary>
/// Implements the zoom, sheet-position, test and input consumer interfaces, so zoom buttons, tests
/// and the input system all reach this one object. Instance resolves it through aux.LSingleton, and
/// CreateIssueFromExternalMarker also opens sheets through that instance.
/// </summary>
public class SheetFullscreenLogic : IZoomButtonsHandler, ISheetPositionReciever, ISheetLogicTest, input2.IToggleConsumer, input2.IConsumer
{
    public static SheetFullscreenLogic Instance => aux.LSingleton<SheetFullscreenLogic>.Instance;
    public const bool OVERLAY_MODE = false;

    public const bool SINGLE_MODE = true;

    /// <summary>
    /// The one SharedData instance, handed to every mode the getters create. It holds the current
    /// sheet revision, the compare revision, the compare settings and offset, and the content flags
    /// of both presenters.
    /// </summary>
    private SheetFullscreenLogic.SharedData shared;

    private MarkupsSheetClickHandler markupsClickHandler;

    private SheetClusterClickHandler sheetClusterClickHandler;

    /// <summary>
    /// Set by the constructor's SetMinimizedMode call before anything reads it. Most readers
    /// dereference it directly, and only SetIssueTrackerModeWithCheck tests it for null.
    /// </summary>
    private ISheetMode currentMode;

    private IEventedProperty<bool> CurrentModeAllows_IssuesShields;

    private AllTrueProps IsIssuesShieldsVisible;

    private IEventedProperty<bool> CurrentModeAllows_Viewports;

    private AllTrueProps IsViewportsVisible;

    /// <summary>
    /// True only while SetMode swaps modes. It is used to detect a re-entrant switch and, through
    /// IsLinksVisible, to hide links during the swap.
    /// </summary>
    private EventedProperty<bool> IsChangingMode;

    private IEventedProperty<bool> CurrentModeAllows_Links;

    private AllTrueProps IsLinksVisible;

    /// <summary>
    /// Cached by RefreshNextPrevState, so ApplyCurrentModeVisuals can give a newly created mode the
    /// same gallery neighbour state without asking the gallery again.
    /// </summary>
    private bool nextInteractable;

    private bool prevInteracfable;

    private EventedProperty<bool> hasCdeProp;

    /// <summary>
    /// Feeds hasCdeProp from the open revision's IsRevisionWithCdeLinkProp. Open re-points its
    /// source on every call, so the refresh, detach and import buttons follow whichever revision is
    /// open.
    /// </summary>
    private LinkedProps<bool> hasCdeLink;

    private EventedProperty<bool> hasEditRights;

    private AllTrueProps linkSheetsForCompare;

    private AllTrueProps compareControlsVisible;

    private AllTrueProps halftoneControlVisible;

    private AllTrueProps shouldUseHalftone;

    private IconButtonConnection exportToPdfConnection;

    private IconButtonConnection measureConnection;

    private EventedProperty<bool> CurrentModeAllows_CompareControls;

    /// <summary>
    /// ApplyCurrentModeVisuals re-points this to the active mode's IsCompareControlsCouldBeVisible.
    /// It writes into CurrentModeAllows_CompareControls, which compareControlsVisible reads.
    /// </summary>
    private LinkedProps<bool> CurrentModeAllows_CompareControlsLink;

    private EventedProperty<bool> CurrentModeAllows_Halftone;

    private EventedProperty<bool> CurrentModeAllows_IssuesId;

    /// <summary>
    /// Built with a getter for sheetDocument, so it always reads whichever sheet is current. Open's
    /// sheet-ready callback tells it the document changed.
    /// </summary>
    private CanOpenMeasurementsWithCurrentDoc canOpenMeasurementsWithCurrentDoc;

    /// <summary>
    /// Input consumers in registration order: the current mode, then the compare controls, then the
    /// common hotkeys built in InitHotkeys.
    /// </summary>
    private input2.tools.ConsumersQueueAll queue;

    /// <summary>
    /// Whether the issues toggle shows as on. RefreshToggleIssuesButton sets it, and
    /// HandleXIssuesToggleCallback reads it to choose between opening and closing the issue
    /// tracker.
    /// </summary>
    private bool toggleIssuesState;

    private SheetFullViewScreen view
    {
        get
        {
            return this.shared.view;
        }
    }

    private const bool useMulipagedViewer = false;

    /// <summary>
    /// Back/forward stack of sheet UUIDs with optional view rects. Open pushes to it only when a
    /// sheet is reloaded, and it is cleared after every project load.
    /// </summary>
    private readonly SheetsNavigationHistory history = new SheetsNavigationHistory();

    /// <summary>
    /// Collects frame times per compare setting while comparing, and is flushed by SendAndClear on
    /// frames without compare. HandleUpdate drives it once per view update.
    /// </summary>
    private SheetCompare.MaxTimeStatistics sheetCompareStatistics = new SheetCompare.MaxTimeStatistics();

    /// <summary>
    /// Static, so it outlives closing the sheet: ProcessStateChanging reopens this UUID when the
    /// app returns to the sheet screen. A project switch empties it and BackToGallery(true) sets it
    /// to null, and both cases take the IsNullOrEmpty branch that goes back to the gallery.
    /// </summary>
    public static string lastSheetUUID = string.Empty;

    /// <summary>
    /// Set by HandleModeChanged whenever the new mode is visible. It is the mode used for
    /// reopening, previous/next, history navigation, refresh and document body changes, so
    /// navigation keeps the user in the same kind of mode.
    /// </summary>
    public static SheetOpenData.Mode lastModeType = SheetOpenData.Mode.NORMAL;

    public ralveto.Project.Sheet sheetDocument
    {
        get
        {
            return this.shared.sheetDoc;
        }
    }

    public bool IsVisible
    {
        get
        {
            return this.currentMode.IsVisible;
        }
    }

    public bool IsLoaded
    {
        get
        {
            // The current mode must be visible and the view must already hold an ISheetView.
            // Export and markup editing check this before they do anything.
            return this.IsVisible && this.view.GetView() != null;
        }
    }

    private EventedProperty<bool> isOffline
    {
        get
        {
            return this.shared.isOffline;
        }
    }

    private EventedProperty<DateTime?> offlineSyncDate
    {
        get
        {
            return this.shared.offlineSyncDate;
        }
    }

    private EventedProperty<SheetRevision> comparingSheetProp
    {
        get
        {
            return this.shared.comparingSheetProp;
        }
    }

    private IGetEventedProperty<SheetCompare.ModeSettings> compareSettingsProp
    {
        get
        {
            return this.shared.compareSettingsProp;
        }
    }

    private IGetEventedProperty<bool> isComparing
    {
        get
        {
            return this.shared.isComparing;
        }
    }

    private IGetEventedProperty<bool> hasContentProp
    {
        get
        {
            return this.shared.hasContentProp;
        }
    }

    private IGetEventedProperty<bool> CompareSheetLoadNotFinished
    {
        get
        {
            return this.shared.CompareSheetLoadNotFinished;
        }
    }

    private EventedProperty<Vector2> compareOffsetPoints
    {
        get
        {
            return this.shared.compareOffsetPoints;
        }
    }

    public SheetFullscreenLogic()
    {
        // SharedData wraps the view's two presenters, so the content and compare properties read
        // below come from it and must exist before the AllTrueProps that combine them.
        this.shared = new SheetFullscreenLogic.SharedData(aux.Singleton<SheetFullViewScreen>.Instance);
        this.IsChangingMode = new EventedProperty<bool>();
        this.CurrentModeAllows_IssuesShields = new EventedProperty<bool>();
        this.CurrentModeAllows_Viewports = new EventedProperty<bool>();
        this.CurrentModeAllows_Links = new EventedProperty<bool>();
        this.CurrentModeAllows_CompareControls = new EventedProperty<bool>();
        this.CurrentModeAllows_CompareControlsLink = new LinkedProps<bool>(null, this.CurrentModeAllows_CompareControls, false);
        this.CurrentModeAllows_Halftone = new EventedProperty<bool>();
        this.CurrentModeAllows_IssuesId = new EventedProperty<bool>();
        // Viewports, issue pins and links show only while the main sheet has content, the current
        // mode allows them and no compare sheet is still loading. Links also hide while
        // IsChangingMode is true, that is, during a mode swap.
        this.IsViewportsVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.hasContentProp,
            this.CurrentModeAllows_Viewports,
            new PropertyNot(this.CompareSheetLoadNotFinished)
        });
        this.IsIssuesShieldsVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.hasContentProp,
            this.CurrentModeAllows_IssuesShields,
            new PropertyNot(this.CompareSheetLoadNotFinished)
        });
        this.IsLinksVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.hasContentProp,
            this.CurrentModeAllows_Links,
            new PropertyNot(this.CompareSheetLoadNotFinished),
            new PropertyNot(this.IsChangingMode)
        });
        // The cluster handler's callback stops the view from recentering on the next marker
        // selection. Clicking a markup sets the same flag.
        this.sheetClusterClickHandler = new SheetClusterClickHandler(delegate()
        {
            this.view.moveSheetOnMarkerSelect = false;
        });
        this.markupsClickHandler = new MarkupsSheetClickHandler(this.view.markupsOpaqueView5, this.view.markupsTransparentView5);
        this.hasEditRights = new EventedProperty<bool>(false);
        // The PDF export connection is gated by GlobalObservers.IsPC_Standalone and by Markers2's
        // export flag together with sheet content. The same connection object is passed into each
        // issue tracker mode.
        this.exportToPdfConnection = new IconButtonConnection(GlobalObservers.IsPC_Standalone, new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            Markers2.exportToPdfIneractable,
            this.hasContentProp
        }), new Action(this.HandleExportPDF));
        canOpenMeasurementsWithCurrentDoc =new CanOpenMeasurementsWithCurrentDoc(()=> this.sheetDocument);
        // Measurement pairs a constant true property with canOpenMeasurementsWithCurrentDoc. A
        // click tries to enter measurement mode, which TrySetMeasurementMode refuses while no view
        // exists or a compare load is pending.
        this.measureConnection = new IconButtonConnection(aux.TypeHelper.TRUE_PROP, canOpenMeasurementsWithCurrentDoc, new Action(this.Measurement2d_ClickHandler));
        // Becomes true once comparing and both presenters have content. Its handler then links the
        // two presenters, and on false unlinks them.
        this.linkSheetsForCompare = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.isComparing,
            this.hasContentProp,
            this.shared.compare_hasContentProp
        });
        this.compareControlsVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.isComparing,
            this.CurrentModeAllows_CompareControls
        });
        // The halftone control requires that no compare is active. shouldUseHalftone also needs
        // the user's Halftone2dMode setting, so starting a compare switches halftone off in the
        // presenter and ending it can switch it back on.
        this.halftoneControlVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.hasContentProp,
            this.CurrentModeAllows_Halftone,
            new PropertyNot(this.isComparing)
        });
        this.shouldUseHalftone = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.halftoneControlVisible,
            aux.Singleton<SettingsService>.Instance.CurrentSettings.Halftone2dMode
        });
        // Gives the compare presenter an "Exit compare" button that ends the compare through
        // ExitCompare.
        this.view.comparePresenter.SetExtraAction(new cde.messageBox.MessageComponent.ButtonConfig("Exit compare", new Action(this.ExitCompare)));
        // Sets the first mode before anything reads currentMode. The handlers wired below,
        // RefreshMarkups, OnSheetPositionUpdated and the hotkey consumer all dereference it.
        this.SetMinimizedMode();
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.IsIssuesShieldsVisible, delegate(bool val)
        {
            this.view.ToggleIssuesSheilds(val);
        });
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.IsViewportsVisible, delegate(bool val)
        {
            this.view.ToggleViewports(val);
        });
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.IsLinksVisible, delegate(bool val)
        {
            this.view.ToggleLinks(val);
        });
        // Full-text markups follow the same rule as links, so a second handler hangs on the same
        // IsLinksVisible property.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.IsLinksVisible, delegate(bool val)
        {
            this.view.ToggleFtsMarkups(val);
        });
        // Content changes on the main presenter refresh the markups, the gesture handlers and the
        // image rect handed to the mode.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.hasContentProp, new Action<bool>(this.HandleLoadedChanged));
        // When the compare sheet starts or finishes loading, the view reorders the presenters and
        // RefreshMarkups clears or restores markups.
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.CompareSheetLoadNotFinished, new Action<bool>(this.HandleCompareOrderChange));
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.linkSheetsForCompare, new Action<bool>(this.HandleLinkCompareSheetsChange));
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.compareControlsVisible, new Action<bool>(this.HandleCompareControlsStateChanged));
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.halftoneControlVisible, new Action<bool>(this.HandleHalftoneControlsVisibleChanged));
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.CurrentModeAllows_IssuesId, new Action<bool>(this.HandleIssuesIdControlsVisibleChanged));
        aux.TypeHelper.SetHandlerAndRefresh<bool>(this.shouldUseHalftone, new Action<bool>(this.HandleShouldUseHalftoneChange));
        this.markupsClickHandler.OnMarkerMarkupClicked += new Action<MarkerComponent>(this.MarkupsClickHandler_OnMarkerMarkupClicked);
        // External sources: sheet filter changes, app screen changes, marker add, delete,
        // permission, project and field changes, project switch, project load, removed and changed
        // documents, and issue tracker visibility.
        this.filtersPanel.OnSelectedSheetsChanged += new Action<List<ralveto.Project.Sheet>>(this.HandleOnSelectedSheetsChanged);
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += new Action<application.logic.ScreensEnum, application.logic.ScreensEnum>(this.ProcessStateChanging);
        this.markers2.OnMarkersAdded += new Action<List<MarkerComponent>>(this.Markers2_OnMarkersAdded);
        this.markers2.OnMarkersDeleted += new Action<List<MarkerComponent>>(this.Markers2_OnMarkersDeleted);
        this.markers2.OnPermissionsChanged += new Action(this.RefreshAccess);
        this.markers2.OnLoadedProjectChanged += new Action<ralveto.Project>(this.Markers2_OnLoadedProjectChanged);
        this.markers2.OnMarkersChanged += new Markers2.MarkersChanged(this.markers2_OnMarkerChanged);
        // A project switch forgets the last sheet, so returning to the sheet screen goes to the
        // gallery instead of looking up a UUID from the previous project.
        LoadedProject.OnProjectWasChanged += delegate(ralveto.Project from, ralveto.Project to)
        {
            SheetFullscreenLogic.lastSheetUUID = string.Empty;
        };
        aux.Singleton<ProjectOpener>.Instance.AfterLoad += new Action<ralveto.Project, bool>(this.AfterProjectLoaded);
        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += new Action<List<ralveto.Project.IDocument>>(this.HandleRemovedSheets);
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += new Action<List<ralveto.Project.DocumentChange>>(this.HandleChangedDocuments);
        this.issueTracker.OnVisibilityChanged += new Action<bool>(this.HandleIssueTrackerVisibilityChanged);
        this.view.backToGallery.clickCallback += delegate()
        {
            this.BackToGallery(false);
        };
        this.view.toggleIssues.clickCallback += new Action(this.HandleXIssuesToggleCallback);
        this.view.back.clickCallback += new Action(this.HistoryBack);
        this.view.forward.clickCallback += new Action(this.HistoryForward);
        this.view.prev.clickCallback += new Action(this.OpenPrevSheet);
        this.view.next.clickCallback += new Action(this.OpenNextSheet);
        this.view.issuePins.OnClusterClicked += new Action<IssueCluster, Vector2>(this.View_issuesSheilds_OnClusterClicked);
        this.view.issuePins.OnClusterDoubleClicked += new Action<IssueCluster, Vector2>(this.View_issuesSheilds_OnClusterDoubleClicked);
        this.view.zoomIn.clickCallback += new Action(this.ZoomIn);
        this.view.fitToScreen.clickCallback += new Action(this.Fit);
        this.view.zoomOut.clickCallback += new Action(this.ZoomOut);
        this.view.fullscreenToolbar.zoomIn.clickCallback += new Action(this.ZoomIn);
        this.view.fullscreenToolbar.fitToScreen.clickCallback += new Action(this.Fit);
        this.view.fullscreenToolbar.zoomOut.clickCallback += new Action(this.ZoomOut);
        this.view.jumpTo3d.clickCallback += new Action(this.View_jumpTo3d_clickCallback);
        this.view.addMarker.onCreateMarker += new Action(this.HandleOnCreateNewIssue);
        this.view.stampsBtn.onCreateMarker += new Action(this.HandleClickEnterStampsMode);
        this.view.positionOn3d.clickCallback += new Action(this.View_positionOn3d_clickCallback);
        this.view.OnUpdate += new Action(this.HandleUpdate);
        this.view.compareControlsUI.OnSetColorsMode += new Action(this.CompareControlsUI_OnSetColorsMode);
        this.view.compareControlsUI.OnSetSingleMode += new Action(this.CompareControlsUI_OnSetSingleMode);
        this.view.compareControlsUI.OnColorsChange += new Action<SheetCompare.Colors>(this.CompareControlsUI_OnColorsChange);
        this.view.compareControlsUI.OnSwitchColors += new Action(this.CompareControlsUI_OnSwitchColors);
        this.view.compareControlsUI.OnSheetCurrentClick += new Action(this.CompareControlsUI_OnSheetCurrentClick);
        this.view.compareControlsUI.OnSheetCompareClick += new Action(this.CompareControlsUI_OnSheetCompareClick);
        this.view.compareControlsUI.OnSwitchSingle += new Action(this.CompareControlsUI_OnSwitchSingle);
        this.view.compareControlsUI.OnAlign += new Action(this.AlignSheet_clickCallback);
        this.view.compareControlsUI.OnClose += new Action(this.CompareControlsUI_OnClose);
        // isComparing only refreshes the compare controls UI. Loading and unloading the compare
        // sheet is done by Compare and ExitCompare.
        this.isComparing.OnChanged += new Action<bool>(this.IsComparing_OnChanged);
        aux.TypeHelper.SetHandlerAndRefresh<SheetCompare.ModeSettings>(this.compareSettingsProp, new Action<SheetCompare.ModeSettings>(this.HandleCompareSettingsChanged));
        aux.TypeHelper.SetHandlerAndRefresh<Vector2>(this.compareOffsetPoints, new Action<Vector2>(this.HandleCompareOffsetChanged));
        // hasCdeProp starts false and is driven by hasCdeLink once Open points the link at a
        // revision. It gates the refresh button, gates detach together with edit rights, and hides
        // both import options.
        this.hasCdeProp = new EventedProperty<bool>(false);
        this.hasCdeLink = new LinkedProps<bool>(null, this.hasCdeProp, false);
        this.view.InitRefreshConnection(new IconButtonConnection(this.hasCdeProp, aux.TypeHelper.CreateTrueProp(), new Action(this.HandleCdeRefresh)));
        this.view.InitDetachCdeConnection(new IconButtonConnection(new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            this.hasCdeProp,
            this.hasEditRights
        }), aux.TypeHelper.CreateTrueProp(), new Action(this.HandleCdeDetach)));
        this.view.InitOfflineToolbar(this.isOffline, this.offlineSyncDate);
        this.view.InitExportConnection(this.exportToPdfConnection);
        new IGUIConnection.IconBtnPresenter(this.view.measurement2d).Connect(this.measureConnection);
        // Import from file requires hasCdeProp to be false and a standalone build. Import from a
        // document requires only hasCdeProp to be false. Both configs also take hasEditRights.
        IGetEventedProperty<bool> importFromFileVisible = new AllTrueProps(new IGetEventedProperty<bool>[]
        {
            new PropertyNot(this.hasCdeProp),
            GlobalObservers.Is_Standalone
        });
        SheetFullViewScreen.BtnPropConfig importFromFileConfig = new SheetFullViewScreen.BtnPropConfig(importFromFileVisible, this.hasEditRights, new Action(this.HandleUpdateWithFile));
        IGetEventedProperty<bool> importFromDocVisible = new PropertyNot(this.hasCdeProp);
        this.view.InitImport(importFromFileConfig, new SheetFullViewScreen.BtnPropConfig(importFromDocVisible, this.hasEditRights, new Action(this.HandleUpdateWithDoc)));
        // Copies the bottom toolbar's 2D block, enables resetClusterCanBeVisible, writes the block
        // back and calls CallChange. The toolbar handlers further down use the same read, change,
        // write-back steps.
        MainBottomToolbar.ViewBlock2D viewBlock2D = this.view.toolbarConnection.view2D;
        viewBlock2D.resetClusterCanBeVisible = true;
        this.view.toolbarConnection.view2D = viewBlock2D;
        this.view.toolbarConnection.CallChange();
        this.view.SetMarkupsControlForSheetView(this);
        this.view.ToggleEditMarkupVisibe(false);
        // Hotkeys are registered last, once the view, the queue's consumers and the first mode
        // exist.
        this.InitHotkeys();
    }

    private void AlignSheet_clickCallback()
    {
        this.TrySetAlignMode();
    }

    /// <summary>
    /// Asks the popup which content to keep. The callback reads sheetDocument again when the user
    /// confirms, so it detaches whatever sheet is open at that moment; with no sheet open nothing
    /// is shown.
    /// </summary>
    private void HandleCdeDetach()
    {
        if(this.sheetDocument != null)
            DetachingSheetsPopup.Instance.Show(
                DetachingSheetsPopup.DetachedSheetContentEnum.Cached, () => this.HandleDetachChoise(this.sheetDocument));
    }

    /// <summary>
    /// Detach runs as a queued progress process over a one-element list. latestContent is true only
    /// when the popup's choice is Latest, and false for any other choice.
    /// </summary>
    private void HandleDetachChoise(ralveto.Project.Sheet sheetDoc)
    {
        Statistics.AddStat(vim.StatActionType.TryDetachSheets, null);
        bool latestContent = DetachingSheetsPopup.Instance.DetachedSheetContent == DetachingSheetsPopup.DetachedSheetContentEnum.Latest;
        var sheets = new List<ralveto.Project.Sheet>() { sheetDoc };
        aux.Singleton<ui.screens.ProgressScreenController>.Instance.QueueProcess(new DetachSheetsProcess(sheets, latestContent));
    }

    /// <summary>
    /// Re-opens the same sheet with forceReload and the last mode type. It re-applies the
    /// only-this-sheet filter when that filter was active.
    /// </summary>
    private void HandleCdeRefresh()
    {
        if(sheetDocument != null)
        {
            SheetOpenData openData = new SheetOpenData(sheetDocument.UUID, lastModeType);
            openData.forceFilter = filtersPanel.SelectedOnlyThisSheetFilter(sheetDocument);
            openData.forceReload = true;
            Open(openData);
        }
    }

    private void InitHotkeys()
    {
        // The queue is passed to the input system through this object. Consume and Fill forward to
        // it, and IsActive ties the whole chain to IsVisible.
        queue = new input2.tools.ConsumersQueueAll("Sheet Full View", true);
        queue.Register(GenerateCurrentModeConsumer());
        queue.Register(view.compareControlsUI);
        queue.Register(GenerateCommonConsumer());
        aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
    }

    /// <summary>
    /// The whole input chain is active only while the current mode is visible, so hotkeys don't
    /// fire from the gallery or the 3D screen.
    /// </summary>
    bool input2.IToggleConsumer.IsActive => IsVisible;

    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        queue.Fill(log);
    }

    /// <summary>
    /// Escape and Backspace both trigger the back-to-gallery button. The add-issue and stamp
    /// buttons use the global create-issue and create-stamp hotkey configs, bound to the buttons'
    /// hotkey areas.
    /// </summary>
    private input2.IToggleConsumer GenerateCommonConsumer()
    {
        input2.HotKeyConfig[] configs = { new input2.HotKeyConfig(KeyCode.Escape), new input2.HotKeyConfig(KeyCode.Backspace) };
        List<input2.TriggerData> triggers = new List<input2.TriggerData>();
        triggers.Add(input2.TriggerData.Generate(view.addMarker.GetAreaForHotKey(), input2.Input2.createIssueConfig));
        triggers.Add(input2.TriggerData.Generate(view.stampsBtn.GetAreaForHotKey(), input2.Input2.createStampConfig));
        triggers.Add(input2.TriggerData.Generate(view.backToGallery, configs));
        return new input2.tools.TriggersContainer("Common", triggers);
    }

    /// <summary>
    /// Wraps ConsumeByCurrentMode, which reads currentMode on every call. Input therefore reaches
    /// whichever mode is active at that moment, not the mode that was active when the hotkeys were
    /// registered.
    /// </summary>
    private input2.IToggleConsumer GenerateCurrentModeConsumer()
    {
        return new input2.tools.CutomConsumer(null, ConsumeByCurrentMode, LogAllModes);
    }

    private void ConsumeByCurrentMode(input2.IReusableData inputData)
    {
        currentMode.Consume(inputData);
    }

    private void LogAllModes(input2.Input2Log log)
    {
    }

    /// <summary>
    /// Opens the export dialog with a copy of the current filter presets and the count returned
    /// through num. The dialog calls HandleExport with the options the user picks.
    /// </summary>
    private void HandleExportPDF()
    {
        int num;
        List<issue.PresetCore> presetsToExport = this.filtersPanel.GetCopyOfCurrentPresets(out num);
        aux.Singleton<ExportToPdfMessage>.Instance.Open(presetsToExport, num, false, new ExportToPdfMessage.Callback(this.HandleExport), null);
    }

    private void HandleUpdateWithFile()
    {
        aux.Singleton<SheetsImport>.Instance.SelectFilesFromFileSystemAndImport(new List<string>(), sheetDocument);
    }

    /// <summary>
    /// Captures the current sheet before the gallery is shown, then starts the sheet update
    /// operation on it from the gallery.
    /// </summary>
    private void HandleUpdateWithDoc()
    {
        ralveto.Project.Sheet doc = this.sheetDocument;
        cde.Gallery gallery = aux.LSingleton<cde.Gallery>.Instance;
        gallery.ShowHistoryOrDefault();
        gallery.StartToSheet2DOperation(vim.StatActionType.UpdateWithCloudDocs, doc, null);
    }

    /// <summary>
    /// Returns early when the view isn't loaded, and otherwise exports the current sheet through a
    /// new SheetExportToPDFHandler.
    /// </summary>
    private void HandleExport(ExportToPdfOptions options)
    {
        if (!this.IsLoaded || (this.sheetDocument == null && !this.shared.CompareSheetLoadNotFinished.Value))
        {
            return;
        }
        SheetExportToPDFHandler sheetExportToPDFHandler = new SheetExportToPDFHandler();
        sheetExportToPDFHandler.Export(this.sheetDocument, options);
    }

    private void View_issuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        this.sheetClusterClickHandler.IssuesSheilds_OnClusterDoubleClicked(cluster, pos);
    }

    /// <summary>
    /// A single click goes through the cluster handler, with HandleClusterClicked passed as its
    /// callback for entering the issue tracker; the current mode may still override that step.
    /// </summary>
    private void View_issuesSheilds_OnClusterClicked(IssueCluster cluster, Vector2 pos)
    {
        this.sheetClusterClickHandler.IssuesSheilds_OnClusterClicked(cluster, pos, new Action(this.HandleClusterClicked));
    }

    private void HandleClusterClicked()
    {
        this.SetIssueTrackerModeWithCheck(null);
    }

    /// <summary>
    /// A null issue is ignored. Clicking a markup selects its issue without moving the sheet, then
    /// asks for the issue tracker mode.
    /// </summary>
    private void MarkupsClickHandler_OnMarkerMarkupClicked(MarkerComponent issue)
    {
        if (issue != null)
        {
            this.view.moveSheetOnMarkerSelect = false;
            this.markers2.MarkerClicked(new Markers2.IssueClick(issue, false, null), null);
            this.SetIssueTrackerModeWithCheck(null);
        }
    }

    public bool HasTexture()
    {
        return this.view.markerLargePreview.Visible;
    }
    private void HandleLoadedChanged(bool obj)
    {
        this.RefreshMarkups();
        this.RefreshGestureSystem();
        this.OnSheetPositionUpdated();
    }

    /// <summary>
    /// Pushes the sheet view's document rect to both the mode and the screen. It does nothing while
    /// hidden or before a view exists, which is why mode changes and content changes call it again.
    /// </summary>
    public void OnSheetPositionUpdated()
    {
        ISheetView view = this.view.GetView();
        if (this.IsVisible && view != null)
        {
            Rect documentRect = view.GetDocumentRect();
            this.currentMode.SetImageRect(documentRect);
            this.view.SetImageRect(documentRect);
        }
    }

    /// <summary>
    /// Both buttons start disabled and are enabled only when the gallery finds a neighbour file for
    /// the open sheet; with no sheet both stay off. The result is cached in the two fields and
    /// passed on to the current mode.
    /// </summary>
    public void RefreshNextPrevState()
    {
        ralveto.Project.Sheet sheet = this.sheetDocument;
        this.nextInteractable = false;
        this.prevInteracfable = false;
        if (sheet != null)
        {
            this.nextInteractable = (aux.Singleton<DocumentsGallery>.Instance.FindNextFile(sheet) != null);
            this.prevInteracfable = (aux.Singleton<DocumentsGallery>.Instance.FindPreviousFile(sheet) != null);
        }
        this.view.next.Interactable = this.nextInteractable;
        this.view.prev.Interactable = this.prevInteracfable;
        currentMode.RefreshNextPrevState(nextInteractable, prevInteracfable);
    }

    /// <summary>
    /// Central entry for showing a sheet. It rebuilds the revision when needed, syncs rights, pins,
    /// filters, title and buttons, sets the requested mode, and then either loads the file or only
    /// moves the viewport. The shared post-load work runs in handleSheetReady.
    /// </summary>
    public void Open(SheetOpenData openData)
    {
        if (openData == null)
        {
            Debug.LogError("not supported");
            return;
        }
        ralveto.Project project = LoadedProject.Instance;
        if (project == null)
        {
            Debug.LogError("project not loaded");
            return;
        }
        // The UUID is recorded before the lookup. If the sheet is missing, BackToGallery(true) at
        // the end sets it to null again.
        string text = openData.sheetUUID;
        SheetFullscreenLogic.lastSheetUUID = text;
        ralveto.Project.Sheet sheetByUUID = project.GetSheet(text);
        // Reference comparison: the same Sheet object means no reload unless forceReload is set.
        // The revision is still rebuilt when only the body differs, but the file itself is loaded
        // into the presenter only when reloadSheet is true.
        bool sheetChanged = (object)sheetByUUID != this.sheetDocument;
        bool reloadSheet = sheetChanged || openData.forceReload;
        if (reloadSheet || !SheetsHelper.IsSameBody(sheetByUUID, this.sheetDocument))
        {
            SheetRevision sheetData = null;
            // A missing sheet yields a null revision, which SetCurrentSheet stores. sheetDocument
            // then becomes null and the warning branch at the end runs.
            NN<ralveto.Project.Sheet>? nnSheet = GeneralHelper.CreateNN<ralveto.Project.Sheet>(sheetByUUID);
            if (nnSheet.HasValue)
            {
                sheetData = SheetRevision.GenerateLastVersion(nnSheet.Value).nn;
            }
            this.SetCurrentSheet(sheetData);
        }
        // Edit rights, the go-to-gallery connection and hasCdeLink follow the revision now held in
        // shared. A null revision gives false rights and null sources.
        this.hasEditRights.Value = this.shared.sheetDoc != null && SheetsHelper.HasEditRights(this.shared.sheetDoc);
        this.view.ConnectGoToCdeGallery(this.shared.sheetData?.openInCdeConnection);
        this.hasCdeLink.ChangeSource(this.shared.sheetData?.IsRevisionWithCdeLinkProp);
        this.view.issuePins.Refresh(this.sheetDocument, reloadSheet, false, this.currentMode.IssuesShieldsMode.Value);
        // Moving to a different sheet ends any compare and tells the filters panel. A forced
        // reload of the same sheet keeps the compare.
        if (sheetChanged)
        {
            this.ExitCompare();
            this.filtersPanel.HandleCurrentSheetChanged(this.sheetDocument);
        }
        this.ClearSelectedMarkerIfItsNotOnTheSheet(this.sheetDocument, false);
        view.title.Title = sheetDocument != null ? aux.DocumentHelper.GetFullName(this.sheetDocument) : "";
        if (openData.forceFilter)
        {
            this.filtersPanel.SetFilterByCurrentSheet();
        }
        if (reloadSheet)
        {
            this.filtersPanel.ClearCustomClusterFilter();
        }
        this.RefreshToggleIssuesButton(sheetDocument);
        this.RefreshHistoryBackForward();
        this.RefreshNextPrevState();
        if (this.sheetDocument != null)
        {
            // SetMode runs before CurrentState changes, so ProcessStateChanging, which acts only
            // when IsVisible differs from the target screen, already sees the mode chosen for this
            // open.
            this.SetMode(openData);
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
            // The callback below captures this local by reference. The reload branch sets it to
            // false after the callback is created, and the callback still sees that change.
            bool setModeFromOpenData = true;
            // Runs after the file loads on reload, or immediately otherwise. It refreshes
            // jump-to-3D, measurement and overlay availability, reapplies the requested mode if
            // normal mode replaced it, lets the mode react to the reload, and reopens links, text
            // markups and viewport shields. It then copies offline state from the result, applies
            // the issue's compare settings, and finally runs the caller's callback.
            Action<SheetFileLoadResult?> handleSheetReady = delegate(SheetFileLoadResult? res)
            {
                view.jumpTo3d.Interactable = this.sheetDocument != null 
                    && SheetsHelper.SheetHasViewports(this.sheetDocument) 
                    && LoadedProject.HasScene();
                canOpenMeasurementsWithCurrentDoc.OnDocumentChangeHandler();

                this.RefreshCreateOverlayAccess();
                if (!setModeFromOpenData)
                {
                    this.SetMode(openData);
                }
                if (reloadSheet)
                {
                    this.currentMode.HandleSheetReload();
                }
                this.view.sheet2sheetLinks.Open(this.sheetDocument, this.view.GetView());
                this.view.ftsTextMarkups.Open(this.sheetDocument, this.view.GetView());
                this.view.RefreshViewportShields(this.sheetDocument, view.GetView());
                // res is null on the no-reload path, so the offline flags keep their values there.
                if (res.HasValue)
                {
                    FileLoadResult file = res.Value.file;
                    this.isOffline.Value = file.isOffline;
                    this.offlineSyncDate.Value = file.syncDate;
                    if(hasCdeProp.Value)
                        Statistics.AddStat(vim.StatActionType.ShowCloudDocument, null);
                }
                if (openData.issue != null)
                {
                    this.ApplyIssueCompareSettings(openData.issue);
                }
                if (openData.whenSheetLoadedArg != null)
                {
                    openData.whenSheetLoadedArg();
                }
            };
            // On reload a non-persistent mode is swapped for normal mode while loading. The
            // requested mode comes back in handleSheetReady. Example with mode ISSUE_TRACKER: it
            // is set at the SetMode call above, replaced by normal here, then set again once the
            // file is ready.
            if (reloadSheet)
            {
                if (!currentMode.Persistent)
                {
                    SetNormalMode();
                    setModeFromOpenData = false;
                }
                // History grows only on reloads. HistoryNavigate sets history.IgnorePush around
                // its own Open call, so stepping through history doesn't add to it.
                history.Push(text, openData.Rect);
                RefreshHistoryBackForward();
                // The success handler gets the target rect and a margins getter that is called
                // later, so it uses the margins of whatever mode is current when loading finishes.
                ISheetSuccessHandler successHandler = new SheetSuccessHandler(openData.Rect, () => currentMode.GetMargins());
                successHandler.AddSuccessHandler(delegate(SheetFileLoadResult fileRes) {
                    handleSheetReady(fileRes);
                });
                // Offline flags are cleared before the load and filled again from the load result.
                this.isOffline.Value = false;
                this.offlineSyncDate.Value = null;
                this.Load(this.shared.sheetData, this.view.presenter, successHandler);
            }
            else
            {
                // Without a reload only the viewport moves. animatePositionWithCurrentZoom centres
                // on the rect's centre at the current zoom; otherwise the view fits the rect
                // inside the mode's margins. A null Rect leaves the view where it is.
                if (openData.Rect.HasValue)
                {
                    Rect value = openData.Rect.Value;
                    RectOffset margins = currentMode.GetMargins();
                    if (openData.animatePositionWithCurrentZoom)
                    {
                        this.view.MoveSheetToMarkerPos(value.center, margins);
                    }
                    else
                    {
                        this.view.FocusOnRectWithMargins(value, margins);
                    }
                }
                handleSheetReady(null);
            }
        }
        else
        {
            Debug.LogWarning("Can't find sheet with guid: " + text);
            this.BackToGallery(true);
        }
    }

    /// <summary>
    /// Revisions with a cde object load through it, with all load parameters packed in data.
    /// Otherwise the presenter loads the sheet directly with the same page, flags and success
    /// handler.
    /// </summary>
    private void Load(SheetRevision sheetRevision, AnySheetPresenter presenter, ISheetSuccessHandler successHandler)
    {
        Page page = SheetsHelper.GetPage(sheetRevision.evvirelRevSheet.nn);
        var data = new SheetLoadInPresenterData2(presenter, false, page, false, false, true, successHandler);
        if (sheetRevision.cde != null)
        {
            sheetRevision.cde.Load(data);
            return;
        }
        data.presenter.Load(new SheetLoadInputG<ralveto.Project.Sheet>(
            sheetRevision.evvirelRevSheet.nn, 
            data.useMulipagedViewer, 
            data.page, 
            data.tryLoadFirstPage,
            data.handler));
    }

    /// <summary>
    /// Falls back to defaultMode when the mode reports no SheetOpenData type.
    /// </summary>
    private SheetOpenData.Mode GetCurrentModeType(SheetOpenData.Mode defaultMode = SheetOpenData.Mode.NORMAL)
    {
        SheetOpenData.Mode type;
        if (this.currentMode.HasModeType(out type))
        {
            return type;
        }
        return defaultMode;
    }

    /// <summary>
    /// Maps the requested open mode. ISSUE_TRACKER passes the optional sub-mode from
    /// issueTrakerOpenData and still lets the current mode override the switch; any unknown value
    /// opens normal mode.
    /// </summary>
    private void SetMode(SheetOpenData openData)
    {
        switch (openData.mode)
        {
            case SheetOpenData.Mode.NORMAL:
                this.SetNormalMode();
                return;
            case SheetOpenData.Mode.ISSUE_TRACKER:
                ToggleIssueModes.Mode? issueMode = null;
                SheetOpenData_IssueTrackerMode issue = openData.issueTrakerOpenData;
                if (issue != null)
                {
                    issueMode = issue.issueTrackerMode;
                }
                this.SetIssueTrackerModeWithCheck(issueMode);
                return;
            case SheetOpenData.Mode.STAMPS:
                this.SetStampMode(openData.stampOpenData);
                return;
            default:
                this.SetNormalMode();
                return;
        }
    }

    /// <summary>
    /// Every mode change goes through here, in this order: mark IsChangingMode, exit the old mode,
    /// build the new one (the getter also subscribes to it), apply its visuals while links are
    /// hidden, clear IsChangingMode, then Activate. The mode therefore activates with the UI
    /// already set up for it.
    /// </summary>
    private void SetMode(Func<ISheetMode> modeGetter)
    {
        // A re-entrant call is only logged, and the switch still goes ahead.
        if (this.IsChangingMode.Value)
        {
            Debug.LogError("Exception: ChangeCurrentMode recursive");
        }
        this.IsChangingMode.Value = true;
        if (this.currentMode != null)
        {
            this.currentMode.Exit();
        }
        this.currentMode = modeGetter();
        this.HandleModeChanged();
        this.IsChangingMode.Value = false;
        this.currentMode.Activate();
    }

    /// <summary>
    /// Refreshes everything tied to the mode: visuals, image rect, gesture handlers and history
    /// buttons.
    /// </summary>
    private void HandleModeChanged()
    {
        this.ApplyCurrentModeVisuals();
        this.OnSheetPositionUpdated();
        this.RefreshGestureSystem();
        this.RefreshHistoryBackForward();

        // Only a visible mode updates lastModeType, so a mode that reports not visible leaves the
        // recorded type in place for the next reopen.
        if (this.currentMode.IsVisible)
        {
            SheetFullscreenLogic.lastModeType = GetCurrentModeType(SheetOpenData.Mode.NORMAL);
        }
    }

    /// <summary>
    /// Pushes the new mode's current values through the same handlers that SubscribeForMode
    /// attaches to its change events, so the UI matches the mode at once. CallChange runs once at
    /// the end through Mode_OnBottomToolbarChanged, after the toolbar block has been edited.
    /// </summary>
    private void ApplyCurrentModeVisuals()
    {
        this.CurrentMode_IsIssuesVisible_OnChanged(this.currentMode.IsIssuesVisible.Value);
        this.Mode_IssuesShieldsMode_OnChanged(this.currentMode.IssuesShieldsMode.Value);
        this.CurrentModeAllows_CompareControlsLink.ChangeSource(this.currentMode.IsCompareControlsCouldBeVisible);
        this.CurrentMode_IsGesturesActive_OnChanged(this.currentMode.IsGesturesActive.Value);
        this.CurrentMode_RefreshViewPortShieldsVisibility(this.currentMode.IsViewportsVisible.Value);
        this.CurrentMode_IsLinksVisible_OnChanged(this.currentMode.IsLinksVisible.Value);
        this.CurrentMode_IsTopToolbarVisible_OnChanged(this.currentMode.IsTopToolbarVisible.Value);
        this.CurrentMode_IsSecondTopToolbarVisible_OnChanged(this.currentMode.IsSecondTopToolbarVisible.Value);
        this.Mode_IsClusterRadiusSliderVisible_OnChanged(this.currentMode.IsClusterRadiusSliderVisible.Value);
        this.Mode_Is3wayToggleVisible_OnChanged(this.currentMode.Is3wayToggleVisible.Value);
        this.Mode_IsHalftoneAllowed_OnChanged(this.currentMode.IsHalftoneAllowed.Value);
        this.RefreshMarkups();
        this.Mode_OnBottomToolbarChanged();
        this.currentMode.RefreshNextPrevState(this.nextInteractable, this.prevInteracfable);
        this.RefreshHistoryBackForward();
    }

    /// <summary>
    /// Every mode getter calls this. IsShowIssuesIdAllowed is hooked with SetHandlerAndRefresh,
    /// while the other flags use plain OnChanged subscriptions and get their first value from
    /// ApplyCurrentModeVisuals.
    /// </summary>
    private void SubscribeForMode(ISheetMode mode)
    {
        mode.IsGesturesActive.OnChanged += new Action<bool>(this.CurrentMode_IsGesturesActive_OnChanged);
        mode.IsSecondTopToolbarVisible.OnChanged += new Action<bool>(this.CurrentMode_IsSecondTopToolbarVisible_OnChanged);
        mode.IsTopToolbarVisible.OnChanged += new Action<bool>(this.CurrentMode_IsTopToolbarVisible_OnChanged);
        mode.IsViewportsVisible.OnChanged += new Action<bool>(this.CurrentMode_RefreshViewPortShieldsVisibility);
        mode.IsLinksVisible.OnChanged += new Action<bool>(this.CurrentMode_IsLinksVisible_OnChanged);
        mode.IsIssuesVisible.OnChanged += new Action<bool>(this.CurrentMode_IsIssuesVisible_OnChanged);
        mode.IssuesShieldsMode.OnChanged += new Action<SheetIssuePins.Mode>(this.Mode_IssuesShieldsMode_OnChanged);
        mode.Is3wayToggleVisible.OnChanged += new Action<bool>(this.Mode_Is3wayToggleVisible_OnChanged);
        mode.IsHalftoneAllowed.OnChanged += new Action<bool>(this.Mode_IsHalftoneAllowed_OnChanged);
        aux.TypeHelper.SetHandlerAndRefresh<bool>(mode.IsShowIssuesIdAllowed, new Action<bool>(this.Mode_IsShowIssuesIdAllowed_OnChanged));
        mode.IsClusterRadiusSliderVisible.OnChanged += new Action<bool>(this.Mode_IsClusterRadiusSliderVisible_OnChanged);
        mode.OnMarkupsChanged += new Action(this.RefreshMarkups);
        mode.OnBottomToolbarChanged += new Action(this.Mode_OnBottomToolbarChanged);
    }

    /// <summary>
    /// Picks where markups are drawn. Markups over the sheet need the presenter to have content;
    /// markups over a snapshot come next; with neither, or while a compare sheet loads, markups are
    /// cleared. Click handling on markups is switched on only for the sheet case.
    /// </summary>
    private void RefreshMarkups()
    {
        bool hasProhibit5;
        bool hasClick;
        SheetModeBase.MarkupsData markupsData = this.currentMode.markupsData;
        if (!CompareSheetLoadNotFinished.Value)
        {
            if (markupsData.markupsOverSheet.IsVisible && this.view.presenter.HasContent.Value)
            {
                SheetModeBase.SheetMarkupsData markupsOverSheet = markupsData.markupsOverSheet;
                this.view.ShowMarkupsOnSheet(markupsOverSheet.opaqueMarkups, markupsOverSheet.transparentMarkups, markupsOverSheet.animateTransparentMarkups, markupsOverSheet.focusOnMarkups);

                hasProhibit5 = false;
                // Clicks are active with only opaque markups, or with two or more in total.
                // Example: 1 opaque and 0 transparent gives true, 0 and 1 gives false, 1 and 1
                // gives true.
                hasClick = markupsOverSheet.transparentMarkups.Count == 0 && markupsOverSheet.opaqueMarkups.Count > 0
                    || markupsOverSheet.opaqueMarkups.Count + markupsOverSheet.transparentMarkups.Count > 1;
            }
            else
            {
                if (markupsData.markupsOverTexture.IsVisible)
                {
                    SheetModeBase.TextureMarkupsData markupsOverTexture = markupsData.markupsOverTexture;
                    this.view.ShowMarkupOnSnapshot(markupsOverTexture.issue, markupsOverTexture.markups, markupsOverTexture.comment);

                    hasProhibit5 = false;
                    hasClick = false;
                }
                else
                {
                    hasProhibit5 = true;
                    hasClick = false;
                }
            }
        }
        else
        {
            // While the compare sheet is still loading, markups are cleared and markup clicks
            // disabled.
            hasProhibit5 = true;
            hasClick = false;
        }
        if (hasProhibit5)
        {
            this.view.ClearMarkups();
        }
        this.markupsClickHandler.IsActive = hasClick;
    }

    private void Mode_IssuesShieldsMode_OnChanged(SheetIssuePins.Mode smode)
    {
        this.view.issuePins.RefreshIfModeChange(smode, this.sheetDocument, false, false);
    }

    /// <summary>
    /// The mode's flags are copied into the CurrentModeAllows_* properties, which the constructor's
    /// AllTrueProps combine with content and compare state before the view is toggled.
    /// </summary>
    private void CurrentMode_IsIssuesVisible_OnChanged(bool val)
    {
        this.CurrentModeAllows_IssuesShields.Value = val;
    }

    private void CurrentMode_IsLinksVisible_OnChanged(bool val)
    {
        this.CurrentModeAllows_Links.Value = val;
    }

    private void CurrentMode_RefreshViewPortShieldsVisibility(bool val)
    {
        this.CurrentModeAllows_Viewports.Value = val;
    }

    private void CurrentMode_IsTopToolbarVisible_OnChanged(bool val)
    {
        this.view.standartTopBars.setEnabled(val);
    }

    private void CurrentMode_IsSecondTopToolbarVisible_OnChanged(bool val)
    {
        this.view.SetSecondToolbarEnabled(val);
    }

    private void CurrentMode_IsGesturesActive_OnChanged(bool val)
    {
        this.view.SetGesturesActive(val);
    }

    private void Mode_OnBottomToolbarChanged()
    {
        this.view.toolbarConnection.CallChange();
    }

    /// <summary>
    /// Edits the toolbar's 2D block and writes it back without calling CallChange.
    /// ApplyCurrentModeVisuals calls Mode_OnBottomToolbarChanged afterwards, which notifies the
    /// toolbar.
    /// </summary>
    private void Mode_IsClusterRadiusSliderVisible_OnChanged(bool val)
    {
        MainBottomToolbar.ViewBlock2D viewBlock2D = this.view.toolbarConnection.view2D;
        viewBlock2D.clusterRadiusVisible = val;
        this.view.toolbarConnection.view2D = viewBlock2D;
    }
    
    private void Mode_Is3wayToggleVisible_OnChanged(bool val)
    {
        MainBottomToolbar.ViewBlock2D viewBlock2D = this.view.toolbarConnection.view2D;
        viewBlock2D.markups3WayToggleVisible = val;
        this.view.toolbarConnection.view2D = viewBlock2D;
    }

    private void Mode_IsHalftoneAllowed_OnChanged(bool val)
    {
        this.CurrentModeAllows_Halftone.Value = val;
    }

    private void Mode_IsShowIssuesIdAllowed_OnChanged(bool val)
    {
        this.CurrentModeAllows_IssuesId.Value = val;
    }

    /// <summary>
    /// Rebuilds gesture handlers in this order: sheet handler and markup clicks (only with a sheet
    /// handler), the mode's handlers, GUI blockers, then the message blocker. While hidden an empty
    /// list is passed, which clears them all.
    /// </summary>
    private void RefreshGestureSystem()
    {
        List<IGestureHandler> gestureHandlers = new List<IGestureHandler>();
        if (this.IsVisible)
        {
            if (this.view.sheethandler != null)
            {
                gestureHandlers.Add(this.view.sheethandler);
                gestureHandlers.Add(this.markupsClickHandler);
            }
            gestureHandlers.AddRange(this.currentMode.GetGestureHandlers());
            gestureHandlers.Add(this.view.guiBlockers);
            gestureHandlers.Add(view.guiBlockers5);

            // prohibit all other actions if GUI messge is opened.
            gestureHandlers.Add(IGUIMessageGestureBlocker.Instance);
        }
        this.view.gestureSystem.Refresh(gestureHandlers);
    }

    /// <summary>
    /// If the current mode refuses issue creation, or there is no view, or a compare load is
    /// pending, measurement ends by returning to normal mode.
    /// </summary>
    private void HandleRulerModeCreateIssue(List<markup.IRawData> rulers)
    {
        if (!this.CreateNewIssue(rulers, null))
        {
            this.SetNormalMode();
        }
    }

    private void SetMinimizedMode()
    {
        this.SetMode(new Func<ISheetMode>(this.MinimizedMode_Getter));
    }

    /// <summary>
    /// Each getter creates a new mode over shared and subscribes to it before SetMode stores it, so
    /// every switch works on a fresh instance.
    /// </summary>
    private SheetMinimizedMode MinimizedMode_Getter()
    {
        SheetMinimizedMode sheetMinimizedMode = new SheetMinimizedMode(this.shared);
        this.SubscribeForMinimizedMode(sheetMinimizedMode);
        return sheetMinimizedMode;
    }

    private void SubscribeForMinimizedMode(SheetMinimizedMode mode)
    {
        this.SubscribeForMode(mode);
    }

    private void SetNormalMode()
    {
        this.SetMode(new Func<ISheetMode>(this.NormalMode_Getter));
    }

    private SheetNormalMode NormalMode_Getter()
    {
        SheetNormalMode sheetNormalMode = new SheetNormalMode(this.shared);
        this.SubscribeForNormalMode(sheetNormalMode);
        return sheetNormalMode;
    }

    private void SubscribeForNormalMode(SheetNormalMode mode)
    {
        // Normal mode can request the issue tracker and can start a compare with a chosen
        // revision.
        mode.OnGoToIssueTrackerMode += new Action<ToggleIssueModes.Mode?>(this.NormalToIssueTrackerMode);
        mode.OnCompareSheetSelected += new Action<SheetRevision>(this.CompareWith);
        this.SubscribeForMode(mode);
    }

    /// <summary>
    /// Looks up the stored alignment offset for this pair of UUIDs (either may be null) and starts
    /// a compare with colors A_100_100_B. A null revision still reaches Compare, which logs and
    /// returns.
    /// </summary>
    private void CompareWith(SheetRevision sheetRevision)
    {
        var loadedData = sheetDocument ?? ((ralveto.Project.Document)null);
        var secondData = sheetRevision != null ? sheetRevision.sheetDoc.nn : ((ralveto.Project.Document)null);
        Vector2 offset = SheetsHelper.GetAlignOffsetPoints(loadedData?.UUID, secondData?.UUID);
        this.Compare(sheetRevision, new SheetCompare.Settings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B), offset));
    }

    /// <summary>
    /// With no sub-mode requested, the selected issue decides. If the 3-way setting is MARKUPS,
    /// ModeMarkup is chosen only for an issue created on this sheet and otherwise stays null; any
    /// other setting gives Mode2D. Without a selected issue or sheet it stays null.
    /// </summary>
    private void NormalToIssueTrackerMode(ToggleIssueModes.Mode? issueMode)
    {
        if (issueMode == null)
        {
            MarkerComponent selectedIssue = this.markersList.selectedIssue;
            if (selectedIssue != null && this.sheetDocument != null)
            {
                if (aux.Singleton<SettingsService>.Instance.CurrentSettings.Pyre2dMode.Value == MarkupsToggle3Way.FilterMode.MARKUPS)
                {
                    if (MarkersHelper.IsMarkerCreatedOnSheet(selectedIssue.selectedData, this.sheetDocument.UUID))
                    {
                        issueMode = new ToggleIssueModes.Mode?(ToggleIssueModes.Mode.ModeMarkup);
                    }
                }
                else
                {
                    issueMode = new ToggleIssueModes.Mode?(ToggleIssueModes.Mode.Mode2D);
                }
            }
        }
        this.SetIssueTrackerMode(issueMode);
    }

    /// <summary>
    /// The current mode gets the first say: if OverrideGoToIssueTrackerMode returns true, no switch
    /// happens. A null currentMode also skips the switch.
    /// </summary>
    private void SetIssueTrackerModeWithCheck(ToggleIssueModes.Mode? issueMode = null)
    {
        if (this.currentMode != null && !this.currentMode.OverrideGoToIssueTrackerMode(issueMode))
        {
            this.SetIssueTrackerMode(issueMode);
        }
    }

    private void SetIssueTrackerMode(ToggleIssueModes.Mode? issueMode = null)
    {
        // createFunc captures issueMode and is called by SetMode after the old mode has exited.
        this.SetMode(new Func<ISheetMode>(createFunc));
        SheetIssueTrackerMode createFunc()
        {
            return this.IssueTrackerMode_Getter(issueMode);
        }
    }

    private SheetIssueTrackerMode IssueTrackerMode_Getter(ToggleIssueModes.Mode? issueMode)
    {
        SheetIssueTrackerMode sheetIssueTrackerMode = new SheetIssueTrackerMode(this.shared, issueMode, this.exportToPdfConnection, this.measureConnection);
        this.SubscribeForIssueTrackerMode(sheetIssueTrackerMode);
        return sheetIssueTrackerMode;
    }

    private void SubscribeForIssueTrackerMode(SheetIssueTrackerMode mode)
    {
        this.SubscribeForMode(mode);
        // The issue tracker can close back to normal mode, open markup editing, hand pasted or
        // attached chat textures to editing, start issues or stamps, and compare with an issue's
        // revision.
        mode.OnCloseIssueTracker += new Action(this.SetNormalMode);
        mode.OnEditMarkup += new Action(this.IssueTrackerMode_OnEditMarkup);
        mode.OnTexturePastedInChat += new Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data>(this.Handle_OnTexturePastedInChat_IssueTracker);
        mode.OnTextureEdit += new Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data>(this.Handle_OnEditTextureInChat_IssueTracker);
        mode.OnCreateIssue += new Action(this.HandleOnCreateNewIssue);
        mode.OnCreateStamp += new Action(this.EnterStampsModeFromIssueTracker);
        mode.OnCompareIssue += new Action<SheetRevision>(this.Mode_OnCompareIssue);
    }

    private void EnterStampsModeFromIssueTracker()
    {
        // Both stamp entry points go through ShowConfirmationCreateUnsyncedIssueMessageOrAct for
        // the current sheet. From the issue tracker the selected issue is passed on; from the
        // toolbar button none is.
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(this.shared.sheetDoc, this.EnterStampsModeWithIssue);
    }

    private void Mode_OnCompareIssue(SheetRevision obj)
    {
        this.CompareWith(obj);
    }

    private void HandleClickEnterStampsMode()
    {
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(this.shared.sheetDoc, this.EnterStampsModeWithoutIssue);
    }

    private void EnterStampsModeWithIssue()
    {
        this.SetStampMode(new SheetOpenData_StampMode(this.markersList.selectedIssue));
    }
    
    private void EnterStampsModeWithoutIssue()
    {
        this.SetStampMode(null);
    }
    
    private void SetStampMode(SheetOpenData_StampMode openData = null)
    {
        this.SetMode(new Func<ISheetMode>(createFunc));
        SheetStampsMode createFunc()
        {
            return this.StampMode_Getter(openData);
        }
    }

    private SheetStampsMode StampMode_Getter(SheetOpenData_StampMode openData)
    {
        SheetStampsMode sheetStampsMode = new SheetStampsMode(this.shared, openData);
        this.SubscribeForStampsMode(sheetStampsMode);
        return sheetStampsMode;
    }

    private void SubscribeForStampsMode(SheetStampsMode mode)
    {
        // Stamps mode forwards its own next, previous, history and gallery buttons to the same
        // handlers as the main view.
        this.SubscribeForMode(mode);
        mode.OnCancel += new Action(this.SetNormalMode);
        mode.OnEditStamp += new Action<MarkerComponent>(this.StampsMode_OnEditStamp);
        mode.OnNext += OpenNextSheet;
        mode.OnPrev += OpenPrevSheet;
        mode.OnBack += HistoryBack;
        mode.OnForward += HistoryForward;
        mode.OnGallery += delegate () { BackToGallery(false); };
        mode.OnTexturePastedInChat += Handle_OnTexturePastedInChat_Stamps;
        mode.OnEditTextureInChat += Handle_OnEditTextureInChat_Stamps;
    }

    private void View_jumpTo3d_clickCallback()
    {
        this.TrySetJump3dMode();
    }

    /// <summary>
    /// All the TrySet* methods share this guard: no mode change while no sheet view exists or the
    /// compare sheet is still loading. The view is captured here and handed to the new mode.
    /// </summary>
    private bool TrySetJump3dMode()
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            this.SetMode(delegate()
            {
                return this.Jump3dMode_Getter(view);
            });
            return true;
        }
        return false;
    }

    private SheetJump3DMode Jump3dMode_Getter(ISheetView sheetView)
    {
        SheetJump3DMode sheetJump3DMode = new SheetJump3DMode(this.shared, sheetView);
        this.SubscribeForJumpMode(sheetJump3DMode);
        return sheetJump3DMode;
    }

    private void SubscribeForJumpMode(SheetJump3DMode mode)
    {
        this.SubscribeForMode(mode);
        mode.OnCancel += new Action(this.SetNormalMode);
        mode.OnClick += new Action<SheetsHelper.Transfrom2SceneData>(this.JumpTo3d);
    }

    /// <summary>
    /// Leaves the sheet modes first, then loads the scene if needed. Only when the loader reports
    /// Loaded does it open the 3D screen and fly the camera to the position and direction, with the
    /// up vector from CalculateUp.
    /// </summary>
    private void JumpTo3d(SheetsHelper.Transfrom2SceneData data)
    {
        this.SetNormalMode();
        Scene3DHelper.LoadTheSceneIfNotLoaded(delegate(SceneLoader.StateEnum state)
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
                Vector3 up = AdvancedCamera.CalculateUp(data.viewDir);
                aux.Singleton<AdvancedCamera>.Instance.FlyCamera(data.scenePos, data.viewDir, up, true, null);
            }
        }, true);
    }

    private void Measurement2d_ClickHandler()
    {
        this.TrySetMeasurementMode();
    }

    private void TrySetMeasurementMode()
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            this.SetMode(delegate()
            {
                return this.MeasurementMode_Getter(view);
            });
        }
    }

    private SheetMeasurementMode MeasurementMode_Getter(ISheetView sheetView)
    {
        SheetMeasurementMode sheetMeasurementMode = new SheetMeasurementMode(this.shared, sheetView);
        this.SubscribeForMeasurementMode(sheetMeasurementMode);
        return sheetMeasurementMode;
    }

    private void SubscribeForMeasurementMode(SheetMeasurementMode mode)
    {
        this.SubscribeForMode(mode);
        mode.OnCancel += new Action(this.SetNormalMode);
        mode.OnCreateIssue += new Action<List<markup.IRawData>>(this.HandleRulerModeCreateIssue);
    }

    private void View_positionOn3d_clickCallback()
    {
        this.TrySetCreateViewportMode();
    }

    private bool TrySetCreateViewportMode()
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            this.SetMode(delegate()
            {
                return this.CreateViewportMode_Getter(view);
            });
            return true;
        }
        return false;
    }

    private SheetCreateViewportMode CreateViewportMode_Getter(ISheetView sheetView)
    {
        SheetCreateViewportMode sheetCreateViewportMode = new SheetCreateViewportMode(this.shared, sheetView);
        this.SubscribeForCreateViewportMode(sheetCreateViewportMode);
        return sheetCreateViewportMode;
    }

    private void SubscribeForCreateViewportMode(SheetCreateViewportMode mode)
    {
        this.SubscribeForMode(mode);
        mode.OnCancel += new Action(this.SetNormalMode);
    }

    private void View_align_clickCallback()
    {
        this.TrySetAlignMode();
    }

    private bool TrySetAlignMode()
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            this.SetMode(delegate()
            {
                return this.AlignMode_Getter(view);
            });
            return true;
        }
        return false;
    }

    private SheetAlignMode AlignMode_Getter(ISheetView sheetView)
    {
        // Entering align resets the compare settings to A_100_100_B, replacing whatever colors or
        // single mode were active.
        SheetAlignMode sheetAlignMode = new SheetAlignMode(this.shared, sheetView);
        this.shared.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B));
        this.SubscribeForAlignMode(sheetAlignMode);
        Statistics.AddStat(vim.StatActionType.OpenSheetAlignMode, null);
        return sheetAlignMode;
    }

    private void SubscribeForAlignMode(SheetAlignMode mode)
    {
        this.SubscribeForMode(mode);
        // Saves the accumulated offset for this pair of sheet UUIDs, which CompareWith reads back
        // next time, then returns to normal mode. The offset itself is kept.
        mode.OnDone += () =>
        {
            string loadedStr = sheetDocument?.UUID;
            string cachedStr = this.comparingSheetProp.Value?.sheetDoc.nn.UUID;
            SheetsHelper.SetAlignOffsetPoints(loadedStr, cachedStr, this.compareOffsetPoints.Value);
            SetNormalMode();
        };
        mode.OnDragDuringCompareAlign += new Action<Vector2>(this.HandleDragDuringCompareAlign);
        mode.OnReset += new Action(this.HandleAlignReset);
    }

    private void HandleAlignReset()
    {
        this.compareOffsetPoints.Value = Vector2.zero;
    }

    /// <summary>
    /// Drags add up. Example: starting at (0,0), drags of (5,-2) and (1,1) leave (6,-1), which
    /// HandleCompareOffsetChanged passes to the presenter.
    /// </summary>
    private void HandleDragDuringCompareAlign(Vector2 val)
    {
        this.compareOffsetPoints.Value += val;
    }

    public void HandleOnCreateNewIssue()
    {
        // Asks for confirmation on the current sheet first, then tries to enter create-issue mode
        // with no external markups.
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(this.shared.sheetDoc, () => this.CreateNewIssue(null));
    }
    
    /// <summary>
    /// Returns false without changing mode when the current mode can't create issues, no view
    /// exists or a compare load is pending. On success the create mode reports its result to a
    /// queued operation that blocks the UI, and cancelling returns to the issue tracker.
    /// </summary>
    private bool CreateNewIssue(List<markup.IRawData> externalMarkups = null, vim.Switchback.ToIssue_Request externalCadData = null)
    {
        ISheetView view = this.view.GetView();
        if (this.currentMode.CanCreateIssueFromThisMode && view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            Action<markup.create.ReturnData> onDone = delegate(markup.create.ReturnData returnData)
            {
                HandleIssueCreated_WithBlockerUI(returnData, externalCadData);
            };
            SheetCreateIssueMode.Input input = new SheetCreateIssueMode.Input(view, this, externalMarkups);
            this.TrySetCreateIssueMode(input, onDone, new Action(this.HandleIssueCreationCanceled));
            return true;
        }
        return false;
    }

    private void HandleIssueCreated_WithBlockerUI(markup.create.ReturnData returnData, vim.Switchback.ToIssue_Request externalCadData)
    {
        // Queues HandleIssueCreated as a threaded operation with its own cancellation token while
        // the waiting window is shown.
        WindowWaitingForOperationsEnd.EnqueueThreadingOperation(nameof(HandleIssueCreated_WithBlockerUI), (cancelToken) =>
            HandleIssueCreated(cancelToken, returnData, externalCadData));
    }

    /// <summary>
    /// Opens the sheet in normal mode and creates the issue only after it has loaded. When the
    /// request names a viewport with a valid scale and marker, the view is focused on a square
    /// around the marker.
    /// </summary>
    public void CreateIssueFromExternalMarker(string sheetUUID, vim.Switchback.ToIssue_Request externalCadData)
    {
        Action whenSheetLoaded = () =>
        {
            SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(this.shared.sheetDoc, () => this.CreateNewIssue(null, externalCadData));
        };
        var openData = new SheetOpenData(sheetUUID, SheetOpenData.Mode.NORMAL, true);
        openData.whenSheetLoadedArg = whenSheetLoaded;
        // The default position is the whole sheet in relative coordinates, used when the request
        // has no usable viewport data.
        openData.SetPosition(new Rect(0, 0, 1, 1));

        if (externalCadData?.Sheet != null)
        {
            string portId = externalCadData.Sheet.portId;
            float scale = externalCadData.Sheet.viewScale;
            var v2 = externalCadData.Sheet.viewMarker;
            if (!string.IsNullOrEmpty(portId) 
                && !float.IsNaN(scale) 
                && !float.IsNaN(v2.x) 
                && !float.IsNaN(v2.y)
                && LoadedProject.Instance != null)
            {
                ralveto.Project.Sheet loadedSheet = LoadedProject.Instance.GetSheet(sheetUUID);
                if (loadedSheet != null)
                {
                    vim.SViewPort port = loadedSheet.sheet != null ? SheetsHelper.GetViewPort(loadedSheet.sheet, portId) : null;
                    if (port != null)
                    {
                        Rect portRectUV = SheetsHelper.GetPortRectUV(loadedSheet.sheet, port);

                        // Example: a port rect of (0.2, 0.1, 0.4, 0.5), scale 2 and marker (0.5,
                        // 0.5) give size 0.25 and half 0.125. The mark sits at (0.4, 0.35), so the
                        // rect is (0.275, 0.225, 0.25, 0.25).
                        float size = portRectUV.height / scale;
                        float sizeHalf = size * 0.5f;

                        // convert relative marker pos over port to relative marker pos over whole sheet with scale distortion.
                        Vector2 markPos = portRectUV.position + new Vector2(v2.x * portRectUV.width, v2.y * portRectUV.height);
                        Rect relMarkRect = new Rect(markPos.x - sizeHalf, markPos.y - sizeHalf, size, size);
                        
                        openData.SetPosition(relMarkRect);
                    }
                }
            }
        }

        // With animatePositionWithCurrentZoom false, a same-sheet open fits this rect instead of
        // only centering on it.
        openData.animatePositionWithCurrentZoom = false;
        aux.LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
    }

    private async System.Threading.Tasks.Task HandleIssueCreated(System.Threading.CancellationToken cancelToken, markup.create.ReturnData returnData, vim.Switchback.ToIssue_Request externalCadData)
    {
        // Switches to the issue tracker's markup sub-mode before the issue is saved.
        this.SetIssueTrackerMode(new ToggleIssueModes.Mode?(ToggleIssueModes.Mode.ModeMarkup));
        List<vim.Marker.Markup> markupsOverSheet;
        aux.MarkupHelper.IIssuePinDataWithIndex issuePinDataOnSheet;
        aux.MarkupHelper.ExtractDataFor2DIssue(returnData.markupsOverSheet, returnData.markupsOverImage, out markupsOverSheet, out issuePinDataOnSheet);

        // Compare data is read now, so the new issue stores the compare revision, settings and
        // offset that were active when it was created.
        var compareData = shared.GetCompareData();

        // The pin position from the markups is required. Without it the issue isn't created and
        // only an error is logged, while the mode switch above has already happened.
        if (issuePinDataOnSheet != null)
        {
            Vector3? issuePositionOn3d = null;
            if (returnData.issuePosition3D != null)
            {
                issuePositionOn3d = returnData.issuePosition3D.Value.data;
            }
            var sheetData = SheetsHelper.GetSheetData(sheetDocument, SheetsHelper.GetReivisionVimData(shared.sheetData), issuePinDataOnSheet.pos);
            var issueTemplateData = returnData.createIssueTemplate;
            issueTemplateData.nn.SetPinData(issuePinDataOnSheet.GetApplyData());
            Markers2.IssueCreateData markerData = new Markers2.IssueCreateData()
            {
                templateDataNN = issueTemplateData,
                issueScreenshot = new aux.SnapshotAndPreview(returnData.screenShotTexture, true),
                applyIssueView = false,
                issuePos = issuePositionOn3d,
                externalCadData = externalCadData,
                textureBackground = returnData.texture,
                sheetData = sheetData,
                compareData = compareData,
                markups = markupsOverSheet,
            };
            await this.markers2.UserFinishedMarkerCreation(cancelToken, markerData);
        }
        else
        {
            Debug.LogError("no pin data found");
        }
    }

    private void HandleIssueCreationCanceled()
    {
        this.SetIssueTrackerMode(null);
    }

    private bool TrySetCreateIssueMode(SheetCreateIssueMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            // createMode is a local function declared after the return statement, which C# allows.
            // It captures view, input and both callbacks.
            SetMode(createMode);
            return true;
        }
        return false;

        ISheetMode createMode() => this.CreateIssueMode_Getter(view, input, onDone, onCancel);
    }

    private SheetCreateIssueMode CreateIssueMode_Getter(ISheetView sheetView, SheetCreateIssueMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        SheetCreateIssueMode sheetCreateIssueMode = new SheetCreateIssueMode(this.shared, sheetView, input);
        this.SubscribeForCreateIssueMode(sheetCreateIssueMode, onDone, onCancel);
        return sheetCreateIssueMode;
    }

    private void SubscribeForCreateIssueMode(SheetCreateIssueMode mode, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        this.SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    private void IssueTrackerMode_OnEditMarkup()
    {
        MarkerComponent selectedIssue = this.markersList.selectedIssue;
        if (selectedIssue != null)
        {
            this.OpenEditIssueMarkup(selectedIssue, false);
        }
    }

    private void StampsMode_OnEditStamp(MarkerComponent obj)
    {
        this.OpenEditIssueMarkup(obj, true);
    }

    /// <summary>
    /// Edits the selected issue's markups over the sheet or over its snapshot. On finish or cancel
    /// it reopens stamps mode for 2D stamps when asked, and otherwise the issue tracker.
    /// </summary>
    private void OpenEditIssueMarkup(MarkerComponent issue, bool tryOpenStampModeOnFinish)
    {
        if (issue == null)
        {
            Debug.LogError("not supported");
            return;
        }
        // Editing needs a loaded view, a mode that allows issue creation and no pending compare
        // load. Otherwise the call does nothing.
        if (!this.IsLoaded || !this.currentMode.CanCreateIssueFromThisMode || this.shared.CompareSheetLoadNotFinished.Value)
        {
            return;
        }
        Action openModeOnFinish = delegate()
        {
            if (tryOpenStampModeOnFinish && StampsHelper.IsStamp2D(issue.data))
            {
                this.SetStampMode(new SheetOpenData_StampMode(issue));
                return;
            }
            this.SetIssueTrackerModeWithCheck(null);
        };
        vim.Marker marker = issue.selectedData;
        vim.Marker.Comment lastSelectedComment = issue.selectedComment;
        markup.IssueMarkupPacks selectedMarkups = issue.selectedMarkups;
        // May run later, after a snapshot download, so it checks again: still loaded, still
        // allowed, compare done, and the issue still on the comment captured above. If the user
        // picked another comment meanwhile, nothing opens.
        Action<issue.TextureInfo?, string> OpenEditGui = delegate(issue.TextureInfo? tex, string backgroundName)
        {
            if (this.IsLoaded && this.currentMode.CanCreateIssueFromThisMode && issue.selectedComment == lastSelectedComment && !this.shared.CompareSheetLoadNotFinished.Value)
            {
                ImageGestureHandler.ImgProps texturePreviewMarkupProps = null;
                if (this.view.markerLargePreview.Visible)
                {
                    texturePreviewMarkupProps = this.view.markerLargePreview.GetProps();
                }
                SheetEditIssueMode.Input input = new SheetEditIssueMode.Input(issue, marker, selectedMarkups, tex, texturePreviewMarkupProps, this);

                this.TrySetEditIssueMode(input, delegate(markup.create.ReturnData returnData)
                {
                    this.HandleEditMarkupFinished(returnData, issue, backgroundName, tex, openModeOnFinish);
                }, delegate()
                {
                    this.HandleEditMarkupCanceled(openModeOnFinish);
                });
            }
        };
        // Markups drawn over a snapshot need the image first. An empty path or a result that isn't
        // a Texture2D ends the request without opening the editor.
        if (MarkersHelper.IsOverTexture(marker))
        {
            Action<amazon.lib.ResultInfo, string, string, int> action = (amazon.lib.ResultInfo result, string path, string backgroundName, int backgroundType) =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    Action<Texture> action1 = delegate (Texture texture)
                    {
                        Texture2D texture2D = texture as Texture2D;
                        if (texture2D != null)
                        {
                            issue.BackgroundType backgroundType2 = MarkersHelper.ConvertToSnapshotBackgroundType(backgroundType);
                            issue.TextureInfo value = new issue.TextureInfo(new aux.CacheTexture(texture2D), backgroundType2);
                            OpenEditGui(new issue.TextureInfo?(value), backgroundName);
                        }
                    };
                    aux.ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Point, action1);
                }
            };
            MarkerSnapshotPreview.RequestSnapshot(issue, lastSelectedComment, false, action);
            return;
        }
        OpenEditGui(null, string.Empty);
    }

    private bool TrySetEditIssueMode(SheetEditIssueMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        ISheetView view = this.view.GetView();
        if (view != null && !this.shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(createMode);
            return true;
        }
        return false;

        ISheetMode createMode() => this.EditIssueMode_Getter(view, input, onDone, onCancel);
    }

    private SheetEditIssueMode EditIssueMode_Getter(ISheetView sheetView, SheetEditIssueMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        SheetEditIssueMode sheetEditIssueMode = new SheetEditIssueMode(this.shared, sheetView, input);
        this.SubscribeForEditIssueMode(sheetEditIssueMode, onDone, onCancel);
        return sheetEditIssueMode;
    }

    private void SubscribeForEditIssueMode(SheetEditIssueMode mode, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        this.SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    /// <summary>
    /// Saves edited markups. The new texture wins; otherwise the original one is kept when no
    /// background name was given or it differs from the issue's last markup background. Sheet data
    /// is recomputed only when the pin moved, the issue is in history mode or it had no sheet.
    /// </summary>
    private void HandleEditMarkupFinished(markup.create.ReturnData returnData, MarkerComponent issue, string backgroundName, issue.TextureInfo? tex, Action openModeOnFinish)
    {
        issue.TextureInfo? textureInfo = null;
        if (returnData.texture != null)
        {
            textureInfo = returnData.texture;
        }
        else if (string.IsNullOrEmpty(backgroundName) || !MarkersHelper.IsLastMarkupBackground(issue.data, backgroundName))
        {
            if (tex != null)
            {
                textureInfo = tex;
            }
        }
        
        SheetMarkerData? sheetData = null;
        List<vim.Marker.Markup> markupsOverSheet;
        aux.MarkupHelper.IIssuePinDataWithIndex pinData;
        aux.MarkupHelper.ExtractDataFor2DIssue(returnData.markupsOverSheet, returnData.markupsOverImage, out markupsOverSheet, out pinData);
        if (pinData != null)
        {
            bool isPositionOrViewChanged = false;
            vim.Marker.Sheet markerSheet = issue.data.sheet;
            if (issue.IsInHistoryMode())
            {
                isPositionOrViewChanged = true;
            }
            else if (markerSheet != null)
            {
                // Example: pin (0.5, 0.5) against a ViewCenter of (0.5, 0.5) counts as unchanged,
                // so sheetData stays null. A pin at (0.6, 0.5) triggers a fresh GetSheetData.
                isPositionOrViewChanged = !Mathf.Approximately(pinData.pos.x, markerSheet.ViewCenter.x) || !Mathf.Approximately(pinData.pos.y, markerSheet.ViewCenter.y);
            }
            else
            {
                isPositionOrViewChanged = true;
            }
            if (isPositionOrViewChanged)
            {
                sheetData = new SheetMarkerData?(SheetsHelper.GetSheetData(this.sheetDocument, SheetsHelper.GetReivisionVimData(this.shared.sheetData), pinData.pos));
            }
            var compareData = shared.GetCompareData();
            // The issue is prepared for new markup before the update is queued, and
            // openModeOnFinish is passed along to the update.
            aux.LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);
            WindowWaitingForOperationsEnd.EnqueueThreadingOperation(nameof(HandleEditMarkupFinished) + " -> UserFinished2DMarkerUpdate", (cancelToken) => markers2.UserFinished2DMarkerUpdate(cancelToken, issue, pinData.GetApplyData(), sheetData, compareData, markupsOverSheet, textureInfo, new aux.SnapshotAndPreview(returnData.screenShotTexture, true), openModeOnFinish));
        }
        else
        {
            // Without pin data nothing is saved, and the follow-up mode opens at once.
            openModeOnFinish();
        }
    }

    private void HandleEditMarkupCanceled(Action openModeOnFinish)
    {
        openModeOnFinish();
    }

    private void Handle_OnTexturePastedInChat_IssueTracker(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnTexturePastedInChat(data, inputData, Markers2.eGoBackToChatModes.IssueTracker);
    }

    private void Handle_OnTexturePastedInChat_Stamps(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnTexturePastedInChat(data, inputData, Markers2.eGoBackToChatModes.Stamps2D);
    }

    private void Handle_OnEditTextureInChat_IssueTracker(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnEditTextureInChat(data, inputData, Markers2.eGoBackToChatModes.IssueTracker);
    }

    private void Handle_OnEditTextureInChat_Stamps(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnEditTextureInChat(data, inputData, Markers2.eGoBackToChatModes.Stamps2D);
    }

    /// <summary>
    /// Pasted and attached textures share StartEditTexture and differ only in which Markers2 method
    /// receives the result. goBackTo tells it whether to return to the issue tracker or to the
    /// stamps chat.
    /// </summary>
    private void Handle_OnTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        Action<markup.create.ReturnData> handlerDone = delegate (markup.create.ReturnData returnData)
        {
            this.PastedTextureEditDone(data, inputData, returnData, goBackTo);
        };
        this.StartEditTexture(data, inputData, goBackTo, handlerDone);
    }

    private void Handle_OnEditTextureInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        Action<markup.create.ReturnData> handlerDone = delegate (markup.create.ReturnData returnData)
        {
            this.AttachTextureEditDone(data, inputData, returnData, goBackTo);
        };
        this.StartEditTexture(data, inputData, goBackTo, handlerDone);
    }

    private void StartEditTexture(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo, Action<markup.create.ReturnData> handlerDone)
    {
        SheetEditPastedTextureMode.Input input = new SheetEditPastedTextureMode.Input(data);
        Action handlerCancel = delegate ()
        {
            this.PastedTextureEditCancel(data, inputData, goBackTo);
        };

        this.SetPasteTextureMode(input, handlerDone, handlerCancel);
    }

    private void SetPasteTextureMode(SheetEditPastedTextureMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        this.SetMode(new Func<ISheetMode>(CreateMode));
        SheetEditPastedTextureMode CreateMode()
        {
            return this.PasteTextureMode_Getter(input, onDone, onCancel);
        }
    }

    private SheetEditPastedTextureMode PasteTextureMode_Getter(SheetEditPastedTextureMode.Input input, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        SheetEditPastedTextureMode sheetEditPastedTextureMode = new SheetEditPastedTextureMode(this.shared, input);
        this.SubscribeForPasteTextureMode(sheetEditPastedTextureMode, onDone, onCancel);
        return sheetEditPastedTextureMode;
    }

    private void SubscribeForPasteTextureMode(SheetEditPastedTextureMode mode, Action<markup.create.ReturnData> onDone, Action onCancel)
    {
        this.SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    private void PastedTextureEditDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData, Markers2.eGoBackToChatModes goBackTo)
    {
        // Normal mode is restored before control goes back to the chat.
        this.SetNormalMode();
        Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, goBackTo);
    }

    private void AttachTextureEditDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData, Markers2.eGoBackToChatModes goBackTo)
    {
        this.SetNormalMode();
        Markers2.CameBackFromEditionTexture(pasteData, inputData, returnData, goBackTo);
    }

    private void PastedTextureEditCancel(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        // Cancelling reopens the issue chat directly, without a SetMode call here.
        aux.Singleton<Markers2>.Instance.OpenIssueChat(data.marker, inputData, goBackTo);
    }

    /// <summary>
    /// Zoom and fit go through the current mode, so each mode decides what the buttons do.
    /// </summary>
    public void ZoomIn()
    {
        this.currentMode.ZoomInHandler();
    }

    public void ZoomOut()
    {
        this.currentMode.ZoomOutHandler();
    }

    public void Fit()
    {
        this.currentMode.FitHandler();
    }

    private void HandleUpdate()
    {
        this.UpdateCompareStat();
    }

    /// <summary>
    /// Message boxes, modal boxes and the progress screen are ignored, so they don't close the
    /// sheet. Otherwise, entering the sheet screen reopens the last sheet and leaving it minimizes,
    /// ends the compare and clears the view; this only runs when visibility actually has to change.
    /// </summary>
    private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        if (to == application.logic.ScreensEnum.MEASSAGE_BOX 
            || to == application.logic.ScreensEnum.MODAL_BOX
            || to == application.logic.ScreensEnum.PROGRESS_SCREEN)
        {
            return;
        }
        bool shouldShowSheetView = to == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
        if (this.IsVisible != shouldShowSheetView)
        {
            if (shouldShowSheetView)
            {
                if (!string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID))
                {
                    SheetOpenData openData = new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, lastModeType, true);
                    this.Open(openData);
                }
                else
                {
                    // With no sheet to reopen, going back to the gallery is postponed by two
                    // frames instead of setting CurrentState from inside this state-change
                    // handler.
                    view.StartCoroutine(DelayedBackToGallery(false));
                }
                return;
            }
            // The sheet filter is kept only when leaving for the 3D scene.
            if (to != application.logic.ScreensEnum.SCENE_SCREEN)
            {
                IssueTrackerScreen.ResetSheetFilterIfComingFromSheetView();
            }            
            this.SetMinimizedMode();
            this.ExitCompare();
            this.view.ClearViewportShields();
            this.view.sheet2sheetLinks.Clear();
            this.view.ftsTextMarkups.Clear();
            this.view.issuePins.Clear();
            this.filtersPanel.ClearCustomClusterFilter();
            // Any load still running is aborted before the current sheet is cleared.
            this.view.presenter.AbortLoadingAndClear();
            this.SetCurrentSheet(null);
        }
    }

    /// <summary>
    /// Tries to open the selected issue on this sheet. If it can't, the selection is cleared and
    /// the issue tracker opens.
    /// </summary>
    public void HandleIssueTrackerBtn()
    {
        bool opened = false;
        MarkerComponent selectedIssue = this.markersList.selectedIssue;
        if (this.sheetDocument != null && selectedIssue != null)
        {
            opened = Markers2.TryOpenIssueOnSheet(this.sheetDocument.UUID, selectedIssue, this.markersList.selectedClashId, true);
        }
        if (!opened)
        {
            this.markersList.ClearSelectedMarker();
            this.SetIssueTrackerModeWithCheck(null);
        }
    }

    /// <summary>
    /// A null project clears the filters panel's current sheet; permissions are refreshed in both
    /// cases.
    /// </summary>
    private void Markers2_OnLoadedProjectChanged(ralveto.Project proj)
    {
        if (proj == null)
        {
            this.filtersPanel.HandleCurrentSheetChanged(null);
        }
        this.RefreshAccess();
    }

    private void Markers2_OnMarkersDeleted(List<MarkerComponent> mrks)
    {
        if (this.IsVisible)
        {
            this.RefreshToggleIssuesButton(this.sheetDocument);
        }
    }

    private void Markers2_OnMarkersAdded(List<MarkerComponent> mrks)
    {
        if (this.IsVisible)
        {
            this.RefreshToggleIssuesButton(this.sheetDocument);
        }
    }

    /// <summary>
    /// Only acts while visible with a sheet. A status change refreshes the open-issue counts, the
    /// pins always get the changes, and markups are refreshed when a visible markup's issue changed
    /// or all positions moved. A compare-sheet change on the selected issue re-applies its compare.
    /// </summary>
    private void markers2_OnMarkerChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
    {
        if (this.IsVisible && this.sheetDocument != null)
        {
            // check nonClosedIssues changed
            if (changes.Exists(change => ((vim.Marker.Field)change.fields & vim.Marker.Field.Status) != 0))
            {
                RefreshToggleIssuesButton(this.sheetDocument);
            }

            this.view.issuePins.OnMarkersChanged(changes, allIssuesPositionChanged);

            // refresh markups if some issue changed it or changed position / viewpoint
            bool refreshMarkups = false;
            // The GUIDs of issues whose markups changed, matched against the markups over the
            // sheet and the snapshot markup's issue.
            HashSet<string> issuesChangedMarkup = new HashSet<string>(
                changes.FindAll(change => Markers2.IssueChange.IsMarkupsChanged(change))
                .ConvertAll<string>(ch => ch.issue.GuidString));
            SheetModeBase.SheetMarkupsData markupsOverSheet = this.currentMode.markupsData.markupsOverSheet;
            if (markupsOverSheet.IsVisible)
            {
                refreshMarkups |= markupsOverSheet.opaqueMarkups.Exists(mdata => issuesChangedMarkup.Contains(mdata.marker.GuidString));
                refreshMarkups |= markupsOverSheet.transparentMarkups.Exists(mdata => issuesChangedMarkup.Contains(mdata.marker.GuidString));
            }
            SheetModeBase.TextureMarkupsData markupsOverTexture = this.currentMode.markupsData.markupsOverTexture;
            if (markupsOverTexture.IsVisible)
            {
                refreshMarkups |= issuesChangedMarkup.Contains(markupsOverTexture.issue.data.GUID.ToString());
            }
            if (refreshMarkups || allIssuesPositionChanged)
            {
                this.currentMode.RefreshMarkupsOnVisibleMarkersChanged();
            }

            // Only the selected issue's compare field matters, because Open applies compare
            // settings from that issue.
            MarkerComponent issue = this.markersList.selectedIssue;
            if (issue != null && changes.Exists(change => change.issue == issue && ((vim.Marker.Field)change.fields & vim.Marker.Field.CompareSheet) != 0))
            {
                this.ApplyIssueCompareSettings(issue);
            }
        }
    }

    private void HandleIssueTrackerVisibilityChanged(bool visib)
    {
        if (this.IsVisible)
        {
            this.RefreshToggleIssuesButton(this.sheetDocument);
        }
    }
    
    private void HandleOnSelectedSheetsChanged(List<ralveto.Project.Sheet> sheetsFilter)
    {
        this.RefreshToggleIssuesButton(this.sheetDocument);
    }

    /// <summary>
    /// Label counts non-closed markers linked to the sheet against those created on this sheet.
    /// Example: 5 linked, 3 created here shows xyIssues with "3" and "5". The filtered count is a
    /// subset of the total, so both are zero exactly when the total is, which shows xIssues with 0.
    /// </summary>
    private void RefreshToggleIssuesButton(ralveto.Project.Sheet sheet)
    {
        string text = string.Empty;
        this.toggleIssuesState = false;
        if (sheet != null)
        {
            var allSheetIssues = this.markers2.GetNonClosedSheetMarkers(sheet);
            int countAll = allSheetIssues.Count;
            int countFiltered = allSheetIssues.Count(x => MarkersHelper.IsMarkerCreatedOnSheet(x.marker.data)
                                        && x.marker.data.sheet.UUID == sheet.UUID);

            // The toggle shows as on only while the issue tracker is visible and the filter is
            // limited to this sheet.
            this.toggleIssuesState = this.issueTracker.Visible && this.filtersPanel.SelectedOnlyThisSheetFilter(sheet);
            if (countAll == 0 && countFiltered == 0)
            {
                text = string.Format(aux.UserText.xIssues, 0);
            }
            else
            {
                text = string.Format(aux.UserText.xyIssues, countFiltered.ToString(), countAll.ToString());
            }
        }
        else
        {
            text = string.Format(aux.UserText.xIssues, 0);
        }
        this.view.RefreshToggleIssuesButton(this.toggleIssuesState, text);
    }

    /// <summary>
    /// When the toggle is off, it opens the 2D issue tracker, limits the filter to this sheet and
    /// drops a selection from another sheet, clash groups included. When it is on, it resets the
    /// sheet filter and returns to normal mode. The custom cluster filter is cleared either way.
    /// </summary>
    private void HandleXIssuesToggleCallback()
    {
        if (this.sheetDocument == null)
        {
            return;
        }
        if (!this.toggleIssuesState)
        {
            this.SetIssueTrackerModeWithCheck(new ToggleIssueModes.Mode?(ToggleIssueModes.Mode.Mode2D));
            if (!this.filtersPanel.SelectedOnlyThisSheetFilter(this.sheetDocument))
            {
                this.filtersPanel.SetFilterByCurrentSheet();
            }
            this.ClearSelectedMarkerIfItsNotOnTheSheet(this.sheetDocument, true);
        }
        else
        {
            if (this.filtersPanel.SelectedOnlyThisSheetFilter(this.sheetDocument))
            {
                this.filtersPanel.ResetSheetFilter();
            }
            this.SetNormalMode();
        }
        this.filtersPanel.ClearCustomClusterFilter();
    }

    /// <summary>
    /// In clash group mode the selection is cleared only when forced. Otherwise a selected issue
    /// whose sheets don't include this one is deselected, and the issue modes toggle goes back to
    /// Mode2D.
    /// </summary>
    private void ClearSelectedMarkerIfItsNotOnTheSheet(ralveto.Project.Sheet sheetDoc, bool forceClearClashMode)
    {
        if (sheetDoc == null)
        {
            return;
        }
        if (this.markersList.isClashGroupMode)
        {
            if (forceClearClashMode)
            {
                this.markersList.ClearSelectedMarker();
            }
            return;
        }
        MarkerComponent selectedIssue = this.markersList.selectedIssue;
        if (selectedIssue != null && !this.markers2.GetMarkerSheets(selectedIssue, this.markersList.selectedClashId).Exists((IssueSheetCache.Sheet s) => s.UUID == sheetDoc.UUID))
        {
            this.issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
            this.markersList.ClearSelectedMarker();
        }
    }

    /// <summary>
    /// Reacts only to a change to the open sheet. A body change reloads it unless the mode takes
    /// over. A path change only updates the title, and because of the else-if, a change with both
    /// flags set never reaches the title update.
    /// </summary>
    private void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
        if (!this.IsVisible || docChanges == null || this.sheetDocument == null)
        {
            return;
        }
        int changeIndex = docChanges.FindIndex((ralveto.Project.DocumentChange d) => d.doc.UUID == this.sheetDocument.UUID);
        if (changeIndex < 0)
        {
            return;
        }
        ralveto.Project.DocumentChange documentChange = docChanges[changeIndex];
        if ((documentChange.fields & ralveto.Project.DocumentChange.Field.Body) == ralveto.Project.DocumentChange.Field.Body)
        {
            if (!this.currentMode.IsOverridingChangeBehaviour())
            {
                SheetOpenData openData = new SheetOpenData(documentChange.doc.UUID, lastModeType);
                openData.forceFilter = this.filtersPanel.SelectedOnlyThisSheetFilter(this.sheetDocument);
                openData.forceReload = true;
                this.Open(openData);
                return;
            }
        }
        else if ((documentChange.fields & ralveto.Project.DocumentChange.Field.Path) == ralveto.Project.DocumentChange.Field.Path)
        {
            this.view.title.Title = aux.DocumentHelper.GetFullName(this.sheetDocument);
        }
    }

    private void HandleRemovedSheets(List<ralveto.Project.IDocument> docChanges)
    {
        if (!this.IsVisible || docChanges == null || this.sheetDocument == null)
        {
            return;
        }
        // Removing the open sheet sends the user to the gallery and forgets the last sheet.
        if (docChanges.Exists((ralveto.Project.IDocument d) => d.UUID == this.sheetDocument.UUID))
        {
            this.BackToGallery(true);
        }
    }

    private void RefreshAccess()
    {
        this.RefreshCreateOverlayAccess();
        this.currentMode.HandlePermissionsChanged();
    }

    /// <summary>
    /// The position-on-3D button needs a loaded project, change operations enabled, an open sheet
    /// and overlay rights on it.
    /// </summary>
    private void RefreshCreateOverlayAccess()
    {
        bool interactable = LoadedProject.Instance != null && !LoadedProject.AllChangeOperationsDisabled() && this.sheetDocument != null && SheetsHelper.HasActionRights(this.sheetDocument, SheetsHelper.eSheetActions.OVERLAY);
        this.view.positionOn3d.Interactable = interactable;
    }

    /// <summary>
    /// Moves the version-number subscription from the old revision to the new one, so only the open
    /// revision's changes refresh the version label, then refreshes it once.
    /// </summary>
    private void SetCurrentSheet(SheetRevision sheetRevision)
    {
        SheetRevision sheetData = this.shared.sheetData;
        if (sheetData != null)
            sheetData.cdeVersionNumberProp.OnChanged -= HandleCurrentVersionNamberChange;

        this.shared.SetSheet(sheetRevision);
        
        sheetData = this.shared.sheetData;
        if (sheetData != null)
            sheetData.cdeVersionNumberProp.OnChanged += HandleCurrentVersionNamberChange;

        RefreshCurrentSheetVersionUI();
    }

    /// <summary>
    /// Same subscription swap for the compare revision. The start-comparison statistic is recorded
    /// only when a revision is set, not when compare is cleared.
    /// </summary>
    private void SetCompareSheet(SheetRevision sheetRevision)
    {
        SheetRevision sheetData = this.comparingSheetProp.Value;
        if (sheetData != null)
            sheetData.cdeVersionNumberProp.OnChanged -= HandleCompareVersionNamberChange;

        this.comparingSheetProp.Value = sheetRevision;

        sheetData = this.comparingSheetProp.Value;
        if (sheetData != null)
        {
            Statistics.AddStat(vim.StatActionType.StartComparisonSheet, null);
            sheetData.cdeVersionNumberProp.OnChanged += HandleCompareVersionNamberChange;
        }
        RefreshCompareSheetVersionUI();
    }

    /// <summary>
    /// Sets the compare revision, the settings and the offset, then loads the revision into the
    /// compare presenter. Linking the two sheets happens later, once linkSheetsForCompare sees both
    /// with content.
    /// </summary>
    private void Compare(SheetRevision sheetRevisionToCompare, SheetCompare.Settings viewProps)
    {
        if (sheetRevisionToCompare == null)
        {
            Debug.LogError("Exception: sheetRevision == null");
            return;
        }
        this.SetCompareSheet(sheetRevisionToCompare);
        this.shared.SetCompareSettings(viewProps.modeSettings);
        this.compareOffsetPoints.Value = viewProps.offsetPoints;
        var successHandler = new SheetSuccessHandler(null, null);
        this.Load(sheetRevisionToCompare, this.view.comparePresenter, successHandler);
    }

    /// <summary>
    /// Aborts the compare load, zeroes the offset, clears the compare revision (so isComparing
    /// drops) and unlinks the presenters.
    /// </summary>
    private void ExitCompare()
    {
        this.view.comparePresenter.AbortLoadingAndClear();
        this.compareOffsetPoints.Value = Vector2.zero;
        this.SetCompareSheet(null);
        this.view.presenter.UnlinkCompareSheet();
    }

    /// <summary>
    /// Per update while visible: comparing frames add their duration under the current settings,
    /// and any frame without compare sends the collected statistics and clears them.
    /// </summary>
    private void UpdateCompareStat()
    {
        if (this.IsVisible)
        {
            if (this.isComparing.Value)
            {
                this.sheetCompareStatistics.Collect(this.compareSettingsProp.Value, Time.deltaTime);
                return;
            }
            this.sheetCompareStatistics.SendAndClear();
        }
    }

    private void HandleCompareVersionNamberChange(long? num)
    {
        RefreshCompareSheetVersionUI();
    }

    private void RefreshCompareSheetVersionUI()
    {
        RefreshVersionUI(comparingSheetProp.Value, false);
    }

    private void HandleCurrentVersionNamberChange(long? num)
    {
        RefreshCurrentSheetVersionUI();
    }

    private void RefreshCurrentSheetVersionUI()
    {
        RefreshVersionUI(shared.sheetData, true);
    }

    /// <summary>
    /// For a revision with a cde object the version is its cdeVersionNumberProp, left null while
    /// unknown; otherwise it is the database revision number. A null revision clears the name, the
    /// version and the cde object.
    /// </summary>
    private void RefreshVersionUI(SheetRevision data, bool isCurrent)
    {
        string fileName = null;
        string versionNum = null;
        ICde cde = null;
        if (data != null)
        {
            fileName = aux.DocumentHelper.GetFullName(data.sheetDoc.nn);
            cde = data.GetCdeObj();
            if (cde != null)
            {
                var c = data.cdeVersionNumberProp.Value;
                if (c != null)
                {
                    versionNum = c.Value.ToString();
                }
            }
            else
            {
                versionNum = SheetsHelper.GetRevisionNumberForView(data.dbRevision);
            }
        }

        this.view.compareControlsUI.SetNameAndVersion(isCurrent, fileName, versionNum, cde);
    }

    private void HandleCompareControlsStateChanged(bool visible)
    {
        this.view.compareControlsUI.Visible = visible;
    }

    private void IsComparing_OnChanged(bool isComparing)
    {
        this.RefreshCompareControlsUI();
    }

    private void HandleCompareOffsetChanged(Vector2 compareOffsetPoints)
    {
        this.view.presenter.SetCompareOffsetPoints(compareOffsetPoints);
    }

    private void CompareControlsUI_OnClose()
    {
        this.ExitCompare();
    }

    private void CompareControlsUI_OnSwitchSingle()
    {
        this.shared.Compare_SwitchSingle();
    }

    private void CompareControlsUI_OnSetSingleMode()
    {
        this.shared.Compare_SetSingleMode();
    }

    private void CompareControlsUI_OnSetColorsMode()
    {
        this.shared.Compare_SetColorsMode();
    }

    private void CompareControlsUI_OnSheetCurrentClick()
    {
        this.shared.Compare_FirstSheetClicked();
    }

    private void CompareControlsUI_OnSheetCompareClick()
    {
        this.shared.Compare_SecondSheetClicked();
    }

    private void CompareControlsUI_OnColorsChange(SheetCompare.Colors colors)
    {
        this.shared.Compare_SetColors(colors);
    }

    private void CompareControlsUI_OnSwitchColors()
    {
        this.shared.Compare_SwitchColors();
    }

    private void HandleCompareSettingsChanged(SheetCompare.ModeSettings settings)
    {
        this.RefreshCompareControlsUI();
        this.RefreshComparePresenterSettings();
    }

    private void RefreshCompareControlsUI()
    {
        this.view.compareControlsUI.RefreshCompareSettings(this.compareSettingsProp.Value);
    }

    private void RefreshComparePresenterSettings()
    {
        this.view.presenter.SetCompareSettings(this.compareSettingsProp.Value);
    }

    /// <summary>
    /// If the issue's compare sheet resolves to a known revision, the compare starts with its
    /// stored mode, parameter and offset. In every other case with a non-null issue the current
    /// compare ends, and a null issue changes nothing.
    /// </summary>
    private void ApplyIssueCompareSettings(MarkerComponent issue)
    {
        if (issue != null)
        {
            bool sheetDisabled = false;
            vim.Marker.CompareSheet comparedSheet = issue.selectedData.compare_sheet;
            if (comparedSheet != null)
            {
                SheetRevision comparedRevision = Markers2.TryGetRevisionByVimData(comparedSheet.Revision);
                if (comparedRevision != null)
                {
                    sheetDisabled = true;
                    SheetCompare.ModeSettings compareSettings = MarkersHelper.ConvertCompareDataVimToViewer(comparedSheet.Mode, comparedSheet.modeParam1);
                    this.Compare(comparedRevision, new SheetCompare.Settings(compareSettings, aux.TypeHelper.ToV2(comparedSheet.offset)));
                }
            }
            if (!sheetDisabled)
            {
                this.ExitCompare();
            }
        }
    }

    /// <summary>
    /// Linking can fail for image-based sheets. The warning's OK then ends the compare, and a false
    /// value unlinks.
    /// </summary>
    private void HandleLinkCompareSheetsChange(bool link)
    {
        if (link)
        {
            if (!this.view.presenter.TryLinkCompareSheets(this.view.comparePresenter, this.compareSettingsProp.Value))
            {
                aux.Trace.Instance.Warning("Image based sheets don't support compare mode", aux.UserText.OK, delegate
                {
                    this.ExitCompare();
                });
            }
            return;
        }
        this.view.presenter.UnlinkCompareSheet();
    }

    /// <summary>
    /// Called when compare loading starts or ends. RefreshMarkups clears markups during the load
    /// and restores them after it.
    /// </summary>
    private void HandleCompareOrderChange(bool compareToFront)
    {
        this.view.HandleCompareOrderChange(compareToFront);
        this.RefreshMarkups();
    }

    private void HandleHalftoneControlsVisibleChanged(bool visible)
    {
        MainBottomToolbar.ViewBlock2D viewBlock2D = this.view.toolbarConnection.view2D;
        viewBlock2D.halftone2dToggleVisible = visible;
        this.view.toolbarConnection.view2D = viewBlock2D;
        this.view.toolbarConnection.CallChange();
    }

    private void HandleIssuesIdControlsVisibleChanged(bool visible)
    {
        MainBottomToolbar.ViewBlock2D viewBlock2D = this.view.toolbarConnection.view2D;
        viewBlock2D.showIssueIdsToggle2D = visible;
        this.view.toolbarConnection.view2D = viewBlock2D;
        this.view.toolbarConnection.CallChange();
    }

    private void HandleShouldUseHalftoneChange(bool active)
    {
        this.view.presenter.ToggleHalftone(active);
    }

    private System.Collections.IEnumerator DelayedBackToGallery(bool onError)
    {
        // Yields two frames before going back to the gallery.
        yield return null; yield return null;
        BackToGallery(onError);
    }

    /// <summary>
    /// onError also forgets the last sheet, so the sheet screen won't try to reopen it. The gallery
    /// scrolls to the current sheet when there is one.
    /// </summary>
    private void BackToGallery(bool onError)
    {
        if (onError)
        {
            SheetFullscreenLogic.lastSheetUUID = null;
        }
        if (this.sheetDocument != null)
        {
            aux.Singleton<DocumentsGallery>.Instance.SelectElementAndScrollTo(this.sheetDocument);
        }
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
    }

    /// <summary>
    /// A newly loaded project starts with empty history, so back and forward can't reach sheets of
    /// an earlier project.
    /// </summary>
    private void AfterProjectLoaded(ralveto.Project project, bool willLoad3d)
    {
        this.history.Clear();
        this.RefreshHistoryBackForward();
    }

    /// <summary>
    /// Previous and next follow the gallery's file order, and the target opens in the last recorded
    /// mode type.
    /// </summary>
    private void OpenPrevSheet()
    {
        if (this.sheetDocument == null)
        {
            return;
        }

        DocumentFile documentFile = aux.Singleton<DocumentsGallery>.Instance.FindPreviousFile(this.sheetDocument);
        if (documentFile == null)
        {
            return;
        }
        ralveto.Project.Document sheet = (ralveto.Project.Document)documentFile.document;
        SheetOpenData openData = new SheetOpenData(sheet.UUID, SheetFullscreenLogic.lastModeType, true);
        this.Open(openData);
    }

    private void OpenNextSheet()
    {
        if (this.sheetDocument == null)
        {
            return;
        }
        
        DocumentFile documentFile = aux.Singleton<DocumentsGallery>.Instance.FindNextFile(this.sheetDocument);
        if (documentFile == null)
        {
            return;
        }
        ralveto.Project.Document sheet = (ralveto.Project.Document)documentFile.document;
        SheetOpenData openData = new SheetOpenData(sheet.UUID, SheetFullscreenLogic.lastModeType, true);
        this.Open(openData);
    }

    private void HistoryBack()
    {
        this.HistoryNavigate(false);
    }

    private void HistoryForward()
    {
        this.HistoryNavigate(true);
    }

    /// <summary>
    /// The existence check lets the history skip sheets that are gone. IgnorePush is set only
    /// around Open; when no state is found, only the buttons are refreshed.
    /// </summary>
    private void HistoryNavigate(bool forward)
    {
        List<ralveto.Project.Sheet> sheets = SheetsHelper.GetSheets();
        Func<string, bool> isSheetExists = (string uuid) => sheets.Exists(s => s.UUID == uuid);
        SheetsNavigationHistory.State? state = forward ? this.history.GoForward(isSheetExists) : this.history.GoBack(isSheetExists);
        if (state != null)
        {
            this.history.IgnorePush = true;
            SheetOpenData openData = new SheetOpenData(state.Value.SheetUUID, SheetFullscreenLogic.lastModeType, true);
            openData.SetPosition(state.Value.Position);
            this.Open(openData);
            this.history.IgnorePush = false;
            return;
        }
        this.RefreshHistoryBackForward();
    }

    /// <summary>
    /// A button is enabled only if history allows the step and the target sheet still exists.
    /// Titles fall back to the default texts when no sheet name is found, and tooltips are empty
    /// then.
    /// </summary>
    public void RefreshHistoryBackForward()
    {
        bool canBack = this.history.CanGoBack();
        bool canForward = this.history.CanGoForward();
        string backLabel = null;
        string forwardLabel = null;
        if (LoadedProject.Instance != null)
        {
            SheetsNavigationHistory.State? state = this.history.PeekBack();
            if (state != null)
            {
                ralveto.Project.Sheet sheetByUUID = LoadedProject.Instance.GetSheet(state.Value.SheetUUID);
                if (sheetByUUID != null)
                {
                    backLabel = aux.ProjectHelper.Name(sheetByUUID);
                }
                else
                {
                    canBack = false;
                }
            }
            SheetsNavigationHistory.State? state2 = this.history.PeekForward();
            if (state2 != null)
            {
                ralveto.Project.Sheet sheetByUUID2 = LoadedProject.Instance.GetSheet(state2.Value.SheetUUID);
                if (sheetByUUID2 != null)
                {
                    forwardLabel = aux.ProjectHelper.Name(sheetByUUID2);
                }
                else
                {
                    canForward = false;
                }
            }
        }
        this.view.back.Interactable = canBack;
        this.view.forward.Interactable = canForward;
        string backTitle = string.IsNullOrEmpty(backLabel) ? aux.UserText.SheetsGoBackDefault : string.Format(aux.UserText.SheetsGoBack, backLabel);
        string backTooltip = string.IsNullOrEmpty(backLabel) ? string.Empty : string.Format(aux.UserText.SheetsGoBackTooltip, backLabel);
        string forwardTitle = string.IsNullOrEmpty(forwardLabel) ? aux.UserText.SheetsGoForwardDefault : string.Format(aux.UserText.SheetsGoForward, forwardLabel);
        string forwardTooltip = string.IsNullOrEmpty(forwardLabel) ? string.Empty : string.Format(aux.UserText.SheetsGoForwardTooltip, forwardLabel);
        this.view.back.Title = backTitle;
        this.view.back.Tooltip = backTooltip;
        this.view.forward.Title = forwardTitle;
        this.view.forward.Tooltip = forwardTooltip;
        this.currentMode.RefreshHistoryBackForward(canBack, canForward, backTitle, forwardTitle, backTooltip, forwardTooltip);
    }

    /// <summary>
    /// Test hooks that reach history, markup clicks and the markups shown over the sheet.
    /// </summary>
    void ISheetLogicTest.ClearHistory()
    {
        this.history.Clear();
    }

    int ISheetLogicTest.GetHistoryStackCount()
    {
        return this.history.GetStackCount();
    }

    void ISheetLogicTest.SimulateMarkupClick(MarkerComponent issue)
    {
        this.MarkupsClickHandler_OnMarkerMarkupClicked(issue);
    }

    SheetModeBase.SheetMarkupsData ISheetLogicTest.GetCurrentMarkupsOnSheet()
    {
        // Returns null when the current mode isn't showing markups over the sheet.
        if (this.currentMode.markupsData.markupsOverSheet.IsVisible)
        {
            return this.currentMode.markupsData.markupsOverSheet;
        }
        return null;
    }

    /// <summary>
    /// Shortcuts to singletons and to IssueTrackerScreen statics; each access reads them again.
    /// </summary>
    private IssueTrackerScreen issueTracker
    {
        get
        {
            return aux.Singleton<IssueTrackerScreen>.Instance;
        }
    }

    private Markers2 markers2
    {
        get
        {
            return aux.Singleton<Markers2>.Instance;
        }
    }

    private IssueFiltersPanel filtersPanel
    {
        get
        {
            return aux.Singleton<IssueFiltersPanel>.Instance;
        }
    }

    private GUIMarkers guiMarkers
    {
        get
        {
            return IssueTrackerScreen.guiMarkers;
        }
    }

    private GUIMarkersList markersList
    {
        get
        {
            return IssueTrackerScreen.markersList;
        }
    }

    private ToggleIssueModes issueModes
    {
        get
        {
            return IssueTrackerScreen.issueModes;
        }
    }

    /// <summary>
    /// State shared by the logic and all its modes: the view, the current and compare revisions,
    /// compare settings and offset, offline state, and content flags derived from both presenters.
    /// It also remembers the last colors and last single choice so that compare mode switches can
    /// restore them.
    /// </summary>
    public class SharedData
    {
        public readonly SheetFullViewScreen view;

        public readonly EventedProperty<bool> isOffline;

        public readonly EventedProperty<DateTime?> offlineSyncDate;

        public readonly EventedProperty<SheetRevision> comparingSheetProp;

        public readonly IGetEventedProperty<bool> isComparing;

        public readonly EventedProperty<Vector2> compareOffsetPoints;

        private readonly EventedProperty<SheetCompare.ModeSettings> _compareSettingsProp;

        public readonly IGetEventedProperty<bool> hasContentProp;
        public readonly IGetEventedProperty<bool> compare_hasContentProp;
        public readonly IGetEventedProperty<bool> CompareSheetLoadNotFinished;

        public IGetEventedProperty<SheetCompare.ModeSettings> compareSettingsProp
        {
            get
            {
                return this._compareSettingsProp;
            }
        }

        public SheetCompare.Colors lastCompare_Colors { get; private set; }

        public SheetCompare.MODE_SINGLE lastCompare_first { get; private set; }

        public SheetRevision sheetData { get; private set; }
        
        public ralveto.Project.Sheet sheetDoc
        {
            get
            {
                var data = this.sheetData;
                if (data == null) return null;
                return data.sheetDoc.nn;
            }
        }

        public SharedData(SheetFullViewScreen view)
        {
            this.view = view;
            this.isOffline = new EventedProperty<bool>();
            this.offlineSyncDate = new EventedProperty<DateTime?>(null);
            this.comparingSheetProp = new EventedProperty<SheetRevision>();
            // isComparing is the negation of an observer over comparingSheetProp, so it follows
            // the compare revision that SetCompareSheet and ExitCompare set.
            this.isComparing = new PropertyNot(new EventedPropObserver<SheetRevision>(null, this.comparingSheetProp, null));
            this._compareSettingsProp = new EventedProperty<SheetCompare.ModeSettings>();
            this.hasContentProp = view.presenter.HasContent;
            this.compare_hasContentProp = view.comparePresenter.HasContent;
            
            // True while a compare is active and the main sheet has content but the compare sheet
            // doesn't yet. Example: main loaded and compare still loading gives true, which blocks
            // the create, edit, measure, align, viewport and jump modes.
            this.CompareSheetLoadNotFinished = new AllTrueProps(new IGetEventedProperty<bool>[]
            {
                this.isComparing,
                this.hasContentProp,
                new PropertyNot(this.compare_hasContentProp)
            });
            // Starting defaults are colors A_100_100_B and the first sheet. SetCompareSettings
            // stores them and fills the settings property before compareOffsetPoints is created,
            // which it doesn't use.
            this.lastCompare_Colors = SheetCompare.Colors.A_100_100_B;
            this.lastCompare_first = SheetCompare.MODE_SINGLE.FIRST_SHEET;
            this.SetCompareSettings(new SheetCompare.ModeSettings(this.lastCompare_Colors));
            this.compareOffsetPoints = new EventedProperty<Vector2>(Vector2.zero);
        }

        public void SetSheet(SheetRevision sheetData)
        {
            this.sheetData = sheetData;
        }

        public SheetCompare.AllData? GetCompareData()
        {
            return SheetsHelper.GetCompareData(this.comparingSheetProp.Value,
                this._compareSettingsProp.Value, this.compareOffsetPoints.Value);
        }

        /// <summary>
        /// A settings value may carry colors, a single-sheet choice, or both. Each part that is
        /// present updates its remembered value before the property is set and its listeners run.
        /// </summary>
        public void SetCompareSettings(SheetCompare.ModeSettings settings)
        {
            if (settings.colors != null)
            {
                this.lastCompare_Colors = settings.colors.Value;
            }
            if (settings.single != null)
            {
                this.lastCompare_first = settings.single.Value;
            }
            this._compareSettingsProp.Value = settings;
        }

        /// <summary>
        /// Switch starts from the last remembered colors, even when a single-sheet mode is showing
        /// now.
        /// </summary>
        public void Compare_SwitchColors()
        {
            this.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Helper.Switch(this.lastCompare_Colors)));
        }
        
        public void Compare_SetColors(SheetCompare.Colors colors)
        {
            this.SetCompareSettings(new SheetCompare.ModeSettings(colors));
        }
        
        /// <summary>
        /// Flips the remembered single choice. Example: a last choice of FIRST_SHEET gives
        /// SECOND_SHEET, and anything else gives FIRST_SHEET.
        /// </summary>
        public void Compare_SwitchSingle()
        {
            SheetCompare.MODE_SINGLE single = (this.lastCompare_first != SheetCompare.MODE_SINGLE.FIRST_SHEET) ? SheetCompare.MODE_SINGLE.FIRST_SHEET : SheetCompare.MODE_SINGLE.SECOND_SHEET;
            this.SetCompareSettings(new SheetCompare.ModeSettings(single));
        }
        
        /// <summary>
        /// Leaving colors for single mode shows the first sheet when IsFirstMoreOrEqual holds for
        /// the last colors, and the second sheet otherwise.
        /// </summary>
        public void Compare_SetSingleMode()
        {
            SheetCompare.MODE_SINGLE single = (!SheetCompare.Helper.IsFirstMoreOrEqual(this.lastCompare_Colors)) ? SheetCompare.MODE_SINGLE.SECOND_SHEET : SheetCompare.MODE_SINGLE.FIRST_SHEET;
            SetCompareSettings(new SheetCompare.ModeSettings(single));
        }
        
        /// <summary>
        /// Coming from single mode, colors show the chosen sheet. If the first sheet was chosen,
        /// the second is faded out. That mapping uses A_100_0_B for the first and
        /// A_0_100_B for the second, the same presets as the sheet clicks.
        /// </summary>
        public void Compare_SetColorsMode()
        {
            SheetCompare.Colors colors = (this.lastCompare_first != SheetCompare.MODE_SINGLE.FIRST_SHEET) ? SheetCompare.Colors.A_0_100_B : SheetCompare.Colors.A_100_0_B;
            this.SetCompareSettings(new SheetCompare.ModeSettings(colors));
        }
        
        /// <summary>
        /// Clicking a sheet keeps the current kind of mode: in colors mode it shows only that
        /// sheet's preset, in single mode it selects that sheet.
        /// </summary>
        public void Compare_FirstSheetClicked()
        {
            SheetCompare.ModeSettings settings = this._compareSettingsProp.Value;
            if (settings.colors != null)
            {
                this.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_0_B));
            }
            else
            {
                this.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.FIRST_SHEET));
            }
        }

        public void Compare_SecondSheetClicked()
        {
            SheetCompare.ModeSettings settings = this._compareSettingsProp.Value;
            if (settings.colors != null)
            {
                this.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_0_100_B));
            }
            else
            {
                this.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.SECOND_SHEET));
            }
        }
    }
}
