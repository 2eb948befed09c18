/*
 * Draws a sheet outline and translucent green rectangles for each existing viewport on the sheet,
 * and turns a click or double-click anywhere on it into a jump into the 3D scene. Show scales the
 * sheet to width 1, stores the callbacks and hands the drawing work to the base Refresh. Jump
 * converts the pointer to sheet-local coordinates and asks SheetsHelper for a scene transform,
 * passing it to OnJump only when that succeeds. Init must run before Show or Close, since setting
 * Visible touches the UI container that Init stores.
 */
using System.Collections.Generic;
using markup;
using UnityEngine;
using static ralveto.Project;
using GalnotroNs;

/// <summary>
/// Visualise portals to Scene Design AKA 3d model.
/// Allow to jump by a click.
/// </summary>
public class SheetJumpTo3D : MarkupShapeDrawer5Base<SingleShapeData>, IGestureHandler {
    private SheetJumpTo3DUI ui;

    private System.Action OnCancel;
    private System.Action<SheetsHelper.Transfrom2SceneData> OnJump;

    private Rect sheetRect;
    private Sheet sheetDoc;

    /// <summary>
    /// Divisor for the viewport border width; it stays 1000 until Show replaces it.
    /// </summary>
    private float widthPoints = 1000f;

    [System.NonSerialized]
    bool _visible;
    public override bool Visible {
        get { return _visible; }
        // Enables or disables the base drawer and the UI container (with its cancel button)
        // together.
        set {
            _visible = value;
            base.Visible = _visible;
            ui.container.setEnabled(_visible);
        }
    }

    public void Init(MarkupsViewDecorator.TextureType textureType, SheetJumpTo3DUI ui) {
        Init(textureType);

        this.ui = ui;
        // Cancel only forwards to OnCancel; it does not hide anything by itself.
        ui.cancel.clickCallback += Cancel;
    }

    public List<IGestureHandler> GetGestureHandlers() {
        return new List<IGestureHandler>() { this };
    }

    /// <param name="widthPoints">used to calc ports border width = 1 / widthPoints</param>
    public void Show(System.Action<SheetsHelper.Transfrom2SceneData> OnJump, System.Action OnCancel, Sheet sheetDoc, List<Rect> existingViewPorts, Vector2 sheetSize, IVectorTexureView sheetDrawer, Rect rect, float widthPoints) {

        this.Visible = true;

        this.OnCancel = OnCancel;
        this.OnJump = OnJump;

        this.sheetDoc = sheetDoc;
        // Dividing by the width gives a sheet rect of width 1 and height equal to the aspect
        // ratio, so 2000x1000 becomes 1x0.5. Viewport UVs and stroke widths below are expressed in
        // these units.
        this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);

        this.widthPoints = widthPoints;


        // Markups are added only inside this callback passed to Refresh, not directly in Show.
        System.Action onReady = () => {

            var sheetMarkup = new RectMarkupData(eRectType.RECT, sheetRect.center, sheetRect.size, 0, null);
            sheetMarkup.eOpacity = OpacityTypeEnum.None;
            sheetMarkup.eStrokeType = LineTypeEnum.Type1;
            sheetMarkup.eStrokeColor = ColorTypeEnum.Black;
            // Dividing 4 by the width keeps the outline about four sheet units wide, e.g. 0.002
            // for a sheet 2000 wide.
            sheetMarkup.strokeThickness = 4 / sheetSize.x;
            AddMarkup(sheetMarkup);

            foreach (Rect portUV in existingViewPorts) {
                var rectInScreenSpace = CreatePortByUV(portUV);
                SetColor(rectInScreenSpace);
                AddMarkup(rectInScreenSpace);
            }
        };


        Refresh(onReady, sheetDrawer, rect);
    }


    public void Close() {
        this.Visible = false;

        // Dropping the callbacks makes a later cancel click or jump do nothing until Show sets
        // them again.
        OnCancel = null;
        OnJump = null;
        Clear();
    }

    void Cancel() {
        if (OnCancel != null)
            OnCancel();
    }

    void SetColor(SingleShapeData shape) {
        shape.eOpacity = OpacityTypeEnum.Opacity20;
        shape.eFillColor = ColorTypeEnum.LightGreen;
        shape.eStrokeType = LineTypeEnum.None;

        shape.eStrokeType = LineTypeEnum.Type1;
        // With the default widthPoints of 1000 the border is 0.001 of the sheet width.
        shape.strokeThickness = 1 / widthPoints;
        shape.eStrokeColor = ColorTypeEnum.Green;
    }

    /// <summary>
    /// Maps a viewport UV rect into the normalized sheet space. x is kept because the sheet width
    /// is 1, and y is scaled by the sheet height. For a 2000x1000 sheet, center (0.5,0.5) with size
    /// (0.2,0.4) becomes center (0.5,0.25) with size (0.2,0.2).
    /// </summary>
    RectMarkupData CreatePortByUV(Rect portUV) {

        var center = portUV.center;
        var size = portUV.size;

        center.y *= sheetRect.height;

        size.y *= sheetRect.height;

        var rectInScreenSpace = new RectMarkupData(eRectType.RECT, center, size, 0, null);
        return rectInScreenSpace;
    }

    /// <summary>
    /// Prepare and pass data to scene to change position of camera in scene
    /// </summary>
    void Jump(Vector2 mouse) {

        var mouseWoOffset = TransformPointToLocal(mouse);

        // Rescales y by the image's width/height ratio before the point goes to SheetsHelper. An
        // 800x400 image rect doubles y.
        mouseWoOffset.y *= (float)currentImageRect.width / currentImageRect.height;

        SheetsHelper.Transfrom2SceneData data;
        // If the position can't be mapped to the scene, the click is dropped silently.
        if (SheetsHelper.TransformSheetPosition2Scene(this.sheetDoc, mouseWoOffset, out data)) {

            if (OnJump != null)
                OnJump(data);
        }

    }

    #region Gesture Hanlder

    public virtual bool BlockMouseDown(Vector2 mouse) { return false; }

    public virtual bool ZoomGesture(Vector2 center, float value) { return Wheel(center, value); }
    public virtual bool Wheel(Vector2 center, float value) { return false; }

    /// <summary>
    /// Returning true here and in DoubleClick consumes the gesture even when Jump found no target.
    /// </summary>
    public bool Click(Vector2 mouse) {

        Jump(mouse);

        return true;
    }

    public bool DoubleClick(Vector2 mouse) {

        Jump(mouse);

        return true;
    }

    public bool Press(Vector2 mouse) { return false; }

    /// <summary>
    /// Resets the cursor on every hover and reports the hover as handled.
    /// </summary>
    public bool Hover(Vector2 mouse) {
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);

        return true;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return false; }

    public void Drag(Vector2 mouseFrom, Vector2 delta) { }

    public void FinishDrag() { }

    #endregion
}
