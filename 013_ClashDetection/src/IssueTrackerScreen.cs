/*
 * Hosts the issue tracker panel and forwards toolbar, marker list, chat and mode-toggle events to
 * whichever ITHandler is currently linked. Open shows the panel and links a handler. ActualClose
 * hides it only when the caller is the linked handler, then unlinks it. Switching handlers moves
 * the subscriptions to the export and stamp interactable properties from the old handler to the
 * new one, and RefreshModesToolbar recomputes the 2D, 3D and map buttons when selection, marker
 * positions, panel count or fullscreen change. Visibility and fullscreen each write one entry of a
 * two-flag FlagsAllTrue whose OnChanged state drives SuperTopToolbar's forceHideOnFullScreen, and
 * hotkey input is passed on to a queue holding the marker GUI and the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using input2;
using input2.tools;
using JetBrains.Annotations;
using RTL;
using ui;
using ui.screens;
using UnityEngine;
using UnityEngine.UI;
using vim;


public class IssueTrackerScreen : MonoBehaviour, IToggleConsumer, IConsumer
{
    public static IssueTrackerScreen Instance => Singleton<IssueTrackerScreen>.Instance;
    /// <summary>
    /// Indexes into falgsIsVisibleAndFullscreen; FLAGS_COUNT sizes it to these two entries.
    /// </summary>
    private const int FLAG_IS_VISIBLE = 0;
    private const int FLAG_IS_FULLSCREEN = 1;
    private const int FLAGS_COUNT = 2;

    /// <summary>
    /// Assigned only in ChangeHandler and null while no handler is linked; most forwarding methods
    /// below check for null and then do nothing.
    /// </summary>
    public ITHandler currentHandler { get; private set; }
    
    [SerializeField] private IssueTrackerToolbar toolbar;
    [SerializeField] private iGUIElement container;
    [SerializeField] private iGUIElement mainContainer;
    [SerializeField] public GUIGesturesHandler guiGestureBlocker;
    public SelectDocumentPanel selectDocumentPanel;
    /// <summary>
    /// Created in Awake, so Visible and ToggleFullScreen must not run before Awake or the Set calls
    /// hit null.
    /// </summary>
    private FlagsAllTrue falgsIsVisibleAndFullscreen;
    private bool lastFullScreenMode;

    public bool Visible
    {
        // container.enabled is the source of truth; the setter acts only on an actual change, so
        // setting the same value twice does not clean markers or reset the cursor again.
        get => container.enabled;
        private set
        {
            if (Visible != value)
            {
                container.enabled = value;
                guiGestureBlocker.IsEnabled = value;

                // Hiding also clears the cursor and cleans the marker GUI.
                if (!value)
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
                    guiMarkers.Clean();
                }
                
                falgsIsVisibleAndFullscreen.Set(FLAG_IS_VISIBLE, value, false);
            }

        }
    }
    /// <summary>
    /// Backed by _VisibleProp, which Open and ActualClose update as their last step rather than
    /// inside the Visible setter.
    /// </summary>
    public event Action<bool> OnVisibilityChanged
    {
        add => _VisibleProp.OnChanged += value;
        remove => _VisibleProp.OnChanged -= value;
    }

    private EventedProperty<bool> _VisibleProp = new EventedProperty<bool>(false);
    public IGetEventedProperty<bool> VisibleProp => _VisibleProp;

    /// <summary>
    /// Reaches the marker, GUI, list and mode singletons through the lazy static properties, so
    /// those instances must already exist when this runs.
    /// </summary>
    private void Awake()
    {
        // Set Events support
        markers2.OnCurrentMarkerCommentsAdded += HandleCurrentMarkerCommentsAdded;
        markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
        markers2.OnMarkersChanged += Markers2_OnMarkerChanged;
        guiMarkers.chatIsVisibleOnScreen.SetFirst(_VisibleProp);
        guiMarkers.SetCurrentToolBar(toolbar);
        guiMarkers.markerChat.OnTexturePasted += OnTexturePastedInChat;
        guiMarkers.markerChat.OnTextureEdit += OnTextureEdit;
        guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;
        guiMarkers.OnListStateChanged += guiMarkers_OnListStateChanged;
        guiMarkers.OnCommentClicked += SelectCommentInHistory;
        guiMarkers.OnMarkupsImageCommentClicked += guiMarkers_OnMarkupsImageCommentClicked;
        toolbar.OnCreateIssue += HandleOnCreateMarker;
        toolbar.OnCreateStamp += HandleOnCreateStamp;

        LoadedProject.OnProjectDidUnloaded += LoadedProject_OnProjectDidUnloaded;

        selectDocumentPanel.OnVisibilityChanged += SelectDocumentPanel_OnVisibilityChanged;
        issueModes.OnModeClicked += IssueModes_OnModeClicked;
        issueModes.OnMapClicked += IssueModes_OnMapClicked;

        falgsIsVisibleAndFullscreen = new FlagsAllTrue(FLAGS_COUNT);
        falgsIsVisibleAndFullscreen.OnChanged += state =>
        {
            SuperTopToolbar.Instance.forceHideOnFullScreen = state;
        };
        
        // Init Hotkeys
        InitHotkeys();
    }

    //	================  INTERNAL  =================

    public void Open(ITHandler handler)
    {
        Visible = true;
        LinkHandler(handler);
        RefreshModesToolbar();
        // Set last, so OnVisibilityChanged listeners run after the handler is linked and the mode
        // buttons are refreshed.
        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// Does nothing when no handler is linked; hiding happens in ActualClose, which checks that the
    /// caller is the linked handler.
    /// </summary>
    public void CallCloseOnHandler()
    {
        currentHandler?.CloseIssueTracker();
    }

    public void ActualClose(ITHandler handler)
    {
        // not to close another
        if (currentHandler != handler)
        {
            return;
        }
        // RefreshModesToolbar returns early once currentHandler is null, so it must run before
        // UnlinkHandler or the mode buttons would keep their visible state.
        Visible = false;
        RefreshModesToolbar();
        UnlinkHandler();
        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// With an issue selected, reopens its markup only when showCurrentIssue is true and otherwise
    /// does nothing; with no selection, switches the mode toggle to markup and opens the scene
    /// screen with the tracker.
    /// </summary>
    public void OpenOnSelectedIssueOrEmptyView(bool showCurrentIssue = true)
    {
        if (markersList.selectedIssueElem != null)
        {
            if (showCurrentIssue)
            {
                Markers2.OpenSelectedIssueMarkup();
            }
        }
        else
        {
            ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            SceneScreenLogic.Instance.OpenWithIssueTracker();
        }
    }

    public void FireSelectedIssueChanged()
    {
        if (currentHandler != null)
        {
            // Rebuilds a ChangeData from the list's current issue and clash id, with only the
            // first boolean argument set.
            currentHandler.HandleIssueListSelectionChanged(new GUIMarkersList.ChangeData(markersList.selectedIssueElem, markersList.selectedClashId, true, false, false, false, false, false));
        }
    }
    
    private void LinkHandler(ITHandler handler)
    {
        ChangeHandler(handler);
    }

    private void UnlinkHandler()
    {
        ChangeHandler(null);
    }

    /// <summary>
    /// Order: the old handler is told to unsubscribe and detached first, then the visuals are
    /// applied for the new value (null included), then the new handler is wired up.
    /// </summary>
    private void ChangeHandler(ITHandler handler)
    {
        if (currentHandler != null)
        {
            currentHandler.UnsubscribeFromIssueTracker();
            UnsubscribeFromHandler(currentHandler);
        }

        currentHandler = handler;
        ApplyCurrentHandlerVisuals();
        SubscribeForHandler(currentHandler);
        
        if (currentHandler != null)
        {
            currentHandler.SubscribeForIssueTracker();
        }
    }

    /// <summary>
    /// With a null handler the export and stamp interactable states stay as they were, while the
    /// PDF and ruler buttons receive a null connection.
    /// </summary>
    private void ApplyCurrentHandlerVisuals()
    {
        if (currentHandler != null)
        {
            RefreshExportButtonInteractable(currentHandler.IsExportButtonInteractable.Value);
            RefreshStampButtonInteractable(currentHandler.IsStampButtonInteractable.Value);
        }

        RefreshExportToPdfButton(currentHandler?.ExportToPdfButtonConnection);
        RefreshRulerButton(currentHandler?.RulerButtonConnection);
    }

    private void SubscribeForHandler(ITHandler handler)
    {
        // Removing first keeps a repeated call from adding the same delegate twice; removing a
        // delegate that is not attached has no effect in C#.
        UnsubscribeFromHandler(handler);
        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged += RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged += RefreshStampButtonInteractable;
        }
    }

    private void UnsubscribeFromHandler(ITHandler handler)
    {
        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged -= RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged -= RefreshStampButtonInteractable;
        }
    }

    private void RefreshExportToPdfButton(IconButtonConnection connection)
    {
        toolbar.RefreshExportToPdfButton(connection);
    }

    private void RefreshRulerButton(IconButtonConnection connection)
    {
        toolbar.RefreshRulerButton(connection);
    }

    private void RefreshExportButtonInteractable(bool val)
    {
        toolbar.ToggleExportPDFButtonInteractable(val);
    }
    
    private void RefreshStampButtonInteractable(bool val)
    {
        toolbar.RefreshStampButtonInteractable(val);
    }

    /// <summary>
    /// Refreshes the mode buttons when every issue moved, or when the change list holds an entry
    /// for the selected issue with positionChanged set. Example: three changes, none for the
    /// selected issue, with allIssuesPositionChanged false, so no refresh.
    /// </summary>
    private void Markers2_OnMarkerChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
    {
        bool needUpdateModes = false;
        if (allIssuesPositionChanged)
        {
            needUpdateModes = true;
        }
        
        if (needUpdateModes == false)
        {
            // find only if needed - may be performance issue
            MarkerComponent curissue = markersList.selectedIssue;
            if(curissue != null){
                // Linear search over the changes; it is skipped when a refresh is already needed
                // or nothing is selected.
                Markers2.IssueChange ch = changes.Find(c => c.issue == curissue);
                if (ch != null)
                {
                    if (ch.positionChanged)
                    {
                        needUpdateModes = true;
                    }
                }
            }
        }
        
        if (needUpdateModes)
        {
            RefreshModesToolbar();
        }
    }

    /// <summary>
    /// Mode clicks are ignored while no handler is linked.
    /// </summary>
    private void IssueModes_OnModeClicked(ToggleIssueModes.Mode mode)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(mode);
            RefreshModesToolbar();
        }
    }
    
    private void IssueModes_OnMapClicked()
    {
        if (markersList.selectedIssue != null)
        {
            Markers2.OpenCurrentIssueInMap();
        }
    }

    /// <summary>
    /// Exactly one indicator is enabled: the arrow while the document panel is shown, the lines
    /// while it is hidden.
    /// </summary>
    private void SelectDocumentPanel_OnVisibilityChanged(bool visible)
    {
        issueModes.sheetsIndicatorArrow.setEnabled(visible);
        issueModes.sheetsIndicatorLines.setEnabled(!visible);
    }

    private void LoadedProject_OnProjectDidUnloaded()
    {
        // if we go from 3D mode - than reset to markups
        if (issueModes != null)
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        }
    }

    private void OnTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleTexturePastedInChat(data, inputData);
        }
    }
    
    private void OnTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleTextureEdit(data, inputData);
        }
    }

    /// <summary>
    /// Any list change closes the document panel. The history returns to its current state for a
    /// newly selected issue, or for the clicked issue when the same one is clicked again. The
    /// handler is then notified, and the modes are refreshed only if the selection changed.
    /// </summary>
    private void guiMarkers_OnListStateChanged(GUIMarkersList.ChangeData change)
    {
        if (selectDocumentPanel.Visible)
        {
            selectDocumentPanel.Visible = false;
        }
        
        if (change.selectedIssueChanged)
        {
            issueHistory.ReturnToCurrentState(markersList.selectedIssue);
        }
        else if (change.sameIssueClicked && change.issue != null)
        {
            issueHistory.ReturnToCurrentState(change.issue.markerComponent);
        }

        if (currentHandler != null)
        {
            currentHandler.HandleIssueListSelectionChanged(change);
            if (change.SelectedChanged)
            {
                RefreshModesToolbar();
            }
        }
    }
    
    private void guiMarkers_OnMarkupsImageCommentClicked(vim.Marker.MarkupsComment cmnt)
    {
        // Outside markup mode with a handler linked, the handler is switched to markup before the
        // comment is selected and the buttons refreshed; otherwise the comment is only selected.
        if (issueModes.current != ToggleIssueModes.Mode.ModeMarkup && currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.ModeMarkup);
            SelectCommentInHistory(cmnt);
            RefreshModesToolbar();
        }
        else
        {
            SelectCommentInHistory(cmnt);
        }
    }
    
    private void SelectCommentInHistory(vim.Marker.Comment cmnt)
    {
        issueHistory.SelectComment(markersList.selectedIssue, cmnt);
    }

    /// <summary>
    /// New comments on the current marker update both the marker GUI and the history; comments on
    /// other markers update only the GUI.
    /// </summary>
    private void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> newComments)
    {
        guiMarkers.HandleCurrentMarkerCommentsAdded(marker, newComments);
        issueHistory.HandleMarkerCommentsAdded(marker);
    }

    private void HandleMarkerCommentsAdded(MarkerComponent marker)
    {
        guiMarkers.HandleMarkerCommentsAdded(marker);
    }

    /// <summary>
    /// Looked up on every access, unlike the cached statics below.
    /// </summary>
    IssueInHistory issueHistory => IssueInHistory.Instance;

    /// <summary>
    /// Fullscreen hides the main container and re-evaluates button space before writing the
    /// fullscreen flag.
    /// </summary>
    public void ToggleFullScreen(bool fullscreen)
    {
        lastFullScreenMode = fullscreen;
        mainContainer.setEnabled(!fullscreen);
        RefreshModesToolbar();

        falgsIsVisibleAndFullscreen.Set(FLAG_IS_FULLSCREEN, fullscreen, false);
    }

    private void HandleOpenedPanelsCountChanged(int count)
    {
        RefreshModesToolbar();
    }

    private void HandleOnCreateMarker()
    {
        if (currentHandler != null)
        {
            currentHandler.HandleCreateNewIssue();
        }
    }
    
    private void HandleOnCreateStamp()
    {
        if (currentHandler != null)
        {
            currentHandler.HandleEnterStampMode();
        }
    }

    /// <summary>
    /// Hotkey input counts as active only while the tracker is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    ConsumersQueueAll queue;

    /// <summary>
    /// Created in Awake, so Consume and Fill must not be reached before Awake; guiMarkers is
    /// registered before the toolbar.
    /// </summary>
    void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Issue Tracker", true);
        queue.Register(guiMarkers);
        queue.Register(toolbar);
    }

    public void RefreshModesToolbar()
    {
        if (currentHandler == null)
        {
            return;
        }
        
        MarkerComponent ms = markersList.selectedIssue;
        
        if (ms == null)
        {
            // No selection hides the mode buttons and skips the sheet and 3D checks.
            issueModes.Visible = false;
            return;
        }
        
        // Each visible panel takes 256 units. Example: width 1600 with 6 panels leaves 64, above
        // 60, so the buttons can show; with 7 panels it leaves -192 and they hide.
        float freeSpace = aux.UnityHelpers.ui3ScreenWidth - guiMarkers.VisiblePanelsCount() * 256f;
        bool haveSpaceForButtons = freeSpace > 60;

        // The buttons stay hidden while the tracker itself is hidden, even when there is room, so
        // Visible must be set before this runs. That is why Open sets Visible first and
        // ActualClose hides the tracker before this runs and unlinks the handler after it.
        issueModes.Visible = Visible && haveSpaceForButtons;

        int sheetsCount = GetSheetsCountForCurrentIssue();
        // 2D is active with at least one sheet, but the sheet indicator appears only with two or
        // more; one sheet gives active 2D and no indicator.
        bool have2D = sheetsCount > 0;
        issueModes.ToggleActive(ToggleIssueModes.Mode.Mode2D, have2D);
        issueModes.sheetsIndicator.setEnabled(sheetsCount > 1);

        // 3D needs a loaded project with a scene and a camera on the selected issue's data; the
        // map button follows the same result.
        bool have3D = LoadedProject.Instance != null && LoadedProject.HasScene() && ms.selectedData.Camera != null;
        issueModes.ToggleActive(ToggleIssueModes.Mode.Mode3D, have3D);

        issueModes.ToggleMapInteractable(have3D);
    }
    
    /// <summary>
    /// Returns 0 with no selected issue, otherwise the count of sheets for the selected issue and
    /// clash id.
    /// </summary>
    public static int GetSheetsCountForCurrentIssue()
    {
        MarkerComponent ms = markersList.selectedIssue;
        if (ms != null)
        {
            return markers2.GetPossibleMarkerSheets(ms, markersList.selectedClashId).Count;
        }
        return 0;
    }
    
    /// <summary>
    /// Each cache is filled from the singleton on first access and fetched again whenever it is
    /// null.
    /// </summary>
    private static Markers2 _markers2;
    private static Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
            {
                _markers2 = Markers2.Instance;
            }

            return _markers2;
        }
    }

    private static GUIMarkers _guiMarkers;
    public static GUIMarkers guiMarkers
    {
        get
        {
            if (_guiMarkers == null)
            {
                _guiMarkers = GUIMarkers.Instance;
            }

            return _guiMarkers;
        }
    }
    
    private static GUIMarkersList _markersList;
    public static GUIMarkersList markersList
    {
        get
        {
            if (_markersList == null)
            {
                _markersList = GUIMarkersList.Instance;
            }

            return _markersList;
        }
    }

    private static ToggleIssueModes _issueModes;
    public static ToggleIssueModes issueModes
    {
        get
        {
            if (_issueModes == null)
            {
                _issueModes = ToggleIssueModes.Instance;
            }

            return _issueModes;
        }
    }

    /// <summary>
    /// Clears the sheet filter only while the fullscreen sheet view is visible and the filter is
    /// limited to that same sheet; in every other case the filters are left unchanged.
    /// </summary>
    public static void ResetSheetFilterIfComingFromSheetView()
    {
        var sheetFullscreen = SheetFullscreenLogic.Instance;
        if (sheetFullscreen.IsVisible)
        {
            var sheet = sheetFullscreen.sheetDocument;
            var filters = IssueFiltersPanel.Instance;
            if (sheet != null && filters.SelectedOnlyThisSheetFilter(sheet))
            {
                filters.ResetSheetFilter();
            }
        }
    }

}
