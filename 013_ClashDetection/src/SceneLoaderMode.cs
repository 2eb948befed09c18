/*
 * A markup mode whose only work is loading the 3D scene. Activate requests the load, and
 * HandleLoaded raises OnFinish with true only when the state is Loaded. While the mode is active,
 * every Override method returns true, and every gesture method that returns a value returns true.
 * Every capability property is false, and selection and paste give null. Close drops the OnFinish
 * subscribers, so a load that completes afterwards reports to no one.
 */
using System;
using UnityEngine;
using aux;
using iGUI;
using issue;
using markup;
using markup.create;

public class SceneLoaderMode : IMarkupMode, IGestureHandler
{
    public event System.Action<bool> OnFinish;

    /// <summary>
    /// No undo, attachments, pins, other-sheet markups or halftone while loading.
    /// </summary>
    public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.FALSE_PROP;
    public bool IsAttachmentOrPhotoTakeAvaliable => false;
    public bool IsPosition3DIssueMode => false;
    public bool IsPin2DMode => false;
    public bool IsAllowsOtherSheetMarkups => false;
    public bool IsAllowsPinChange => false;
    public bool IsAllowsHalftone => false;

    /// <summary>
    /// Neither flag is changed anywhere in this class, so every override and every gesture reports
    /// true.
    /// </summary>
    private bool overrideModesClick = true;
    private bool gesturesConsumed = true;

    public void Activate()
    {
        Scene3DHelper.LoadTheSceneIfNotLoaded(HandleLoaded, false);
    }

    public void Close()
    {
        // Clearing the event means HandleLoaded's null check skips the callback after Close.
        this.OnFinish = null;
    }

    private void HandleLoaded(SceneLoader.StateEnum state)
    {
        // Any state other than Loaded is reported as false.
        if (this.OnFinish != null) this.OnFinish(state == SceneLoader.StateEnum.Loaded);
    }

    public bool OverrideArrowModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideDeafultModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideCancelAllClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideFinishAllClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverridePinModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info)
    {
        return this.overrideModesClick;
    }

    public bool OverrideTakeSceneScreenshotClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideTextModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideLineModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideCalloutModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideRectModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverridePenModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverridePolygonModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverridePolylineModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideCropModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool OverrideEllipseModeClicked()
    {
        return this.overrideModesClick;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return this.gesturesConsumed;
    }

    public bool Click(Vector2 mouse)
    {
        return this.gesturesConsumed;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return this.gesturesConsumed;
    }

    /// <summary>
    /// Drag and FinishDrag have no return value and do nothing.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return this.gesturesConsumed;
    }

    public void FinishDrag()
    {
    }

    public bool Hover(Vector2 mouse)
    {
        return this.gesturesConsumed;
    }

    public bool Press(Vector2 mouse)
    {
        return this.gesturesConsumed;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return this.gesturesConsumed;
    }

    public bool Wheel(Vector2 center, float value)
    {
        return this.gesturesConsumed;
    }

    public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
    {
    }

    public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
    {
    }

    public void Tick()
    {
    }

    public void HandlePhotoMode(bool v)
    {
    }

    /// <summary>
    /// There is never a selection, and pasting creates nothing.
    /// </summary>
    public IEditableMarkup GetSelectedMarkup()
    {
        return null;
    }

    public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
    {
        return null;
    }

    /// <summary>
    /// Returns true.
    /// </summary>
    public bool IgnoresProgressScreenStateChange()
    {
        return true;
    }
}
