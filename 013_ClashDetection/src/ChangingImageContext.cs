/*
 * A markup mode that does its work up front: the constructor hands the new image data to the
 * markup context, and Activate raises OnFinish at once. While it is the active mode, every toolbar
 * override and every gesture query returns true, because the two flags are never changed. Undo and
 * redo, attachments, pins and halftone all report unavailable, and selection and paste return
 * null.
 */
using System;
using aux;
using markup;
using markup.create;
using issue;
using UnityEngine;

public class ChangingImageContext : IMarkupMode 
{
    public event Action OnFinish;

    /// <summary>
    /// Never reassigned, so every Override*Clicked method reports the toolbar click as handled.
    /// </summary>
    private bool overrideModesClick = true;
    /// <summary>
    /// Never reassigned, so every gesture method reports the input as consumed.
    /// </summary>
    private bool gesturesConsumed = true;

    public ChangingImageContext (GUICreateIssueMarkup context, ChangeImageLayerData imageData)
    {
        // The image is applied here, before Activate, so the layer is refreshed as soon as the
        // object is built.
        context.SetImageAndRefreshMarkupLayer(imageData);
    }

    public void Activate() 
    {
        // Finishes in the same call that starts the mode. A subscriber must be attached before
        // Activate, or the finish is silently lost.
        if (OnFinish != null) 
            OnFinish();
    }

    public void Close() 
    { 
    }

    /// <summary>
    /// Shares the common false property, so undo and redo stay unavailable for the whole mode.
    /// </summary>
    public IGetEventedProperty<bool> IsUndoRedoAvaliable { get { return TypeHelper.FALSE_PROP; } }

    public bool OverrideArrowModeClicked() { return overrideModesClick; }
    public bool OverrideDeafultModeClicked() { return overrideModesClick; }
    public bool OverrideCancelAllClicked() { return overrideModesClick; }
    public bool OverrideFinishAllClicked() { return overrideModesClick; }
    public bool OverridePinModeClicked() { return overrideModesClick; }
    public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) { return overrideModesClick; }
    public bool OverrideTakeSceneScreenshotClicked() { return overrideModesClick; }
    public bool OverrideTextModeClicked() { return overrideModesClick; }
    public bool OverrideLineModeClicked() { return overrideModesClick; }
    public bool OverrideCalloutModeClicked() { return overrideModesClick; }
    public bool OverrideRectModeClicked() { return overrideModesClick; }
    public bool OverridePenModeClicked() { return overrideModesClick; }
    public bool OverridePolygonModeClicked() { return overrideModesClick; }
    public bool OverridePolylineModeClicked() { return overrideModesClick; }
    public bool OverrideCropModeClicked() { return overrideModesClick; }
    public bool OverrideEllipseModeClicked() { return overrideModesClick; }
    public bool BlockMouseDown(Vector2 mouse) { return gesturesConsumed; }
    public bool Click(Vector2 mouse) { return gesturesConsumed; }
    public bool DoubleClick(Vector2 mouse) { return gesturesConsumed; }
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
    public void FinishDrag() { }
    public bool Hover(Vector2 mouse) { return gesturesConsumed; }
    public bool Press(Vector2 mouse) { return gesturesConsumed; }
    public bool ZoomGesture(Vector2 center, float value) { return gesturesConsumed; }
    public bool Wheel(Vector2 center, float value) { return gesturesConsumed; }
    public bool IsAttachmentOrPhotoTakeAvaliable { get { return false; } }
    public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) { }
    public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos) { }
    public void Tick() { }
    public bool IsPosition3DIssueMode { get { return false; } }
    public bool IsPin2DMode { get { return false; } }
    /// <summary>
    /// The only capability flag here that returns true; markups from other sheets stay allowed.
    /// </summary>
    public bool IsAllowsOtherSheetMarkups { get { return true; } }
    public bool IsAllowsPinChange { get { return false; } }
    public bool IsAllowsHalftone { get { return false; } }
    public void HandlePhotoMode(bool v) { }
    /// <summary>
    /// No markup can be selected in this mode, so callers must handle the null.
    /// </summary>
    public IEditableMarkup GetSelectedMarkup() { return null; }
    public IEditableMarkup PasteMarkup(IRawData clipboardMarkup) { return null; }
    public bool IgnoresProgressScreenStateChange () { return false; }
}
