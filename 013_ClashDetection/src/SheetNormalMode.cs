/*
 * Default sheet mode: it shows all toolbars, gestures and viewports and lets the user pick another
 * sheet revision to compare against. Visibility, sheet markups and bottom-toolbar controls are all
 * recomputed from the 3-way Pyre2dMode setting whenever it changes. Sheet markups are also rebuilt
 * when the visible markers list changes in MARKUPS mode. The constructor computes state and
 * margins and then subscribes, while Exit unsubscribes and tears down the compare UI. Picking a
 * revision builds a SheetRevision and raises OnCompareSheetSelected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using static vim.Marker;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Common mode sheet screen.
/// Represents provided data common way.
/// </summary>
public class SheetNormalMode : SheetModeBase {
    //--------------
    // Events
    //--------------
    public event Action<ToggleIssueModes.Mode?> OnGoToIssueTrackerMode;
    public event Action<SheetRevision> OnCompareSheetSelected;

    //--------------
    // Overridings
    //--------------

    public override bool CanCreateIssueFromThisMode { get { return true; } }
    public override bool Persistent { get { return true; } }
    public override bool CloseIssueTrackerWhenEnteringThisMode { get { return true; } }

    /// <summary>
    /// Gesture handlers in the order listed in the constructor; GetGestureHandlers returns this
    /// list itself, not a copy.
    /// </summary>
    private List<IGestureHandler> handlers = null;
    public override List<IGestureHandler> GetGestureHandlers() { return handlers; }

    MarkupsToggle3Way.FilterMode pyre2dMode {
        // Read live from settings each time, so every refresh sees the current filter.
        get { return SettingsService.Instance.CurrentSettings.Pyre2dMode.Value; }
    }

    /// <summary>
    /// Raises the event and always reports the switch as handled, even when nothing is subscribed.
    /// </summary>
    public override bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode) {
        if (OnGoToIssueTrackerMode != null) { OnGoToIssueTrackerMode(issueMode); }
        return true;
    }

    public SheetNormalMode(SheetFullscreenLogic.SharedData shared) : base(shared) {
        this.handlers = new List<IGestureHandler>() {
            view.overlayButtons,
            view.issuePins,
            view.sheet2sheetLinks.GestureHandler,
            issueTracker.guiGestureBlocker,
        };

        _IsTopToolbarVisible.Value = true;
        _IsSecondTopToolbarVisible.Value = true;
        _IsBottomToolbarVisible.Value = true;
        _IsGesturesActive.Value = true;
        _IsViewportsVisible.Value = true;
        _IsLinksVisible.Value = true;
        _IsCompareControlsCouldBeVisible.Value = true;

        Refresh();
        // Margins are pushed once here because the base subscription only reacts to later toolbar
        // changes.
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }

    /// <summary>
    /// Ignores the flag and enables the compare button only when the presenter has vector data.
    /// </summary>
    void SheetLoaded(bool obj) {
        bool loaded = view.presenter.GetCurrentVectorData() != null;
        view.compareSheet.SetEnabled(loaded);
    }

    public override void Exit() {
        Unsubscribe();
        // Refresh still runs after unsubscribing. It recomputes visibility, markups and
        // bottom-toolbar state and raises both change events.
        Refresh();

        view.compareSheet.SetEnabled(false);
        CloseComparePickerUI();
    }

    /// <summary>
    /// Unlike the base, this mode reports NORMAL as its type.
    /// </summary>
    public override bool HasModeType(out SheetOpenData.Mode mode) {
        mode = SheetOpenData.Mode.NORMAL;
        return true;
    }

    //--------------
    // Subscribes
    //--------------

    protected override void Subscribe() {
        base.Subscribe();

        // Paired with the removal from HasContent.OnChanged in Unsubscribe.
        aux.TypeHelper.SetHandlerAndRefresh(view.presenter.HasContent, SheetLoaded);
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        settings.Pyre2dMode.OnChanged += HandlePyre2dModeChanged;

        view.compareSheet.clickCallback += OpenComparePickerUI;
    }

    protected override void Unsubscribe() {
        base.Unsubscribe();
        view.presenter.HasContent.OnChanged -= SheetLoaded;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        settings.Pyre2dMode.OnChanged -= HandlePyre2dModeChanged;

        view.compareSheet.clickCallback -= OpenComparePickerUI;
    }

    //--------------
    // Subscribed Events
    //--------------

    void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change) {
        // Only MARKUPS mode draws sheet markups, so changes to the visible list matter only there.
        if (change.visibleMarkersListChanged && pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS) {
            RefreshMarkups();
        }
    }

    void HandlePyre2dModeChanged(MarkupsToggle3Way.FilterMode mode) {
        // The mode argument is unused; Refresh rereads the filter from settings.
        Refresh();
    }

    //--------------
    // Refreshes
    //--------------

    void Refresh() {
        RefreshVisibility();
        RefreshMarkups();
        RefreshBottomToolBar();
    }

    //--------------
    // Refreshes
    //--------------

    public override void RefreshMarkupsOnVisibleMarkersChanged() {
        base.RefreshMarkupsOnVisibleMarkersChanged();
        RefreshMarkups();
    }

    void RefreshMarkups() {
        // Clearing both markup targets first means that any filter other than MARKUPS, or a
        // missing sheet document, ends with nothing drawn. The change event fires either way.
        markupsData.Clear();

        if (sheetDocument != null && pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS) {
            markupsData.markupsOverSheet.IsVisible = true;
            markupsData.markupsOverSheet.SetOpaqueMarkups(SheetsHelper.GetMarkupsOnCurrentSheet(sheetDocument));
        }

        CallOnMarkupsChanged();
    }

    /// <summary>
    /// PINS enables the cluster slider and issue IDs, MARKUPS enables halftone only, and NONE
    /// enables none of these. The 3-way toggle itself is always shown.
    /// </summary>
    void RefreshBottomToolBar() {
        _Is3wayToggleVisible.Value = true;
        _IsClusterRadiusSliderVisible.Value = pyre2dMode == MarkupsToggle3Way.FilterMode.PINS;
        _IsHalftoneAllowed.Value = pyre2dMode == MarkupsToggle3Way.FilterMode.MARKUPS;
        _IsShowIssueIdsAllowed.Value = pyre2dMode == MarkupsToggle3Way.FilterMode.PINS;

        CallOnBottomToolbarChanged();
    }

    void RefreshVisibility() {
        bool isViewportsVisible, isLinksVisible, isIssuesVisible;
        SheetIssuePins.Mode isIssuesShieldsMode;
        RefreshVisibilityAsNormalMode(pyre2dMode, out isViewportsVisible, out isLinksVisible, out isIssuesVisible, out isIssuesShieldsMode);

        _IsViewportsVisible.Value = isViewportsVisible;
        _IsLinksVisible.Value = isLinksVisible;
        _IsIssuesVisible.Value = isIssuesVisible;
        _IssuesShieldsMode.Value = isIssuesShieldsMode;
    }

    void OpenComparePickerUI() {
        bool isCurrentSheetSelected = true;
        SheetRevision currentSheetRevision;
        // When a comparison sheet is already open, it is the highlighted one and the current-sheet
        // entry is marked unselected; otherwise the main sheet is highlighted.
        if (shared.comparingSheetProp.Value != null) {
            isCurrentSheetSelected = false;
            currentSheetRevision = shared.comparingSheetProp.Value;
        } else {
            currentSheetRevision = shared.sheetData;
        }

        Sheet currentSheetDoc = currentSheetRevision.sheetDoc.nn;
        string highlightedHistoryId = GetHistoryId(currentSheetRevision);

        view.selectSheetAndRevisionUI.Open(currentSheetDoc, highlightedHistoryId, isCurrentSheetSelected, HandleRevisionCompareSelected, HandleRevisionCompareSelectCancel);
    }

    static string GetHistoryId(SheetRevision sheetRevision) {
        // Prefers the revision's CDE id and falls back to the ID derived from its database
        // revision.
        return sheetRevision.cdeIdProp.Value ?? CdeHelper.GetRevisionID(sheetRevision.dbRevision.nn);
    }

    void HandleRevisionCompareSelectCancel() {
        CloseComparePickerUI();
    }

    void CloseComparePickerUI() {
        view.selectSheetAndRevisionUI.Close();
    }

    void HandleRevisionCompareSelected(NN<RevisionStory.IRevision> selectedRevision) {
        // The picker closes before the selection is processed.
        CloseComparePickerUI();

        // You can pick only sheet at this moment.
        var ri = selectedRevision.nn.GetRevisionItem();
        var sheetRev = ri.nn.GetSheetRevision();

        NN<Sheet>? sheetDoc = GeneralHelper.CreateNN(sheetRev.sheet);
        NN<ralveto.db.ProjectRev>? projRev = GeneralHelper.CreateNN(sheetRev.projRev);

        // A SheetRevision is built only when both the sheet and its project revision exist;
        // otherwise the selection is dropped.
        if (sheetDoc != null && projRev != null) {
            ISheetCdeRevision cdeRevision = CdeHelper.TryCreateSheetCdeRevision(ri.nn.TryCreateCdeFile());
            SheetRevision sheetRevision = new SheetRevision(sheetDoc.Value, projRev.Value, cdeRevision);
            OnCompareSheetSelected(sheetRevision);
        }
    }
}
