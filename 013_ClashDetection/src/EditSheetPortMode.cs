/*
 * Handles gestures while a single sheet viewport markup is being edited. The constructor marks the
 * markup selected, shows its handles and wires up the hover and drag helpers. Close undoes the
 * selection and handle visibility and ends any drag. Clicks are hit-tested only against this
 * markup, in manager-local coordinates. Drags go to the drag component. Hover and press pass
 * through the hover buffer, which calls UpdateHoveringCursor.
 */
using markup;
using markup.create;
using UnityEngine;

public class EditSheetPortMode : IGestureHandler
{
    private CreateSheetPortManager manager;

    private MPViewPort selectedMarkup;

    private HandleData selectedHandle;

    private HoverBuffer hoverBuffer;

    private MarkupDragComponent<CreateSheetPortManager, IEditableMarkup> dragComponent;

    private HoverCursorComponent<CreateSheetPortManager, IEditableMarkup> hoverCursorComponent;

    public EditSheetPortMode(CreateSheetPortManager manager, MPViewPort markupToSelect)
    {
        this.manager = manager;
        selectedMarkup = markupToSelect;
        selectedMarkup.ShowSelection = true;
        selectedMarkup.ToggleHandlesVisible(select: true);
        hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
        // The hover and drag components share one selected-click strategy, so hovering and
        // dragging use the same hit rules.
        ClickStrategy<IEditableMarkup> clickStrategy = new ClickStrategy<IEditableMarkup>(new SelectedClickStrategy());
        hoverCursorComponent = new HoverCursorComponent<CreateSheetPortManager, IEditableMarkup>(manager, clickStrategy, true);
        dragComponent = new MarkupDragComponent<CreateSheetPortManager, IEditableMarkup>(manager, clickStrategy.selectedClickStrategy);
    }

    public void Enter()
    {
    }

    public void Close()
    {
        // Any drag still in progress is finished before the selection visuals are removed.
        FinishDrag();
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        selectedMarkup.ToggleHandlesVisible(select: false);
        selectedMarkup.ShowSelection = false;
        hoverCursorComponent.Close();
    }

    public bool Click(Vector2 mouse)
    {
        // Only the selected markup is tested. A click elsewhere returns false and is not handled
        // here.
        Vector2 p = manager.TransformPointToLocal(mouse);
        return selectedMarkup.IsClicked(p);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        Vector2 p = manager.TransformPointToLocal(mouse);
        return selectedMarkup.IsClicked(p);
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return dragComponent.DragStart(selectedMarkup, fromMouse, delta);
    }

    public void Drag(Vector2 mousefromMouse, Vector2 delta)
    {
        dragComponent.Drag(selectedMarkup, mousefromMouse, delta);
    }

    public void FinishDrag()
    {
        dragComponent.FinishDrag();
    }

    protected bool UpdateHoveringCursor(Vector2 mouse)
    {
        CursorManager.CURSOR cursor = hoverCursorComponent.GetCursor(selectedMarkup, mouse);
        CursorManager.SetCursor(cursor);
        // The result depends on the requested cursor, not on the one applied. CursorManager may
        // still show eNONE when the mouse is off screen.
        if (cursor != 0)
        {
            return true;
        }
        return false;
    }

    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    /// <summary>
    /// Zoom is forwarded to Wheel, so a subclass that overrides Wheel also changes zoom handling.
    /// </summary>
    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool Press(Vector2 mouse)
    {
        return hoverBuffer.Press(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        return hoverBuffer.Hover(mouse);
    }
}
