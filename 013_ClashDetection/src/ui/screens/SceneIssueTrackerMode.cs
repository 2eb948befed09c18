/*
 * Drives the scene side of the issue tracker. It wires the scene view's zoom, fit, edit and
 * appearance buttons to handlers, listens to marker and tracker events, and chooses between
 * showing the large snapshot preview and leaving the 3D scene usable. Most edit and create actions
 * are not done here but raised as events for the owner to handle. The constructor subscribes,
 * opens the tracker and refreshes everything; Close undoes this in a fixed order. Preview
 * visibility drives both zoom button enablement and Allows3dToolbar, and the right margin (256 per
 * visible tracker panel) drives toolbar layout, preview margin, fit area and camera insets.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using iGUI;
using aux;
using markup;
using application.logic;
using ui.common;
using input2;
using input2.tools;

namespace ui.screens {
// SceneIssue mode of IssueTracker screen
public class SceneIssueTrackerMode : IMode, IConsumer, ITHandler {
    /// <summary>
    /// Requests raised to the owner; each is raised only when a handler is attached, and the edit
    /// events carry the selected issue.
    /// </summary>
    public event Action OnCloseIssueTracker;
    public event Action<MarkerComponent> OnEditIssue3D;
    public event Action<MarkerComponent> OnEditIssueSection;
    public event Action<MarkerComponent, ImageGestureHandler.ImgProps> OnEditIssueMarkup;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnAttachTextureEdit;
    public event System.Action OnCreateIssue;
    public event System.Action OnCreateStamp;
    public event System.Action OnRequestOpenProperties;
    public event System.Action OnRequestOpenMultiselectMode;

    /// <summary>
    /// True only while the snapshot preview is hidden and a scene is built; RefreshAllows3dToolbar
    /// recomputes it whenever preview visibility may have changed.
    /// </summary>
    private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>();
    /// <summary>
    /// Starts false, and nothing in this class changes it.
    /// </summary>
    private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
    private Context context;
    /// <summary>
    /// Insets reserved around the 3D camera area; written only by RefreshCameraArea.
    /// </summary>
    private readonly EventedProperty<RectOffsetStruct> cameraConnection;
    private IssueAppearanceLockedToggle issueAppearanceToggle = new IssueAppearanceLockedToggle();
    /// <summary>
    /// Resolved through the context on every access, so it reflects whatever view the context
    /// currently holds.
    /// </summary>
    private SceneScreen view { get { return context.view; } }
    public bool IsVisible { get { return true; } }
    IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection { get { return cameraConnection; } }
    IGetEventedProperty<bool> IMode.Allows3dToolbar { get { return Allows3dToolbar; } }
    IGetEventedProperty<bool> IMode.Allows3dWalk { get { return Allows3dWalk; } }
    public IClicks3DConnection clicks3DHandler { get; private set; }
    IGetEventedProperty<bool> ITHandler.IsExportButtonInteractable { get { return TypeHelper.FALSE_PROP; } }
    IGetEventedProperty<bool> ITHandler.IsStampButtonInteractable { get { return GlobalObservers.isLoadedProjectHasScene; } }
    IconButtonConnection ITHandler.ExportToPdfButtonConnection { get { return null; } }
    public IconButtonConnection RulerButtonConnection { get; private set; }

    /// <summary>
    /// Starts true and is set false only in Close, before the final RefreshView, so that call
    /// disables edit markup and both issue toolbars; nothing here sets it back.
    /// </summary>
    private bool IsCurrentMode = true;

    /// <summary>
    /// Handlers and view subscriptions are set up before the tracker is opened with this mode, then
    /// the preview gets its gesture blockers, and the refresh calls run last against the opened
    /// tracker.
    /// </summary>
    public SceneIssueTrackerMode(Context context) {
        this.context = context;
        cameraConnection = new EventedProperty<RectOffsetStruct>();
        RulerButtonConnection = new IconButtonConnection(TypeHelper.TRUE_PROP, GlobalObservers.isLoadedProjectHasScene, IssueTrackerToolbar.OpenRulerIn3D);
        InitClicksHandler();
        Subscribe();
        issueTracker.Open(this);
        // Gives the preview the gesture blockers of the tracker panels, the scene view and message
        // boxes.
        view.markerLargePreview.SetGuiBliockers(new List<IGestureHandler>() {
            issueTracker.guiGestureBlocker,
            view.guiGestureBlocker,
            IGUIMessageGestureBlocker.Instance
        });
        RefreshEditIssueAccessability();
        Refresh();
        // Hides the fullscreen toolbar, then recomputes button states, layout and camera insets.
        RefershNotFullscreen();
        InitHotkeys();
    }

    public bool IsAllowsNavigation() { return true; }
    public void Tick() { }

    /// <summary>
    /// When the tracker shows 3D mode but the selected issue has no camera, or no scene is built,
    /// the mode toggle is switched to markup; then the preview, layout, 3D toolbar flag, fit and
    /// fullscreen title are refreshed.
    /// </summary>
    public void Refresh() {
        // Stays null with no selection, in which case only the missing-scene check can force
        // markup mode.
        vim.Marker command = null;
        if(markersList.selectedIssue != null)
            command = markersList.selectedIssue.selectedData;
        // if 3D mode, fall to markup
        if(issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D) {
            bool fallTo_ModeMarkup = false;
            if(command != null && command.Camera == null) {
                Debug.LogWarning("issue doesn't have 3d, switching to markup mode");
                fallTo_ModeMarkup = true;
            }
            if(SceneBuilder.Instance == null) {
                Debug.LogWarning("scene not loaded");
                fallTo_ModeMarkup = true;
            }
            if(fallTo_ModeMarkup) {
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }
        }
        // refresh common ui
        RefreshMarkups();
        RefreshLayout();
        RefreshAllows3dToolbar();
        FitToScreenHandler();
        RefreshFullscreenIssueTitle();
    }
    public void FinishInit() { }
    public bool IgnoresStateShageTo(ScreensEnum to) { return false; }

    /// <summary>
    /// Order matters: the mode is marked inactive before RefreshView so controls it enables are
    /// turned off, view callbacks are removed, the fullscreen state is reset, the tracker is closed
    /// for this mode, and the preview is cleared last.
    /// </summary>
    public void Close() {
        IsCurrentMode = false;
        RefreshView();
        Unsubscribe();
        RefershNotFullscreen();
        issueTracker.ActualClose(this);
        CloseSnapshotMarkups();
    }

    /// <summary>
    /// Pairs with UnsubscribeFromIssueTracker, which removes exactly these handlers; neither is
    /// called from inside this class.
    /// </summary>
    public void SubscribeForIssueTracker() {
        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
        guiMarkers.OnOpenedPanelsCountChanged += HandleIssueTrackerPanelsOpened;
        issueTracker.OnVisibilityChanged += RefreshLayout;
        markers2.OnMarkersChanged += markers2_OnMarkerChanged;
        markers2.OnPermissionsChanged += RefreshEditIssueAccessability;
    }
    public void UnsubscribeFromIssueTracker() {
        guiMarkers.OnSelectedMarkerPropsChanged -= OnSelectedMarkerPropsChanged;
        guiMarkers.OnOpenedPanelsCountChanged -= HandleIssueTrackerPanelsOpened;
        issueTracker.OnVisibilityChanged -= RefreshLayout;
        markers2.OnMarkersChanged -= markers2_OnMarkerChanged;
        markers2.OnPermissionsChanged -= RefreshEditIssueAccessability;
    }

    /// <summary>
    /// Ignores changes that neither change the selection nor re-click the same issue. A 3D issue in
    /// 3D mode only needs the view refreshed; any other selected issue opens its markup, and a
    /// cleared selection rebuilds the preview.
    /// </summary>
    public void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change) {
        if(!change.SelectedChanged && !change.sameIssueClicked)
            return;
        RefreshFullscreenIssueTitle();
        RefreshEditIssueAccessability();
        MarkerElement2 selectedIssue = change.issue;
        if(selectedIssue != null) {
            // issue could be markup or 3d
            MarkerComponent markerComponent = selectedIssue.markerComponent;
            // Assumes a selected element always has a marker component with selected data.
            if(issueModes.current == ToggleIssueModes.Mode.Mode3D && markerComponent.selectedData.Camera != null) {
                RefreshView(); // mark toggle issue target clickable
            } else {
                Markers2.OpenSelectedIssueMarkup();
            }
        } else {
            RefreshMarkups();
        }
    }

    // SceneIssue requests openIssueAs* modes
    public void HandleIssueModeClicked(ToggleIssueModes.Mode mode) {
        MarkerElement2 markerElement = markersList.selectedIssueElem;
        if(markerElement != null && mode != issueModes.current) {
            MarkerComponent m = markerElement.markerComponent;
            if(mode == ToggleIssueModes.Mode.Mode3D)
                Markers2.OpenIn3D(m, markersList.selectedClashId);
            else if(mode == ToggleIssueModes.Mode.Mode2D)
                Markers2.OpenMarkerSheet(m, markersList.selectedClashId, true);
            else if(mode == ToggleIssueModes.Mode.ModeMarkup)
                Markers2.OpenSelectedIssueMarkup();
        }
    }

    public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData) {
        if(OnTexturePastedInChat != null)
            OnTexturePastedInChat(data, inputData);
    }

    public void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData) {
        if(OnAttachTextureEdit != null)
            OnAttachTextureEdit(data, inputData);
    }

    public void CloseIssueTracker() {
        if(OnCloseIssueTracker != null)
            OnCloseIssueTracker();
    }

    public void HandleCreateNewIssue() {
        if(OnCreateIssue != null)
            OnCreateIssue();
    }
    public void HandleEnterStampMode() {
        if(OnCreateStamp != null)
            OnCreateStamp();
    }

    /// <summary>
    /// Passes the preview's current image props only while the preview is visible; otherwise the
    /// event gets null props.
    /// </summary>
    public void HandleOnEditMarkup() {
        MarkerComponent selectedIssue = markersList.selectedIssue; // should be only on issues
        if(selectedIssue != null) {
            ImageGestureHandler.ImgProps snapshotProps = null;
            if(view.markerLargePreview.Visible)
                snapshotProps = view.markerLargePreview.GetProps();
            if(OnEditIssueMarkup != null)
                OnEditIssueMarkup(selectedIssue, snapshotProps);
        }
    }

    /// <summary>
    /// The default click connection reports second clicks and context-menu requests; both end in
    /// owner events for properties or multiselect.
    /// </summary>
    private void InitClicksHandler() {
        Clicks3DConnectionDefault h = new Clicks3DConnectionDefault();
        h.OnSecondClick += Clicks3DHandler_OnSecondClick;
        h.OnContextMenu += Clicks3DHandler_OnContextMenu;
        clicks3DHandler = h;
    }
    private void Clicks3DHandler_OnContextMenu(Vector2 positionUI) {
        Clicks3DHelper.ClickAndShowContextMenu(positionUI, ContextMenuActionsGetter);
    }
    /// <summary>
    /// Builds the menu on demand; the two callbacks raise the open-properties and open-multiselect
    /// requests.
    /// </summary>
    private List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter() {
        return Clicks3DHelper.Get3DMenuActions(
            () => { if(OnRequestOpenProperties != null) OnRequestOpenProperties(); },
            () => { if(OnRequestOpenMultiselectMode != null) OnRequestOpenMultiselectMode(); });
    }
    /// <summary>
    /// The strategy gets a callback that raises the open-properties request.
    /// </summary>
    private void Clicks3DHandler_OnSecondClick() {
        Clicks3DHelper.SecondClickStrategy(
           () => { if(OnRequestOpenProperties != null) OnRequestOpenProperties(); });
    }
    // subs
    void ChooseAppearanceTemplate_clickCallback() {
        // With an issue selected, the set is stored as last used and the locked state changes with
        // the appearance. Without one, the locked state is entered without an appearance change
        // first and the set is then applied directly under a blocking UI.
        Action<vim.AppearSet> onSetClicked = (vim.AppearSet appearanceSet) => {
            if(GUIMarkersList.Instance.selectedIssueElem != null) {
                // issue selected we set appearance on issue
                AppearanceTemplatesController.Instance.SetAsLastUsedSet(appearanceSet);
                LSingleton<IssueAppearanceLockedState>.Instance.GoToLockedStateWithAppearanceChange();
            } else {
                // no issue is selected, just apply appearance
                LSingleton<IssueAppearanceLockedState>.Instance.GoToLockedStateWithNoAppearanceChange();
                AppearanceTemplatesController.Instance.ApplyAT_InBlokingUI(appearanceSet, true);
            }
        };
        AppearanceSetPickerIGUI.Instance.Open(true, onSetClicked);
    }
    void EditSectionCube_clickCallback() {
        MarkerComponent selectedIssue = markersList.selectedIssue;
        if(selectedIssue != null) {
            if(OnEditIssueSection != null)
                OnEditIssueSection(selectedIssue);
        }
    }
    void Edit3D_clickCallback() {
        MarkerComponent selectedIssue = markersList.selectedIssue;
        if(selectedIssue != null) {
            if(OnEditIssue3D != null)
                OnEditIssue3D(selectedIssue);
        }
    }

    /// <summary>
    /// Must mirror Unsubscribe; the normal and fullscreen toolbars share the same zoom and fit
    /// handlers.
    /// </summary>
    private void Subscribe() {
        view.zoomIn.clickCallback += ZoomInHandler;
        view.zoomOut.clickCallback += ZoomOutHandler;
        view.fitToScreen.clickCallback += FitToScreenHandler;
        view.fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
        view.fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;
        view.fullscreenToolbar.fitToScreen.clickCallback += FitToScreenHandler;
        view.chooseAppearanceTemplate.clickCallback += ChooseAppearanceTemplate_clickCallback;
        // Binds the two appearance toggle buttons; Unsubscribe releases them with Disconnect.
        issueAppearanceToggle.Connect(view.useCurrentAppearance, view.useIssueAppearance);
        view.editMarkup.clickCallback += HandleOnEditMarkup;
        view.edit3D.clickCallback += Edit3D_clickCallback;
        view.editSectionCube.clickCallback += EditSectionCube_clickCallback;
    }

    private void Unsubscribe() {
        view.zoomIn.clickCallback -= ZoomInHandler;
        view.zoomOut.clickCallback -= ZoomOutHandler;
        view.fitToScreen.clickCallback -= FitToScreenHandler;
        view.fullscreenToolbar.zoomIn.clickCallback -= ZoomInHandler;
        view.fullscreenToolbar.zoomOut.clickCallback -= ZoomOutHandler;
        view.fullscreenToolbar.fitToScreen.clickCallback -= FitToScreenHandler;
        view.chooseAppearanceTemplate.clickCallback -= ChooseAppearanceTemplate_clickCallback;
        issueAppearanceToggle.Disconnect();
        view.editMarkup.clickCallback -= HandleOnEditMarkup;
        view.edit3D.clickCallback -= Edit3D_clickCallback;
        view.editSectionCube.clickCallback -= EditSectionCube_clickCallback;
    }

    private void RefershNotFullscreen() {
        view.fullscreenToolbar.Visible = false;
        RefreshView();
        RefreshLayout();
        RefreshCameraArea();
    }

    /// <summary>
    /// Three cases while the tracker is visible in markup mode with a selected issue. A non-sheet
    /// issue over a texture shows its markups on the snapshot. A sheet issue shows the latest
    /// markups comment at or before the selected comment, else requests comments once. Anything not
    /// shown falls back to the no-issue snapshot. Outside markup mode the preview is closed.
    /// </summary>
    private void RefreshMarkups(bool allowSyncCommentsRequest = true) {
        MarkerComponent issue = markersList.selectedIssue;
        if(issueTracker.Visible && 
           issue != null &&
           issueModes.current == ToggleIssueModes.Mode.ModeMarkup) {
            vim.Marker data = issue.data;
            bool refreshed= false;
            if(!MarkersHelper.IsMarkerCreatedOnSheet(data) && MarkersHelper.IsOverTexture(issue)) {
                ShowMarkupOnSnapshot(issue, issue.selectedMarkups.markupsOverTexture, issue.selectedComment);
                refreshed = true;
            } else if(MarkersHelper.IsMarkerCreatedOnSheet(data)) {
                List<vim.Marker.Comment> comments = MarkersHelper.notNullComments(data);
                // Defaults to the last comment; an empty list gives -1, which skips the search
                // below.
                int comIndex = comments.Count - 1;
                if(issue.selectedComment != null) { // use chatIndex
                    // A selected comment missing from the list falls back to the last comment.
                    comIndex = comments.FindLastIndex(c => c == issue.selectedComment);
                    if(comIndex < 0)
                        comIndex = comments.Count - 1;
                }
                if(comIndex >= 0) {
                    // Searches backward from comIndex to 0. Example: comments [markups A, text B,
                    // text C] with B selected gives comIndex 1 and i 0, so A is shown.
                    int i = comments.FindLastIndex(comIndex, c => c is vim.Marker.MarkupsComment);
                    if(i >= 0) {
                        vim.Marker.MarkupsComment exampleComment = comments[i] as vim.Marker.MarkupsComment;
                        ToggleMarkerPreviewVisible(true);
                        view.markerLargePreview.ShowOnlySnapshot(issue, exampleComment);
                        refreshed = true;
                    }
                }
                // The load callback passes false, so a second empty result cannot start another
                // request.
                if(!refreshed && allowSyncCommentsRequest) {
                    MarkerComponent currentIssue = markersList.selectedIssue;
                    // Captures the issue selected now so the callback refreshes only if the same
                    // issue is still selected in markup mode.
                    Markers2.Instance.SyncComments(data, () => HandleCommentsLoadedForSheetIssue(currentIssue, false));
                }
            }
            if(!refreshed) {
                ToggleMarkerPreviewVisible(true);
                view.markerLargePreview.ShowNoIssueSnapshot();
            }
        } else {
            // Hides the preview and zoom buttons and clears its content.
            CloseSnapshotMarkups(); // and refresh preview
        }
        // Runs in every case so button states follow the new preview state.
        RefreshView();
    }
    /// <summary>
    /// Drops late comment results when the selection changed or markup mode was left meanwhile.
    /// </summary>
    private void HandleCommentsLoadedForSheetIssue(MarkerComponent wasIssue, bool allowSyncCommentsRequest) {
        MarkerComponent currentIssue = markersList.selectedIssue;
        if(currentIssue != null && wasIssue == currentIssue && issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            RefreshMarkups(allowSyncCommentsRequest);
    }
    /// <summary>
    /// Shows the preview and fits the markups into the area from GetFitRect.
    /// </summary>
    public void ShowMarkupOnSnapshot(MarkerComponent issue, markup.IMarkupsPack vimMarkups, vim.Marker.Comment comment) {
        ToggleMarkerPreviewVisible(true);
        view.markerLargePreview.Refresh(issue, vimMarkups, comment, GetFitRect());
    }
    public void CloseSnapshotMarkups() {
        ToggleMarkerPreviewVisible(false);
        view.markerLargePreview.Clear();
    }

    /// <summary>
    /// The panel count argument is ignored; margins are recomputed from the tracker itself.
    /// </summary>
    private void HandleIssueTrackerPanelsOpened(int obj) {
        RefreshLayout();
        RefreshCameraArea();
    }

    /// <summary>
    /// Top inset is 48 + 33 = 81 and bottom is 33; with two visible panels the right inset is 512,
    /// giving (0, 512, 81, 33).
    /// </summary>
    private void RefreshCameraArea() {
        int left = 0;
        int top = 48;
        int right = 0;
        int bottom = 0;
        top += 33;
        bottom = 33;
        right = GetIssueTrackerRightMargin();
        cameraConnection.Value = new RectOffsetStruct(left, right, top, bottom);
    }

    /// <summary>
    /// These overloads ignore their argument so RefreshLayout can be attached to events that pass a
    /// bool or an int.
    /// </summary>
    public void RefreshLayout(bool vis) {
        RefreshLayout();
    }

    public void RefreshLayout(int i) {
        RefreshLayout();
    }

    /// <summary>
    /// Uses the selected issue's non-history data. Edit markup also needs markers enabled, and each
    /// issue toolbar is enabled only in its own mode, the 3D one only with a loaded scene.
    /// </summary>
    private void RefreshView() {
        vim.Marker issue = markersList.GetSelectedNotHistoryIssueData();
        view.editMarkup.setEnabled(IsCurrentMode && issue != null && 
            MarkersHelper.IsOverTexture(issue) && markers2.IsMarkersEnabled());
        view.markupIssueTrackerToolbar.setEnabled(IsCurrentMode && issueModes.current == ToggleIssueModes.Mode.ModeMarkup);
        view.sceneIssueTrackerToolbar.setEnabled(IsCurrentMode && issueModes.current == ToggleIssueModes.Mode.Mode3D && SceneLoader.IsLoaded);
        // set not interactable for 3d/sheet issues cloned to main while sheet mode active
        bool edit3D_interactable = issue != null && 
            !MarkersHelper.IsMarkerCreatedOnSheet(issue) && MarkersHelper.IsOverTexture(issue);
        view.edit3D.setEnabled(edit3D_interactable);
        view.editSectionCube.setEnabled(edit3D_interactable);
        if(IsCurrentMode)
            RefreshFullscreenIssueTitle();
        RefreshAllows3dToolbar();
    }
    private void RefreshFullscreenIssueTitle() {
        view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
    }

    /// <summary>
    /// Applies the same right margin to both issue toolbars and the preview so none sits under the
    /// tracker panels.
    /// </summary>
    private void RefreshLayout() {
        int rightMargin = GetIssueTrackerRightMargin();
        RectOffset rightMarginObject = new RectOffset(0, rightMargin, 0, 0);
        view.markupIssueTrackerToolbar.setMargin(rightMarginObject);
        view.sceneIssueTrackerToolbar.setMargin(rightMarginObject);
        view.markerLargePreview.SetMarginFromRight(rightMargin);
    }

    /// <summary>
    /// 256 units per visible tracker panel; 0 while the tracker is hidden.
    /// </summary>
    private int GetIssueTrackerRightMargin() {
        int rightMargin = 0;
        if(issueTracker.Visible) {
            rightMargin = IssueTrackerScreen.guiMarkers.VisiblePanelsCount() * 256;
        }
        return rightMargin;
    }

    /// <summary>
    /// Sets Interactable, separate from the enabled state set in RefreshView. Editing in 3D
    /// additionally needs a loaded scene and a non-sheet issue.
    /// </summary>
    private void RefreshEditIssueAccessability() {
        vim.Marker selectedIssue = markersList.GetSelectedNotHistoryIssueData();
        // text
        bool isEnabledText = selectedIssue != null && MarkersHelper.IsEnabled(vim.Marker.OP.text, selectedIssue);
        view.editMarkup.Interactable = isEnabledText;
        // edit
        bool isEnabledEdit = isEnabledText && SceneLoader.IsLoaded 
            && selectedIssue != null && !MarkersHelper.IsMarkerCreatedOnSheet(selectedIssue);
        view.edit3D.Interactable = isEnabledEdit;
        view.editSectionCube.Interactable = isEnabledEdit;
    }

    /// <summary>
    /// Acts only with a selected issue. A change of all issue positions always rebuilds the
    /// preview; otherwise it rebuilds only if the selected issue's markups changed, and reapplies
    /// the issue view when its scene view changed.
    /// </summary>
    private void markers2_OnMarkerChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged) {
        if(markersList.selectedIssue != null) { // for snapshot
            if(allIssuesPositionChanged) {
                RefreshMarkups();
            } else {
                // update snapshot sheet/markups if changes (sheet/markups) received
                List<MarkerComponent> issuesMarkupsChanged =
                    changes.FindAll(change => Markers2.IssueChange.IsMarkupsChanged(change)).ConvertAll(ch => ch.issue);
                HashSet<MarkerComponent> changedSet = new HashSet<MarkerComponent>(issuesMarkupsChanged);
                if(changedSet.Contains(markersList.selectedIssue)) {
                    RefreshMarkups();
                }
                // reapply camera view / appearance if first issue changed externally and local is in locked state
                if(markers2.IsChangedSceneView(markersList.selectedIssue, changes)) {
                    // can post issue selection list changed event
                    markers2.SetCurrentMarkerView_WithBlockerUI(Markers2.ApplyIssueView.ViewByLockAndCameraFly());
                }
            }
        }
    }

    private void ToggleZoomPanels(bool enabled) {
        view.zoomIn.enabled = enabled;
        view.zoomOut.enabled = enabled;
        view.fitToScreen.enabled = enabled;
        view.fullscreenToolbar.zoomIn.enabled = enabled;
        view.fullscreenToolbar.zoomOut.enabled = enabled;
        view.fullscreenToolbar.fitToScreen.enabled = enabled;
    }
    /// <summary>
    /// Keeps the zoom buttons, the preview and the 3D toolbar flag in step.
    /// </summary>
    private void ToggleMarkerPreviewVisible(bool enabled) {
        ToggleZoomPanels(enabled);
        view.markerLargePreview.Visible = enabled;
        RefreshAllows3dToolbar();
    }
    private void RefreshAllows3dToolbar() {
        Allows3dToolbar.Value = !view.markerLargePreview.Visible && SceneBuilder.Instance != null;
    }
    /// <summary>
    /// Zoom and fit clicks are ignored while the preview is hidden.
    /// </summary>
    private void ZoomInHandler() {
        if(view.markerLargePreview.Visible) {
            view.markerLargePreview.ZoomIn();
        }
    }
    private void ZoomOutHandler() {
        if(view.markerLargePreview.Visible) {
            view.markerLargePreview.ZoomOut();
        }
    }
    private void FitToScreenHandler() {
        if(view.markerLargePreview.Visible) {
            view.markerLargePreview.Fit(GetFitRect());
        }
    }

    /// <summary>
    /// Starts below a 96-unit top band, leaves two 33-unit bands off the height and the tracker
    /// panels off the width. Example: 1920x1080 with one panel gives (0, 96, 1664, 918).
    /// </summary>
    private Rect GetFitRect() {
        int fitTop = 96;
        int fitBottom = 33;
        int width = 0;
        if(issueTracker.Visible) {
            int panelsCount = IssueTrackerScreen.guiMarkers.VisiblePanelsCount();
            width = panelsCount * 256;
        }
        // fit
        return new Rect(
                    0, 
                    fitTop,
                    aux.UnityHelpers.ui3ScreenWidth - width,
                    aux.UnityHelpers.ui3ScreenHeight - fitTop - 2 * fitBottom);
    }

    /// <summary>
    /// The field argument is a bit mask; only a title change updates the fullscreen title, while
    /// edit access is refreshed for any change.
    /// </summary>
    private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2) {
        if((arg2 & vim.Marker.Field.Title) != 0) // title field is in DescriptionComponent
            RefreshFullscreenIssueTitle();
        RefreshEditIssueAccessability();
    }

    // context
    private Markers2 markers2 { get { return Markers2.Instance; } }
    /// <summary>
    /// These read the tracker singletons on every access, so they follow whatever instance is
    /// current.
    /// </summary>
    private IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
    private GUIMarkers guiMarkers { get { return IssueTrackerScreen.guiMarkers; } }
    private GUIMarkersList markersList { get { return IssueTrackerScreen.markersList; } }
    private ToggleIssueModes issueModes { get { return IssueTrackerScreen.issueModes; } }

    /// <summary>
    /// Input is offered to a custom consumer that forwards to the tracker and to a trigger
    /// container with ESC unselect and hide/unhide, plus the switchback trigger only on platforms
    /// that support it.
    /// </summary>
    private void InitHotkeys() {
        CutomConsumer consumer = new CutomConsumer(null,
            (IReusableData data) => Input2.Consume(data, issueTracker), 
            (Input2Log log) => Input2.Fill(log, issueTracker));
        // create trigger list with universal and conditional macros
        List<TriggerData> triggerList = new List<TriggerData>() {
            Input2.GetTrigger_ESC_UnselectAll(),
            Input2.GetTrigger_HideUnhideSelected()
        };
        if(Input2.IsSwitchbackPlatform) {
            triggerList.Add(Input2.GetTrigger_Swtchback());
        }
        TriggersContainer container = new TriggersContainer("", triggerList);
        queue = new ConsumersQueueAll("SceneIssueTrackerMode", true);
        queue.Register(consumer);
        queue.Register(container);
    }

    /// <summary>
    /// Assigned by InitHotkeys, which the constructor calls last.
    /// </summary>
    ConsumersQueueAll queue;
    /// <summary>
    /// Both consumer calls forward to the queue built in InitHotkeys.
    /// </summary>
    void input2.IConsumer.Consume(IReusableData inputData) {
        queue.Consume(inputData);
    }
    void input2.IConsumer.Fill(Input2Log log) {
        queue.Fill(log);
    }
}
}
