/*
 * Runs the sheet align sub-mode, in which the user shifts a compared sheet against the current
 * one. The constructor turns on gestures, puts the presenter into align mode for the linked
 * document, forces the top toolbar hidden, wires the four arrow buttons and the zoom, done and
 * reset buttons, and then shows the align UI. Exit reverses these steps in the opposite order, but
 * it does not touch the gestures flag. Arrow input reaches the presenter through AlignArrow. Done,
 * Reset and drags reported by the presenter are only passed on to listeners of this mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class SheetAlignMode: SheetModeBase
{
    /// <summary>
    /// Pairs one press-and-hold button with a fixed direction vector. It re-raises the button's
    /// parameterless click and pressing callbacks with that vector attached, so a single handler in
    /// the mode can serve all four arrows.
    /// </summary>
    private class ArrowConfig
    {
        public event Action<Vector2> OnClick;
        public event Action<Vector2> OnPressing;

        public ContiniousButton arrow;
        public Vector2 dir;

        public ArrowConfig(ContiniousButton area, Vector2 dir, KeyCode hotkey)
        {
            arrow = area;
            this.dir = dir;
            // The hotkey is stored on the button itself, so the keyboard arrow goes through the
            // same click and pressing paths as the pointer.
            arrow.hotkey = hotkey;
        }

        /// <summary>
        /// Both handlers are removed before they may be added again, so calling this twice with
        /// true still leaves one subscription and a click never nudges twice. Calling it with false
        /// only detaches them.
        /// </summary>
        public void ToggleActive(bool active)
        {
            arrow.SetPressActive(active);
            arrow.OnClick -= Arrow_OnClick;
            arrow.OnPressing -= Arrow_OnPressing;

            if (active)
            {
                arrow.OnClick += Arrow_OnClick;
                arrow.OnPressing += Arrow_OnPressing;
            }
        }

        private void Arrow_OnClick()
        {
            OnClick?.Invoke(dir);
        }

        private void Arrow_OnPressing()
        {
            OnPressing?.Invoke(dir);
        }
    }

    public event Action<Vector2> OnDragDuringCompareAlign;
    /// <summary>
    /// OnDone and OnReset are plain public delegate fields rather than events, so any holder can
    /// overwrite them as well as add to them.
    /// </summary>
    public Action OnDone;
    public Action OnReset;

    private ISheetView sheetView;
    private AlignToCompareUI ui;
    private List<ArrowConfig> arrows = new List<ArrowConfig>();

    public SheetAlignMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView)
        : base(shared)
    {
        // With a null view the constructor returns before any setup, which leaves ui unset, no
        // arrows, no subscriptions and the container hidden.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        this.sheetView = sheetView;
        ui = shared.view.alignToCompareUI;
        _IsGesturesActive.Value = true;
        shared.view.presenter.ToggleAlignModeForLinkedDocumment(true);
        aux.Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        InitArrows();
        Subscribe();
        Visible = true;
    }

    public override List<IGestureHandler> GetGestureHandlers()
    {
        // Only the UI's gui blockers take part in gesture handling while this mode is active.
        return new List<IGestureHandler> {ui.guiBlockers};
    }

    public override void Exit()
    {
        Visible = false;
        Unsubscribe();
        ReleaseArrows();
        aux.Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        shared.view.presenter.ToggleAlignModeForLinkedDocumment(false);
    }

    public override bool CanCreateIssueFromThisMode => false;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    protected override void Subscribe()
    {
        base.Subscribe();
        ui.zoomIn.clickCallback += ZoomInClick;
        ui.zoomOut.clickCallback += ZoomOutClick;
        ui.zoomFit.clickCallback += ZoomFitClick;

        ui.done.clickCallback += Done_clickCallback;
        ui.reset.clickCallback += Reset_clickCallback;
        shared.view.presenter.OnDragDuringCompareAlign += DragDuringCompareAlign;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        ui.zoomIn.clickCallback -= ZoomInClick;
        ui.zoomOut.clickCallback -= ZoomOutClick;
        ui.zoomFit.clickCallback -= ZoomFitClick;

        ui.done.clickCallback -= Done_clickCallback;
        ui.reset.clickCallback -= Reset_clickCallback;
        shared.view.presenter.OnDragDuringCompareAlign -= DragDuringCompareAlign;
    }

    private void InitArrows()
    {
        // Up is (0,-1) and down is (0,+1). These vectors reach AlignArrow unchanged on a click and
        // scaled while the button is held.
        arrows.Add(new ArrowConfig(ui.arrowUp, new Vector2(0, -1), KeyCode.UpArrow));
        arrows.Add(new ArrowConfig(ui.arrowDown, new Vector2(0, +1), KeyCode.DownArrow));
        arrows.Add(new ArrowConfig(ui.arrowLeft, new Vector2(-1, 0), KeyCode.LeftArrow));
        arrows.Add(new ArrowConfig(ui.arrowRight, new Vector2(+1, 0), KeyCode.RightArrow));

        // Each config is subscribed to this mode's handlers before it is activated, so the first
        // button event already finds a listener.
        arrows.ForEach(a =>
                        {
                            a.OnClick += HandleArrowClick;
                            a.OnPressing += HandleArrowPressing;
                            a.ToggleActive(true);
                        });
    }

    /// <summary>
    /// Deactivating detaches each config from its button. Clearing the list then drops the configs,
    /// so a later InitArrows starts again from four fresh entries instead of eight.
    /// </summary>
    private void ReleaseArrows()
    {
        arrows.ForEach(a =>
                        {
                            a.ToggleActive(false);
                        });
        arrows.Clear();
    }

    /// <summary>
    /// Reads container.enabled but writes through setEnabled.
    /// </summary>
    private bool Visible
    {
        get => ui.container.enabled;
        set => ui.container.setEnabled(value);
    }

    void HandleArrowPressing(Vector2 dir)
    {
        // The nudge scales with frame time, so for each OnPressing call it is 35 units per second.
        // For example, at deltaTime 0.02 one call moves dir * 0.7.
        shared.view.presenter.AlignArrow(dir * Time.deltaTime * 35);
    }

    void HandleArrowClick(Vector2 dir)
    {
        // A single click moves by exactly one unit along dir, independent of frame time.
        shared.view.presenter.AlignArrow(dir);
    }

    /// <summary>
    /// The value is not changed here; listeners receive the same vector the presenter reported.
    /// </summary>
    private void DragDuringCompareAlign(Vector2 val)
    {
        OnDragDuringCompareAlign?.Invoke(val);
    }

    private void Reset_clickCallback()
    {
        OnReset?.Invoke();
    }

    private void Done_clickCallback()
    {
        OnDone?.Invoke();
    }

    void ZoomInClick()
    {
        sheetView.ZoomIn();
    }

    void ZoomOutClick()
    {
        sheetView.ZoomOut();
    }

    void ZoomFitClick()
    {
        sheetView.Fit();
    }
}
