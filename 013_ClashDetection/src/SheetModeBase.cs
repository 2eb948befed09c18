/*
 * Base for the sheet screen's view modes. Each mode states which toolbars, viewports, links, issue
 * pins and bottom-toolbar controls should show through read-only evented properties, and which
 * markups to draw over the sheet or over a texture, held in MarkupsData. Subclasses set the
 * protected backing properties and raise OnMarkupsChanged or OnBottomToolbarChanged so that
 * listeners redraw. Once Subscribe has run, the base recomputes screen margins from toolbar
 * visibility and pushes them to the view whenever either top toolbar changes. Zoom and fit actions
 * go to the large marker preview while it is visible, and to the sheet view otherwise.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

/// <summary>
/// Represents sheet screen view and logic in specific mode.
/// This class should only contain logic around view modes.
/// The bigger the class the more it should be splitted on smaller independent modes - each with responsibility to switch to next.
/// </summary>
public abstract class SheetModeBase : ISheetMode, ISheetViewMargins, input2.IConsumer {
    /// <summary>
    /// Markups drawn over the sheet itself, split into opaque and transparent lists; Clear resets
    /// it to hidden with empty lists.
    /// </summary>
    public class SheetMarkupsData {
        public bool IsVisible = false;
        public bool focusOnMarkups = false;
        public bool animateTransparentMarkups { get; private set; }
        public List<IssueAndMarkupsPack> opaqueMarkups { get; private set; }
        public List<IssueAndMarkupsPack> transparentMarkups { get; private set; }

        public SheetMarkupsData() {
            Clear();
        }

        public void Clear() {
            IsVisible = false;
            focusOnMarkups = false;
            animateTransparentMarkups = false;
            opaqueMarkups = new List<IssueAndMarkupsPack>();
            transparentMarkups = new List<IssueAndMarkupsPack>();
        }

        public void SetOpaqueMarkups(List<IssueAndMarkupsPack> markups) {
            // Copies the list, so later edits to the caller's list don't change what is drawn.
            opaqueMarkups = new List<IssueAndMarkupsPack>(markups);
        }

        /// <summary>
        /// Yields an empty opaque list unless both an issue and its markups are given, in which
        /// case the list holds that single pair.
        /// </summary>
        public void SetOpaqueMarkups(MarkerComponent selectedIssue, markup.IMarkupsPack markupsOverSheet) {
            opaqueMarkups = new List<IssueAndMarkupsPack>();
            if (selectedIssue != null && markupsOverSheet != null) {
                opaqueMarkups.Add(new IssueAndMarkupsPack(selectedIssue, markupsOverSheet));
            }
        }

        public void SetTransparentMarkups(List<IssueAndMarkupsPack> markups, bool animate) {
            this.animateTransparentMarkups = animate;
            this.transparentMarkups = new List<IssueAndMarkupsPack>(markups);
        }
    }

    /// <summary>
    /// Markups drawn over a texture, together with the issue and comment they belong to.
    /// </summary>
    public class TextureMarkupsData {
        public bool IsVisible = false;
        public markup.IMarkupsPack markups = new markup.EmptyMarkupsPack();
        public MarkerComponent issue;
        public vim.Marker.Comment comment;

        public void Clear() {
            IsVisible = false;
            markups = new markup.EmptyMarkupsPack();
            comment = null;
            issue = null;
        }

        /// <summary>
        /// A null argument becomes an empty pack, so this class never leaves markups null.
        /// </summary>
        public void SetMarkups(markup.IMarkupsPack markups = null) {
            if (markups == null) {
                this.markups = new markup.EmptyMarkupsPack();
                return;
            }
            this.markups = markups;
        }
    }

    /// <summary>
    /// Bundles both markup targets so that a mode can reset them with one Clear.
    /// </summary>
    public class MarkupsData {
        public SheetMarkupsData markupsOverSheet { get; private set; }
        public TextureMarkupsData markupsOverTexture { get; private set; }

        public MarkupsData() {
            markupsOverSheet = new SheetMarkupsData();
            markupsOverTexture = new TextureMarkupsData();
        }

        public void Clear() {
            markupsOverSheet.Clear();
            markupsOverTexture.Clear();
        }
    }

    /// <summary>
    /// Shared screen state, such as the view, sheet document and revisions, handed in by the owning
    /// logic.
    /// </summary>
    protected SheetFullscreenLogic.SharedData shared;

    public abstract void Exit();

    public abstract bool CanCreateIssueFromThisMode { get; }

    public virtual bool IsVisible {
        get {
            return true;
        }
    }

    protected EventedProperty<bool> _IsTopToolbarVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsSecondTopToolbarVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsBottomToolbarVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsCompareControlsCouldBeVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsGesturesActive = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsViewportsVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsLinksVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsIssuesVisible = new EventedProperty<bool>();
    /// <summary>
    /// Issue shields start in SHOW_ALL; the other flags are created without an initial value.
    /// </summary>
    protected EventedProperty<SheetIssuePins.Mode> _IssuesShieldsMode = new EventedProperty<SheetIssuePins.Mode>(SheetIssuePins.Mode.SHOW_ALL);
    protected EventedProperty<bool> _Is3wayToggleVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsClusterRadiusSliderVisible = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsHalftoneAllowed = new EventedProperty<bool>();
    protected EventedProperty<bool> _IsShowIssueIdsAllowed = new EventedProperty<bool>();

    public SheetModeBase(SheetFullscreenLogic.SharedData shared) {
        this.shared = shared;
        this.markupsData = new MarkupsData();
    }

    public MarkupsData markupsData { get; private set; }

    public event System.Action OnBottomToolbarChanged;
    protected void CallOnBottomToolbarChanged() {
        if (OnBottomToolbarChanged != null)
            OnBottomToolbarChanged();
    }

    public event System.Action OnMarkupsChanged;
    protected void CallOnMarkupsChanged() {
        if (OnMarkupsChanged != null)
            OnMarkupsChanged();
    }

    public virtual void Activate() { }

    protected virtual void Subscribe() {
        // Removing the handlers first keeps a repeated Subscribe from registering the margin
        // handler twice.
        Unsubscribe();
        IsTopToolbarVisible.OnChanged += HandleSheetViewportMarginsChanged;
        IsSecondTopToolbarVisible.OnChanged += HandleSheetViewportMarginsChanged;
    }

    protected virtual void Unsubscribe() {
        IsTopToolbarVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        IsSecondTopToolbarVisible.OnChanged -= HandleSheetViewportMarginsChanged;
    }

    public virtual void RefreshNextPrevState(bool nextInteractable, bool prevInteractable) { }

    public virtual void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable,
        string backTitle, string forwardTitle, string backTooltip, string forwardTooltip) { }

    public virtual List<IGestureHandler> GetGestureHandlers() { return new List<IGestureHandler>(); }

    //shortcuts
    protected ralveto.Project.Sheet sheetDocument { get { return shared.sheetDoc; } }
    protected SheetFullViewScreen view { get { return shared.view; } }

    public virtual bool Persistent { get { return false; } }
    public virtual bool CloseIssueTrackerWhenEnteringThisMode { get { return false; } }

    public IGetEventedProperty<bool> IsTopToolbarVisible { get { return _IsTopToolbarVisible; } }
    public IGetEventedProperty<bool> IsSecondTopToolbarVisible { get { return _IsSecondTopToolbarVisible; } }
    public IGetEventedProperty<bool> IsBottomToolbarVisible { get { return _IsBottomToolbarVisible; } }
    public IGetEventedProperty<bool> IsCompareControlsCouldBeVisible { get { return _IsCompareControlsCouldBeVisible; } }
    public IGetEventedProperty<bool> IsGesturesActive { get { return _IsGesturesActive; } }
    public IGetEventedProperty<bool> IsViewportsVisible { get { return _IsViewportsVisible; } }
    public IGetEventedProperty<bool> IsLinksVisible { get { return _IsLinksVisible; } }
    public IGetEventedProperty<bool> IsIssuesVisible { get { return _IsIssuesVisible; } }
    public IGetEventedProperty<SheetIssuePins.Mode> IssuesShieldsMode { get { return _IssuesShieldsMode; } }
    public IGetEventedProperty<bool> Is3wayToggleVisible { get { return _Is3wayToggleVisible; } }
    public IGetEventedProperty<bool> IsClusterRadiusSliderVisible { get { return _IsClusterRadiusSliderVisible; } }
    public IGetEventedProperty<bool> IsHalftoneAllowed { get { return _IsHalftoneAllowed; } }
    public IGetEventedProperty<bool> IsShowIssuesIdAllowed { get { return _IsShowIssueIdsAllowed; } }

    /// <summary>
    /// Derives normal-mode visibility from the 3-way filter, and viewports are always visible.
    /// MARKUPS hides links and issue pins and shows only the selected shield. NONE shows links and
    /// pins with all shields, and PINS shows them with only the selected shield.
    /// </summary>
    protected void RefreshVisibilityAsNormalMode(
        MarkupsToggle3Way.FilterMode pyre2dMode,
        out bool isViewportsVisible,
        out bool isLinksVisible,
        out bool isIssuesVisible,
        out SheetIssuePins.Mode isIssuesShieldsMode
    ) {
        bool isMarkupsCollapsed = pyre2dMode != MarkupsToggle3Way.FilterMode.MARKUPS;
        isViewportsVisible = true;
        isLinksVisible = isMarkupsCollapsed;
        isIssuesVisible = isMarkupsCollapsed;
        isIssuesShieldsMode
            = (pyre2dMode == MarkupsToggle3Way.FilterMode.NONE)
            ? SheetIssuePins.Mode.SHOW_ALL
            : SheetIssuePins.Mode.SHOW_ONLY_SELECTED;
    }

    //-------------
    // actions
    //-------------

    public void ZoomInHandler() {
        // While the large marker preview is open, zoom and fit act on the preview instead of the
        // sheet.
        if (view.markerLargePreview.Visible) {
            view.markerLargePreview.ZoomIn();
        } else {
            view.ZoomIn();
        }
    }

    public void ZoomOutHandler() {
        if (view.markerLargePreview.Visible) {
            view.markerLargePreview.ZoomOut();
        } else {
            view.ZoomOut();
        }
    }

    public void FitHandler() {
        if (view.markerLargePreview.Visible) {
            // The preview fits into the screen area left after the mode's margins are applied.
            view.markerLargePreview.Fit(GetFitRect());
        } else {
            view.Fit();
        }
    }

    //--------------
    // Sheet screen margins
    //--------------

    private int bottomViewOffset {
        // The bottom margin is the expander's toolbar height when the bottom toolbar is visible,
        // and 0 otherwise.
        get {
            if (!IsBottomToolbarVisible.Value)
                return 0;
            return MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
        }
    }

    //NOTE: geters should be overriden in inheritted classes
    public virtual int rightViewOffset {
        get { return 0; }
    }
    /// <summary>
    /// A 33 pixel base plus 48 for each visible top toolbar gives 33 with none, 81 with one and 129
    /// with both.
    /// </summary>
    public virtual int topViewOffset {
        get {
            int h = 33;
            if (IsTopToolbarVisible.Value)
                h += 48;
            if (IsSecondTopToolbarVisible.Value)
                h += 48;
            return h;
        }
    }

    public virtual Rect GetFitRect() { return aux.UnityHelpers.GetScreenWithMarginsApplied(GetMargins()); }
    /// <summary>
    /// The left margin is always 0; right, top and bottom come from the offsets above, which
    /// subclasses may override.
    /// </summary>
    public virtual RectOffset GetMargins() { return new RectOffset(0, rightViewOffset, topViewOffset, bottomViewOffset); }

    /// <summary>
    /// Ignores the changed value and recomputes all margins from the current state.
    /// </summary>
    protected void HandleSheetViewportMarginsChanged(bool value) {
        view.SetSheetViewMargins(GetMargins());
    }

    //--------------
    // Shortcuts
    //--------------

    protected IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
    protected Markers2 markers2 { get { return Markers2.Instance; } }
    protected GUIMarkers guiMarkers { get { return IssueTrackerScreen.guiMarkers; } }
    protected GUIMarkersList markersList { get { return IssueTrackerScreen.markersList; } }
    protected ToggleIssueModes issueModes { get { return IssueTrackerScreen.issueModes; } }
    protected settings.Paramerters settings { get { return SettingsService.Instance.CurrentSettings; } }

    public virtual void SetImageRect(Rect rect) {
    }

    public virtual void RefreshMarkupsOnVisibleMarkersChanged() {
    }

    public virtual void Consume(input2.IReusableData inputData) {
    }

    public virtual void Fill(input2.Input2Log log) {
    }

    /// <summary>
    /// Returns false, so the base mode claims no override of the issue tracker switch.
    /// </summary>
    public virtual bool OverrideGoToIssueTrackerMode(ToggleIssueModes.Mode? issueMode) {
        return false;
    }

    /// <summary>
    /// Reports no mode type by default; mode is set to NORMAL only because out parameters must be
    /// assigned.
    /// </summary>
    public virtual bool HasModeType(out SheetOpenData.Mode mode) {
        mode = SheetOpenData.Mode.NORMAL;
        return false;
    }

    public virtual void HandlePermissionsChanged() {
    }

    public virtual void HandleSheetReload() {
    }

    public virtual bool IsOverridingChangeBehaviour() {
        return false;
    }
}
