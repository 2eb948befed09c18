/*
 * Drives the sheet viewer while the issue tracker panel is open. It chooses between 2D, markup and
 * 3D views of the selected issue, decides which markups, pins, links and toolbar controls show,
 * and starts revision comparisons. The constructor opens the tracker, sets toolbar flags, applies
 * an optional starting sub-mode and subscribes to settings, marker-list and view events. Exit
 * reverses this and refreshes once more with IsCurrentMode false. Most handlers funnel into a few
 * Refresh methods that write the base class's evented properties and markupsData. Tracker panel
 * callbacks such as create, stamp, edit, paste and close are re-raised as events for the owner.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using markup;
using UnityEngine;
using ralveto;
using vim;
using Sheet = ralveto.Project.Sheet;
using cde.messageBox;
using ui.screens;


/// <summary>mode "issue tracker"</summary>
public class SheetIssueTrackerMode : SheetModeBase, ITHandler
{     
    /// <summary>
    /// Built once in the constructor from the view's overlay buttons, issue pins, sheet-to-sheet
    /// links and the tracker's GUI gesture blocker, and returned unchanged by GetGestureHandlers.
    /// </summary>
    List<IGestureHandler> handlers;

    //------------ events

    public event Action OnCloseIssueTracker;
    public event Action OnEditMarkup;


    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTextureEdit;

    public event Action OnCreateIssue;
    public event Action OnCreateStamp;
    public event Action<SheetRevision> OnCompareIssue;
    /// <summary>
    /// Holds the comparison in flight, or null. CurrentVersionRequest_OnDone compares its captured
    /// token with this field, so the result of a superseded or dropped request is ignored. Exit and
    /// a completed current request set it back to null.
    /// </summary>
    CompareVersionRequest currentVersionRequest;

    //--------- getters

    public override List<IGestureHandler> GetGestureHandlers()
    {
        return handlers;
    }

    public override bool CanCreateIssueFromThisMode { get { return true; } }

    public override bool Persistent { get { return true; } }

    public IGetEventedProperty<bool> IsExportButtonInteractable { get { return _IsExportButtonInteractable; } }
    private EventedProperty<bool> _IsExportButtonInteractable = new EventedProperty<bool>();

    /// <summary>
    /// Always true, so the stamp button stays interactable in every state of this mode.
    /// </summary>
    public IGetEventedProperty<bool> IsStampButtonInteractable { get { return TypeHelper.TRUE_PROP; } }


    /// <summary>
    /// Starts true and is cleared only in Exit. The refresh helpers AND it into their flags, so the
    /// refreshes Exit runs afterwards hide the edit-markup button and the 2D and markup toolbar
    /// toggles, and they disable compare.
    /// </summary>
    bool IsCurrentMode = true;

    public IconButtonConnection ExportToPdfButtonConnection { get; private set; }

    public IconButtonConnection RulerButtonConnection { get; private set; }

    private bool showOtherMarkupsInIT { get { return settings.ShowOtherMarkupsInIT.Value; } }

    private MarkupsToggle3Way.FilterMode pyre2dMode { get { return settings.Pyre2dMode.Value; } }
    // ----------------------

    public SheetIssueTrackerMode(SheetFullscreenLogic.SharedData shared, ToggleIssueModes.Mode? mode, IconButtonConnection exportToPdfButtonConnection, IconButtonConnection rulerButtonConnection)
        : base(shared)
    {
        handlers = new List<IGestureHandler>()
        {
            view.overlayButtons,
            view.issuePins,
            view.sheet2sheetLinks.GestureHandler,
            issueTracker.guiGestureBlocker
        };

        ExportToPdfButtonConnection = exportToPdfButtonConnection;
        RulerButtonConnection = rulerButtonConnection;

        // Only the second top toolbar is shown in this mode. topViewOffset adds its 48 points.
        _IsTopToolbarVisible.Value = false;
        _IsSecondTopToolbarVisible.Value = true;
        _IsBottomToolbarVisible.Value = true;
        _IsGesturesActive.Value = true;
        _IsExportButtonInteractable.Value = true;

        // Passes this instance as the tracker's handler, so the panel's callbacks below reach it.
        issueTracker.Open(this);

        if (mode != null)
            issueModes.ToggleOn(mode.Value);

        // Runs before Subscribe, so changes this first refresh makes to issueModes do not re-enter
        // this instance's handlers.
        Refresh();

        Subscribe();
    }

    /// <summary>
    /// Reuses the active mode when the issue tracker is requested again. It applies the requested
    /// sub-mode, if any, and refreshes, then returns true.
    /// </summary>
    public override bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode)
    {
        if (issueMode != null)
            issueModes.ToggleOn(issueMode.Value);

        Refresh();

        return true;
    }

    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.ISSUE_TRACKER;
        return true;
    }

    public override void HandlePermissionsChanged()
    {
        base.HandlePermissionsChanged();
        RefreshEditMarkupAccessability();
    }

    /// <summary>
    /// Order matters. IsCurrentMode is cleared and the pending request dropped first, so a late
    /// compare result is ignored and the closing refreshes see the mode as inactive.
    /// </summary>
    public override void Exit()
    {
        IsCurrentMode = false;
        currentVersionRequest = null;
        ToggleCompareProgress(false);
        Unsubscribe();
        SetExtraAction_ShowMarkupScreenshot(null);
        issueTracker.ActualClose(this);
        RefreshEditMarkupVisibility();
        RefreshNotFullScreen();
        RefreshBottomToolBar();
        RefreshCompareInteractable();
    }

    public override void HandleSheetReload()
    {
        base.HandleSheetReload();
        // Only a sheet reload asks Refresh to focus on markups.
        Refresh(true);
    }

    private void Refresh(bool focusOnMarkups = false)
    {
        // 3D cannot be shown here, so it is turned into markup. Markup then falls back to 2D if
        // the selected issue was not created on this sheet. For example, 3D with an issue from
        // another sheet becomes markup and then 2D.
        if (issueModes.current == ToggleIssueModes.Mode.Mode3D)
        {
            Debug.LogError("switch 3d to markup mode");
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        }

        if (sheetDocument != null && 
            issueModes.current == ToggleIssueModes.Mode.ModeMarkup &&
            markersList.selectedIssue != null &&
            !MarkersHelper.IsMarkerCreatedOnSheet(markersList.selectedIssue.data, sheetDocument.UUID))
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
        }

        RefreshLayout();
        RefreshEditMarkupVisibility();
        view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        RefreshVisibility();
        RefreshMarkups(true, focusOnMarkups);
        RefreshEditMarkupAccessability();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
        view.editMarkup.clickCallback += HandleOnEditMarkup;
        settings.ShowIssueBubblesIn2D.OnChanged += HandleShowAllBubblesChanged;
        settings.ShowOtherMarkupsInIT.OnChanged += HandleShowOtherMarkupsInITChanged;
        settings.Pyre2dMode.OnChanged += HandlePyre2dModeChanged;
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        issueModes.OnCompareClicked += CompareIssue_clickCallback;
        view.presenter.HasContent.OnChanged += SheetLoaded;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        guiMarkers.OnSelectedMarkerPropsChanged -= OnSelectedMarkerPropsChanged;
        view.editMarkup.clickCallback -= HandleOnEditMarkup;
        settings.ShowIssueBubblesIn2D.OnChanged -= HandleShowAllBubblesChanged;
        settings.ShowOtherMarkupsInIT.OnChanged -= HandleShowOtherMarkupsInITChanged;
        settings.Pyre2dMode.OnChanged -= HandlePyre2dModeChanged;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        issueModes.OnCompareClicked -= CompareIssue_clickCallback;
        view.presenter.HasContent.OnChanged -= SheetLoaded;
    }

    /// <summary>
    /// The flag is ignored because RefreshCompareInteractable reads the presenter's vector data
    /// itself.
    /// </summary>
    private void SheetLoaded(bool obj)
    {
        RefreshCompareInteractable();
    }

    private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
    {
        // Markups are rebuilt only when the visible list or the selection changed. The && binds
        // tighter than ||, so the MARKUPS filter triggers a rebuild even with no selected issue.
        // Transparent-markup animation is requested only on a selection change.
        if (change.visibleMarkersListChanged || change.selectedIssueChanged)
        {
            if (markersList.selectedIssue != null && showOtherMarkupsInIT ||
                pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS)
            {
                RefreshMarkups(change.selectedIssueChanged);
            }
        }
    }

    private void HandlePyre2dModeChanged(MarkupsToggle3Way.FilterMode mode)
    {
        RefreshMarkups(false);
        RefreshVisibility();
    }

    private void HandleShowOtherMarkupsInITChanged(bool show)
    {
        RefreshMarkups(false);
    }

    private void HandleShowAllBubblesChanged(bool show)
    {
        RefreshVisibility();
        RefreshBottomToolBar();
    }

    bool showAllBubblesInIT { get { return Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueBubblesIn2D.Value; } }

    /// <summary>
    /// With a selected issue, viewports hide while texture markups cover the view, and links and
    /// pins show only in 2D. Bubble mode follows the ShowIssueBubblesIn2D setting. Without a
    /// selection, the base class decides from the 3-way filter.
    /// </summary>
    private void RefreshVisibility()
    {
        bool mvVisible;
        bool linksVisibile;
        bool issuesVisible;
        SheetIssuePins.Mode issuesShieldsMode;

        if (markersList.selectedIssue != null)
        {
            bool isMode2D = issueModes.current == ToggleIssueModes.Mode.Mode2D;

            mvVisible = !markupsData.markupsOverTexture.IsVisible;
            linksVisibile = isMode2D;
            issuesVisible = isMode2D;
            issuesShieldsMode = showAllBubblesInIT ? SheetIssuePins.Mode.SHOW_ALL : SheetIssuePins.Mode.SHOW_ONLY_SELECTED;
        }
        else
        {
            RefreshVisibilityAsNormalMode(pyre2dMode, out mvVisible, out linksVisibile, out issuesVisible, out issuesShieldsMode);
        }

        _IsViewportsVisible.Value = mvVisible;
        _IsLinksVisible.Value = linksVisibile;
        _IsIssuesVisible.Value = issuesVisible;
        _IssuesShieldsMode.Value = issuesShieldsMode;
    }

    private void RefreshBottomToolBar()
    {
        bool issueSelected = markersList.selectedIssue != null;
        // Both flags include IsCurrentMode, so after Exit every 2D and markup toggle below turns
        // off.
        bool in2d = IsCurrentMode && issueSelected && issueModes.current == ToggleIssueModes.Mode.Mode2D;
        bool inMarkup = IsCurrentMode && issueSelected && issueModes.current == ToggleIssueModes.Mode.ModeMarkup;

        // This is false only in markup mode while texture markups are visible, and then it hides
        // all four 2D-toolbar toggles.
        bool notInMarkupOver = inMarkup == false || markupsData.markupsOverTexture.IsVisible == false;

        var view2D = view.toolbarConnection.view2D;

        view2D.showIssueBubblesToggle2D = notInMarkupOver && in2d;
        view2D.showIssueIdsToggleIT = notInMarkupOver && in2d;
        view2D.showOtherMarkupsIT_Toggle = notInMarkupOver && inMarkup;
        view2D.markupsTransparencySliderVisible = notInMarkupOver && inMarkup && showOtherMarkupsInIT;

        // The edited copy is assigned back through the connection's setter so the toolbar receives
        // the new flags.
        view.toolbarConnection.view2D = view2D;

        _Is3wayToggleVisible.Value = !issueSelected;

        // The slider shows in 2D with a selection, or under the PINS filter with none. The
        // halftone flag below mirrors this with markup mode and the MARKUPS filter.
        _IsClusterRadiusSliderVisible.Value = in2d || 
                                              !issueSelected && pyre2dMode == MarkupsToggle3Way.FilterMode.PINS;

        _IsHalftoneAllowed.Value = inMarkup || 
                                   !issueSelected && pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS;

        CallOnBottomToolbarChanged();
    }

    private void CompareIssue_clickCallback()
    {
        // Requests the sheet revision at the issue's creation time. The token, doc and issue are
        // captured now, so the completion can tell whether the request is still current and
        // whether the user has since switched issue or document.
        var issue = markersList.selectedIssue;
        if (issue == null)
            return;

        if (shared.sheetData == null)
            return;

        Statistics.AddStat(StatActionType.MarkupCompareClick);


        DateTime issueTime = issue.data.Created.ConvertUnspecifiedUtc_To_Utc();

        currentVersionRequest = new CompareVersionRequest(shared.sheetData.sheetDoc, issueTime);

        var token = currentVersionRequest;
        var doc = shared.sheetData.sheetDoc.nn;   
        
        // The handler is attached before LoadOnce, so a result delivered during that call still
        // reaches it.
        currentVersionRequest.OnDone += data => CurrentVersionRequest_OnDone(token, doc, issue, data);

        ToggleCompareProgress(true);

        currentVersionRequest.LoadOnce();
    }

    private void CurrentVersionRequest_OnDone(CompareVersionRequest token, Sheet doc, MarkerComponent issue, SheetRevision sheetRevision)
    {
        //если не отменили
        if (token == currentVersionRequest)
        {
            // Progress is cleared for the current request even when its result no longer applies;
            // a stale one leaves the newer request's spinner running.
            currentVersionRequest = null;

            ToggleCompareProgress(false);

            //не переключили документ
            if (issue == markersList.selectedIssue && doc.UUID == shared.sheetData?.sheetDoc.nn.UUID)
            {
                if (sheetRevision != null)
                    OnCompareIssue?.Invoke(sheetRevision);
            }
        }
    }

    private void ToggleCompareProgress(bool loading)
    {
        issueModes.ToggleCompareLoading(loading);
    }

    private void RefreshCompareInteractable()
    {
        // Compare needs the mode active, loaded vector data, a selected issue and no texture
        // markups over the sheet.
        bool hasData = view?.presenter.GetCurrentVectorData() != null;
        issueModes.ToggleCompareInteractable(IsCurrentMode && hasData && markersList.selectedIssue != null && !markupsData.markupsOverTexture.IsVisible);
    }

    /// <summary>
    /// Each open tracker panel reserves 256 points on the right, so two panels give 512. The offset
    /// is 0 after Exit or while the tracker is hidden.
    /// </summary>
    public override int rightViewOffset
    {
        get
        {
            if (IsCurrentMode && issueTracker.Visible)
                return guiMarkers.VisiblePanelsCount() * 256;
            return 0;
        }
    }

    public override int topViewOffset
    {
        get
        {
            // This is 81 for the top area plus 48 for the second toolbar, giving 129 here because
            // the constructor and Exit both keep it visible.
            int offset = 81;
            if (IsSecondTopToolbarVisible.Value)
                offset += 48;
            return offset;
        }
    }

    /// <summary>
    /// Re-lays out whenever the count of open panels changes. The count itself is discarded by
    /// RefreshLayout(int). Pair this with UnsubscribeFromIssueTracker, or the handler stays on
    /// guiMarkers.
    /// </summary>
    public void SubscribeForIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
        RefreshEditMarkupAccessability();
    }

    public void UnsubscribeFromIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
    }

    public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        OnTexturePastedInChat?.Invoke(data, inputData);
    }

    public void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        OnTextureEdit?.Invoke(data, inputData);
    }

    private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        // Field is a bit set. The title is redrawn only when the Title bit is among the changed
        // fields, while edit access is rechecked on every change.
        if ((arg2 & vim.Marker.Field.Title) > 0)
            view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        RefreshEditMarkupAccessability();
    }

    public void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change)
    {
        // Ignores changes that neither select something new nor re-click the current issue.
        if (change.SelectedChanged == false && change.sameIssueClicked == false)
            return;

        if (change.previousIssueWasNull && change.issue != null)//нужно сменить режим
        {
            if (MarkersHelper.IsMarkerCreatedOnSheet(change.issue.markerComponent.selectedData, sheetDocument.UUID))
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            else
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
        }

        bool fastSwitchExecuted = false;

        view.fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        RefreshEditMarkupAccessability();
        bool isClash = false;
        if (change.issue != null && sheetDocument != null)
        {
            MarkerComponent issue = change.issue.markerComponent;

            // In 2D the issue is tried on this sheet first, then, with no clash id, on any sheet,
            // and finally by opening its markup. A non-null clash id that fails on this sheet
            // falls through to the local refreshes.
            if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
            {
                fastSwitchExecuted = Markers2.TryOpenIssueOnSheet(sheetDocument.UUID, issue, change.clashId, isClash);

                if(fastSwitchExecuted == false)
                {
                    if(change.clashId == null)
                    {
                        fastSwitchExecuted = Markers2.TryOpenIssueOnAnySheet(issue, null, isClash);

                        if (fastSwitchExecuted == false)
                        {
                            Markers2.OpenSelectedIssueMarkup();
                            fastSwitchExecuted = true;
                        }
                    }
                }
            }
            else if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                Markers2.OpenSelectedIssueMarkup();
                fastSwitchExecuted = true;
            }
        }

        // When nothing opened the issue elsewhere, the view refreshes in place. Clearing the
        // selection also returns to 2D.
        if (fastSwitchExecuted == false)
        {
            if (change.issue == null)
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);

            RefreshMarkups(true);
            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    /// <summary>
    /// Choosing 3D or markup hands off to Markers2 and skips the local refresh. Choosing 2D
    /// refreshes markups here. Re-clicking 2D reopens the issue's sheet. Re-clicking markup or 3D,
    /// or having no selection, runs only the refreshes at the end.
    /// </summary>
    public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
    {
        bool handled = false;

        if (markersList.selectedIssue != null)
        {
            MarkerComponent issue = markersList.selectedIssue;


            bool switchToOpposite = mode != issueModes.current;

            if (switchToOpposite)
            {
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    Markers2.OpenIn3D(issue, markersList.selectedClashId, null);
                    handled = true;
                }
                else if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                    RefreshMarkups(true);
                }

                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    Markers2.OpenSelectedIssueMarkup();
                    handled = true;
                }
            }
            else
            {
                if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    Markers2.OpenMarkerSheet(issue, markersList.selectedClashId, false);
                    handled = true;
                }
            }

        }

        if (handled == false)
        {
            RefreshEditMarkupVisibility();
            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    public void CloseIssueTracker()
    {
        OnCloseIssueTracker?.Invoke();
    }
        
    public void HandleCreateNewIssue()
    {
        OnCreateIssue?.Invoke();
    }

    public void HandleEnterStampMode()
    {
        OnCreateStamp?.Invoke();
    }

    public void HandleOnEditMarkup()
    {
        OnEditMarkup?.Invoke();
    }

    /// <summary>
    /// Restores the non-fullscreen layout on Exit: the second toolbar is shown, the fullscreen
    /// toolbar hidden and the margins recomputed.
    /// </summary>
    private void RefreshNotFullScreen()
    {
        _IsSecondTopToolbarVisible.Value = true;
        view.fullscreenToolbar.Visible = false;
        RefreshLayout();
    }

    public override void RefreshMarkupsOnVisibleMarkersChanged()
    {
        base.RefreshMarkupsOnVisibleMarkersChanged();
        RefreshMarkups(false);
    }

    /// <summary>
    /// markupsData is rebuilt from scratch on each call. With a selected issue only markup mode
    /// shows anything. That means texture markups when the issue sits on this sheet over a texture.
    /// Otherwise, with ShowOtherMarkupsInIT on, it is the issue's markups opaque plus the sheet's
    /// others transparent, or else just the issue's own sheet markups. With no selection, the
    /// MARKUPS filter shows every markup on the sheet.
    /// </summary>
    private void RefreshMarkups(bool animateTransparentMarkups, bool focusOnMarkups = false)
    {
        markupsData.Clear();

        markupsData.markupsOverSheet.focusOnMarkups = focusOnMarkups;

        SheetModeBase.TextureMarkupsData textureMarkups = markupsData.markupsOverTexture;
        SheetModeBase.SheetMarkupsData markups2dPane = markupsData.markupsOverSheet;

        Action showMarkupScreenshot = null;

        if (sheetDocument != null)
        {
            MarkerComponent issue = markersList.selectedIssue;
            if (issue != null)
            {
                // The screenshot action is offered for any selected issue, whatever the sub-mode.
                showMarkupScreenshot = ShowMarkupScreenshot;

                IssueMarkupPacks markups = issue.selectedMarkups;
                vim.Marker.Comment comment = issue.selectedComment;

                bool openedMarkerIsOnSheet = issue != null && MarkersHelper.IsMarkerCreatedOnSheet(issue.data, sheetDocument.UUID); ;

                if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
                {
                    bool markerOverTexture = MarkersHelper.IsOverTexture(issue);

                    if (openedMarkerIsOnSheet && markerOverTexture)
                    {
                        textureMarkups.IsVisible = true;
                        textureMarkups.issue = issue;
                        textureMarkups.SetMarkups(markups.markupsOverTexture);
                        textureMarkups.comment = comment;
                    }

                    else if (showOtherMarkupsInIT)
                    {
                        markups2dPane.IsVisible = true;
                        markups2dPane.SetOpaqueMarkups(issue, markups.markupsOverSheet);
                        markups2dPane.SetTransparentMarkups(SheetsHelper.GetMarkupsOnCurrentSheet(sheetDocument, issue.data, null, null), animateTransparentMarkups);
                    }

                    else if (openedMarkerIsOnSheet)
                    {
                        if (!markerOverTexture)
                        {
                            markups2dPane.IsVisible = true;
                            markups2dPane.SetOpaqueMarkups(issue, markups.markupsOverSheet);
                        }
                        else
                        {
                            textureMarkups.IsVisible = true;
                            textureMarkups.issue = issue;
                            textureMarkups.SetMarkups(markups.markupsOverTexture);
                            textureMarkups.comment = comment;
                        }
                    }
                }
            }

            else if (pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS)
            {
                markups2dPane.IsVisible = true;
                markups2dPane.SetOpaqueMarkups(SheetsHelper.GetMarkupsOnCurrentSheet(sheetDocument, null, null, null));
            }
        }

        // While texture markups cover the view, sheet gestures and PDF export are disabled.
        _IsGesturesActive.Value = !textureMarkups.IsVisible;
        _IsExportButtonInteractable.Value = !textureMarkups.IsVisible;

        RefreshCompareInteractable();

        // Listeners are notified only once markupsData is complete. The toolbar refresh follows
        // because it reads markupsOverTexture.IsVisible.
        CallOnMarkupsChanged();

        RefreshBottomToolBar();

        SetExtraAction_ShowMarkupScreenshot(showMarkupScreenshot);
    }

    private void SetExtraAction_ShowMarkupScreenshot(Action showMarkupScreenshot)
    {        
        // A null action leaves the config null, and the presenter gets that null. Exit uses this
        // path.
        MessageComponent.ButtonConfig cfg = null;

        if (showMarkupScreenshot != null)
            cfg = new MessageComponent.ButtonConfig(UserText.ShowMarkupScreenshot, showMarkupScreenshot);
        shared.view.presenter.SetExtraAction(cfg);
    }

    private void ShowMarkupScreenshot()
    {        
        issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
    }

    private void RefreshLayout(int count)
    {
        RefreshLayout();
    }

    private void RefreshLayout()
    {
        var margins = GetMargins();
        view.SetRightMargin(margins.right);
        view.SetSheetViewMargins(margins);
        // Compare controls may show only if the width left of the right margin fits them. For
        // example, 1920 minus a 512 margin leaves 1408 to compare against SizeFromLeftRequired.
        _IsCompareControlsCouldBeVisible.Value = UnityHelpers.ui3ScreenWidth - margins.right >= view.compareControlsUI.SizeFromLeftRequired;
    }

    public void RefreshEditMarkupAccessability()
    {
        // The button is passive unless an issue is selected and the EditMarkup operation is
        // enabled for its data.
        view.editMarkup.Passive = !(markersList.selectedIssue != null && MarkersHelper.IsEnabled(vim.Marker.OP.EditMarkup, markersList.selectedIssue.data));
    }

    private void RefreshEditMarkupVisibility()
    {
        bool show = IsCurrentMode &&
                    issueTracker.Visible && 
                    markersList.selectedIssueElem != null &&
                    issueModes.current == ToggleIssueModes.Mode.ModeMarkup &&
                    markers2.IsMarkersEnabled();
        view.ToggleEditMarkupVisibe(show);
    }

    public override void Consume(IReusableData inputData)
    {
        // The base consumes the input first, then the tracker, so both see every input item. Fill
        // follows the same order for the log.
        base.Consume(inputData);
        issueTrackerAsConsumer.Consume(inputData);
    }

    public override void Fill(Input2Log log)
    {
        base.Fill(log);
        issueTrackerAsConsumer.Fill(log);
    }

    IToggleConsumer issueTrackerAsConsumer { get { return issueTracker; } }
}
