/*
 * Lets the user place a viewport rectangle on a sheet and check it against the sheet's other
 * viewports. Show stores the callbacks and passes a setup callback to Refresh; that callback
 * builds the sheet frame, the existing ports and the editable current port. Gestures go to
 * EditSheetPortMode. Each Update in which the port's render shape changed reruns
 * CheckIntersections, which clamps the port to the sheet, colours overlapped ports red and
 * disables Done. Sheet space has a width of 1 and a height equal to the aspect ratio, and
 * conversions to and from UV scale y by that height.
 */
using System;
using UnityEngine;
using markup;
using System.Collections.Generic;
using aux;
using GalnotroNs;

public class CreateSheetPortManager : MarkupsShapeDrawer5WithUI<IEditableMarkup>, IGestureHandler {
    /// <summary>
    /// Maps each opacity step to a 0 to 1 alpha in tenths, for example Opacity30 to 0.3.
    /// </summary>
    public static Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>() {
        {OpacityTypeEnum.None, 0.0f},
        {OpacityTypeEnum.Opacity10, 0.1f},
        {OpacityTypeEnum.Opacity20, 0.2f},
        {OpacityTypeEnum.Opacity30, 0.3f},
        {OpacityTypeEnum.Opacity40, 0.4f},
        {OpacityTypeEnum.Opacity50, 0.5f},
        {OpacityTypeEnum.Opacity60, 0.6f},
        {OpacityTypeEnum.Opacity70, 0.7f},
        {OpacityTypeEnum.Opacity80, 0.8f},
        {OpacityTypeEnum.Opacity90, 0.9f},
        {OpacityTypeEnum.Opacity100, 1.0f}
    };

    /// <summary>
    /// Markups for the viewports that already exist, rebuilt on each Show and tested for overlap in
    /// CheckIntersections.
    /// </summary>
    [NonSerialized] List<markup.create.MPRect> otherPorts = new List<markup.create.MPRect>();

    CreateSheetPortUI ui;
    /// <summary>
    /// The viewport being edited, in sheet space. It is only assigned inside the Refresh callback
    /// in Show.
    /// </summary>
    [NonSerialized] markup.create.MPViewPort currentPortBounds;
    EditSheetPortMode currentMode;
    System.Action<Rect> OnDone;
    System.Action OnCancel;
    System.Action OnRemoveAll;
    /// <summary>
    /// Sheet bounds normalized to width 1. For a 1000 by 500 sheet this is (0, 0, 1, 0.5).
    /// </summary>
    Rect sheetRect;
    /// <summary>
    /// True while the current port overlaps any existing port. It drives the caption and keeps Done
    /// passive.
    /// </summary>
    bool hasIntersection;
    [NonSerialized]bool _visible;


    /// <summary>
    /// Setting this also pushes the value to the base drawer and enables or disables the UI
    /// container, so ui must be set by Init first.
    /// </summary>
    public override bool Visible
    {
        get
        {
            return _visible;
        }
        set
        {
            _visible = value;
            base.Visible = _visible;

            this.ui.container.setEnabled(_visible);
        }
    }
    
    #region ui
    /// <summary>
    /// Must run before Show or Visible, because both use ui. The button callbacks are wired here,
    /// once per call.
    /// </summary>
    public void Init(MarkupsViewDecorator.TextureType textureType, CreateSheetPortUI ui)
    {
        Init(textureType);
        this.ui = ui;

        ui.done.clickCallback += Done_clickCallback;
        ui.cancel.clickCallback += Cancel_clickCallback;
        ui.removeAll.clickCallback += RemoveAll_clickCallback;
    }
    #endregion

    #region external api
    public void Show(System.Action<Rect> OnDone, System.Action OnCancel, System.Action OnRemoveAll, Rect viewUVRect, List<Rect> existingViewPorts, Vector2 sheetSize, IVectorTexureView sheetDrawer, Rect rect, float widthPoints)
    {
        Visible = true;

        this.OnDone = OnDone;
        this.OnCancel = OnCancel;
        this.OnRemoveAll = OnRemoveAll;
        // Dividing by sheetSize.x normalizes the width to 1. For example 2000 by 1000 gives a size
        // of (1, 0.5).
        this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
        this.widthPoints = widthPoints;
        this.hasIntersection = false;

        Refresh(()=>
        {
            // Remove-all stays passive when there are no existing viewports to remove.
            ui.removeAll.Passive = existingViewPorts.Count == 0;
            UpdateCaption();

            // Created with unit data and placed from viewUVRect on the next line, so its starting
            // data does not matter.
            currentPortBounds = new markup.create.MPViewPort(new ViewportMarkupData(Vector2.zero, Vector2.one), GetAuxData());
            SetPortByUV(currentPortBounds, viewUVRect);
            currentPortBounds.eOpacity = OpacityTypeEnum.Opacity20;
            currentPortBounds.eStrokeType = LineTypeEnum.None;
            currentPortBounds.eFillColor = ColorTypeEnum.LightGreen;

            var sheetboundsRect = new markup.create.MPRect(new RectMarkupData(eRectType.RECT, sheetRect.center, sheetRect.size, 0f), GetAuxData());
            sheetboundsRect.eOpacity = OpacityTypeEnum.None;
            sheetboundsRect.eStrokeType = LineTypeEnum.Type1;
            sheetboundsRect.eStrokeColor = ColorTypeEnum.Black;
            // A 4-unit border at the sheet's own scale. With sheetSize.x of 1000 the stroke is
            // 0.004 in normalized space.
            sheetboundsRect.strokeThickness = 4f / sheetSize.x;
            AddMarkup(sheetboundsRect);

            otherPorts = new List<markup.create.MPRect>();
            foreach (var existing in existingViewPorts)
            {
                markup.create.MPRect existingRect = CreatePortByUV(existing);
                SetColor(existingRect, false);
                existingRect.eStrokeType = LineTypeEnum.None;
                AddMarkup(existingRect);
                otherPorts.Add(existingRect);
            }

            // The edit mode is bound to currentPortBounds, and the gesture methods forward to it.
            currentMode = new EditSheetPortMode(this, currentPortBounds);

            markups.Add(currentPortBounds);
            // Runs the first check, so a starting port that lies off the sheet or over others is
            // corrected and coloured before any input.
            CheckIntersections();
        }, sheetDrawer, rect);
    }

    /// <summary>
    /// Only raises the callback; hiding and clearing are left to whoever handles OnCancel, for
    /// example through Close.
    /// </summary>
    public void Cancel()
    {
        if (OnCancel != null)
            OnCancel();
    }

    public List<IGestureHandler> GetGestureHandlers() 
    {
        return new List<IGestureHandler>() { this };
    }

    public void Close()
    {
        // Hides first, then drops the done and cancel callbacks, then clears markups and closes
        // the edit mode.
        Visible = false;
        OnDone = null;
        OnCancel = null;
        Clear();
    }
    #endregion


    /// <summary>
    /// Passes the port area in UV to the done callback
    /// </summary>
    private void Done_clickCallback()
    {
        if (OnDone != null)
            OnDone(GetPortUV(currentPortBounds));
    }

    private void Cancel_clickCallback()
    {
        Cancel();
    }

    private void RemoveAll_clickCallback()
    {
        // OnRemoveAll runs only when the user confirms; declining does nothing.
        System.Action<bool> OnConfirmation = (bool remove) => 
        {
            if (remove)
            {
                if (OnRemoveAll != null)
                    OnRemoveAll();
            }
        };
        Trace.Confirmation("Are you sure you want to remove all existing overlays?", UserText.Yes, UserText.No, OnConfirmation);
    }

    /// <summary>
    /// Clamps the port to the sheet, then tests it against each existing port. For a 1 by 0.5
    /// sheet, a port spanning x 0.8 to 1.2 is PARTIAL and is cut back to 0.8 to 1.0. A FULL_OVERLAY
    /// port is left unchanged.
    /// </summary>
    private void CheckIntersections()
    {
        var previous = hasIntersection;
        eRectIntersection scheetBoundsCheck = ClampRect_A_by_B(
            new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size),
            sheetRect,
            out var checkIntersect);

        // A port entirely outside the sheet, or holding all of it, is reset to cover the whole sheet.
        if (scheetBoundsCheck == eRectIntersection.EMPTY || scheetBoundsCheck == eRectIntersection.INSIDE)
        {
            currentPortBounds.SetPosition(sheetRect.center, sheetRect.size);
        }
        else if (scheetBoundsCheck == eRectIntersection.PARTIAL)
        {
            currentPortBounds.SetPosition(checkIntersect.center, checkIntersect.size);
        }

        hasIntersection = false;

        //check overlap on other
        var checkRect = new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size);
        for (var i = 0; i < otherPorts.Count; i++)
        {
            var shape = otherPorts[i];
            var shapeRect = new Rect(shape.Position - shape.Size * 0.5f, shape.Size);

            // Unity's Rect.Overlaps uses strict comparisons, so ports that only share an edge do
            // not count as overlapping.
            var currentOverlaps = checkRect.Overlaps(shapeRect);
            SetColor(shape, currentOverlaps);

            hasIntersection |= currentOverlaps;
        }

        // The caption is refreshed only when the overlap state flips.
        if (previous != hasIntersection)
            UpdateCaption();

        // Done stays passive while any overlap remains, so an overlapping port cannot be
        // confirmed.
        this.ui.done.Passive = hasIntersection;
    }

    protected override void Update()
    {
        if (!Visible)
            return;

        // Rechecks only when the port's render shape changed, and does so before base.Update.
        if (currentPortBounds.renderShapeChanged && currentPortBounds.UpdateRenderShape)
            CheckIntersections();

        base.Update();
    }

    private void UpdateCaption()
    {
        ui.labelWarning.setEnabled(hasIntersection);
        ui.labelInstruction.setEnabled(!hasIntersection);
    }

    /// <summary>
    /// Overlapping ports get a red 50% fill and a red stroke; the others get a light green 20% fill
    /// and stroke. The stroke is 1/widthPoints thick, for example 0.01 at 100 points.
    /// </summary>
    private void SetColor(markup.create.MPRect shape, bool intersection)
    {
        if (intersection)
        {
            shape.eOpacity = OpacityTypeEnum.Opacity50;
            shape.eFillColor = ColorTypeEnum.Red;

            shape.eStrokeType = LineTypeEnum.Type1;
            shape.strokeThickness = 1f / widthPoints;
            shape.eStrokeColor = ColorTypeEnum.Red;
        }
        else
        {
            shape.eOpacity = OpacityTypeEnum.Opacity20;
            shape.eFillColor = ColorTypeEnum.LightGreen;
            shape.eStrokeType = LineTypeEnum.None;

            shape.eStrokeType = LineTypeEnum.Type1;
            shape.strokeThickness = 1f / widthPoints;
            shape.eStrokeColor = ColorTypeEnum.LightGreen;
        }
    }


    /// <summary>
    /// Draws the selection in LateUpdate, after the Update pass has moved or clamped the port that
    /// frame.
    /// </summary>
    void LateUpdate()
    {
        if (Visible)
        {
            DrawSelection(markups);
        }
    }

    public override void Clear()
    {
        // The edit mode is closed before the base clears its markups.
        CancelCurrentMode();
        base.Clear();
    }

    private void CancelCurrentMode()
    {
        if (currentMode != null)
        {
            currentMode.Close();
            currentMode = null;
        }
    }

    #region utils
    /// <summary>
    /// Converts the port to UV. x is unchanged because the sheet width is 1, and y is divided by
    /// the sheet height. At height 0.5, center (0.5, 0.25) and size (0.2, 0.1) give a Rect at (0.4,
    /// 0.4) with size (0.2, 0.2).
    /// </summary>
    private Rect GetPortUV(markup.create.MPViewPort vport)
    {
        var pos = vport.center - vport.size * 0.5f;
        var size = vport.size;
        pos.y /= sheetRect.height;
        size.y /= sheetRect.height;

        return new Rect(pos, size);
    }

    /// <summary>
    /// The inverse of GetPortUV, working from the UV center. y is multiplied by the sheet height.
    /// </summary>
    private void SetPortByUV(markup.create.MPViewPort vport, Rect portUV)
    {
        var center = portUV.center;
        var size = portUV.size;
        center.y *= sheetRect.height;
        size.y *= sheetRect.height;

        vport.SetPosition(center, size);
    }

    /// <summary>
    /// The same UV to sheet conversion as SetPortByUV, but it builds a new unrotated rect markup
    /// instead.
    /// </summary>
    private markup.create.MPRect CreatePortByUV(Rect portUV)
    {
        var center = portUV.center;
        var size = portUV.size;
        center.y *= sheetRect.height;
        size.y *= sheetRect.height;

        var rect = new markup.create.MPRect(new RectMarkupData(eRectType.RECT, center, size, 0f), GetAuxData());
        return rect;
    }


    /// <summary>
    /// How rect A lies against rect B: fully outside, partly inside, fully inside, or holding
    /// all of B (INSIDE: B lies inside A).
    /// </summary>
    public enum eRectIntersection
    {
        EMPTY = 0,
        PARTIAL,
        FULL_OVERLAY,
        INSIDE
    }

    /// <summary>
    /// Inter starts as a copy of A and changes only in the PARTIAL case. The tests use strict
    /// comparisons, so rects that touch at an edge are not EMPTY. A equal to B returns
    /// FULL_OVERLAY, because that test runs before INSIDE.
    /// </summary>
    public static eRectIntersection ClampRect_A_by_B(Rect A, Rect B, out Rect Inter)
    {
        Inter = new Rect(A);
        if (A.xMax < B.xMin)
            return eRectIntersection.EMPTY;
        if (A.xMin > B.xMax)
            return eRectIntersection.EMPTY;
        if (A.yMax < B.yMin)
            return eRectIntersection.EMPTY;
        if (A.yMin > B.yMax)
            return eRectIntersection.EMPTY;

        if (B.xMax >= A.xMax && B.yMax >= A.yMax &&
            B.xMin <= A.xMin && B.yMin <= A.yMin)
            return eRectIntersection.FULL_OVERLAY;

        if (A.xMax >= B.xMax && A.yMax >= B.yMax &&
            A.xMin <= B.xMin && A.yMin <= B.yMin)
            return eRectIntersection.INSIDE;

        // Clips Inter to the shared area of A and B, for example A from x 0.5 to 1.5 with B from 0
        // to 1 gives x 0.5 to 1.
        Inter.xMax = Mathf.Min(A.xMax, B.xMax);
        Inter.yMax = Mathf.Min(A.yMax, B.yMax);
        Inter.xMin = Mathf.Max(A.xMin, B.xMin);
        Inter.yMin = Mathf.Max(A.yMin, B.yMin);

        return eRectIntersection.PARTIAL;
    }
    #endregion

    #region gestures
    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        // Never claims mouse-down, so other handlers still see it.
        return false;
    }

    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        // Zoom uses the Wheel decision, so one override of Wheel covers both.
        return Wheel(center, value);
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        // Returns false while hidden or with no edit mode, which lets other handlers take the
        // click.
        if (!Visible || currentMode == null)
            return false;

        return currentMode.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        if (!Visible || currentMode == null)
            return false;

        return currentMode.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse)
    {
        if (!Visible || currentMode == null)
            return false;

        return currentMode.Press(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        if (!Visible || currentMode == null)
            return false;
        return currentMode.Hover(mouse);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        if (!Visible || currentMode == null)
            return false;

        return currentMode.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (!Visible || currentMode == null)
            return;

        currentMode.Drag(mouseFrom, delta);
    }

    public void FinishDrag()
    {
        if (!Visible || currentMode == null)
            return;

        currentMode.FinishDrag();
    }
    #endregion
}
