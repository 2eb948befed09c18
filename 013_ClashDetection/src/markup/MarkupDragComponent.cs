/*
 * Tracks one drag at a time of a markup's handle, turning mouse positions into the markup's local
 * space through the provider. A drag begins with DragStart, which hit-tests for a handle, or with
 * InjectDragStarted, which is given one. Drag then moves the handle for each mouse step, and
 * FinishDrag ends the drag. While a drag runs, the dragged markup and its handle are held in
 * fields, and Drag calls for any other markup are ignored. Subclasses can hook the start and end
 * of a drag.
 */
using UnityEngine;

namespace markup
{
    public partial class MarkupDragComponent<PROVIDER, MP> //MP - markup
        where PROVIDER : IMarkupMouseTransformer
        where MP : class, IDraggableMarkup
    {
        protected PROVIDER manager;

        private HandleData? currentHandle = null;
        private MP currentDraggingMarkup = null;
        private SelectedClickStrategy selectedClickStrategy;

        /// <summary>
        /// A drag is in progress exactly while a markup is held; the handle field alone does not
        /// count.
        /// </summary>
        public bool isDragging { get { return currentDraggingMarkup != null; } }
        /// <summary>
        /// When false, the component never shows or hides the markup's handles.
        /// </summary>
        public bool controlHandlesVisible = true;

        public MarkupDragComponent(PROVIDER manager, SelectedClickStrategy selectedClickStrategy)
        {
            this.manager = manager;
            this.selectedClickStrategy = selectedClickStrategy;
        }

        public bool DragStart(MP markup, Vector2 fromMouse, Vector2 delta)
        {
            // A new start while still dragging closes the earlier drag first, so its mouse-up and
            // end hook still run.
            if (isDragging)
            {
                FinishCurrentDrag();
                Debug.LogWarning("unexpected DragStart call");
            }
            if (markup != null)
            {
                Vector2 localPos = manager.TransformPointToLocal(fromMouse);
                Vector2 offset;
                HandleData? handle = HasHandleUnderMouse(markup, localPos, out offset);
                if (handle != null)
                {
                    // Adding the mouse's offset from the handle makes the first step move the
                    // handle to the mouse plus delta. For example, a handle at screen (100,100), a
                    // mouse at (103,98) and a delta of (2,0) give an offset of (3,-2) and a move
                    // from (100,100) to (105,98).
                    StartDragInternal(markup, handle.Value, delta + offset);
                }
            }
            return isDragging;
        }

        public bool InjectDragStarted(MP markup, HandleData handle, Vector2 delta)
        {
            if (isDragging)
            {
                FinishCurrentDrag();
                Debug.LogWarning("unexpected DragStart call");
            }
            if (markup != null)
                StartDragInternal(markup, handle, delta);
            return isDragging;
        }

        public void Drag(MP markup, Vector2 mouse, Vector2 delta)
        {
            Drag(markup, mouse, delta, true);
        }

        private void StartDragInternal(MP markup, HandleData handle, Vector2 delta)
        {
            currentHandle = handle;
            currentDraggingMarkup = markup;
            // The hook runs after the fields are set, so a subclass already sees isDragging as
            // true.
            StartingDrag(markup);
            Vector2 point = manager.TransformLocalPointToScreen(handle.pos);
            // The first step starts at the handle's own screen position and keeps the handles
            // shown.
            Drag(markup, point, delta, false);
            CursorManager.SetCursor(handle.cursor);
            markup.ShowIfRotationHandler(handle.index.val, handle.pos);
        }

        /// <summary>
        /// The handle of the markup at localPos, and in offset the mouse's distance from it in screen space.
        /// </summary>
        private HandleData? HasHandleUnderMouse(MP markup, Vector2 localPos, out Vector2 offset)
        {
            HandleData? handle = selectedClickStrategy.GetHandleData(markup, localPos);
            offset = handle != null ? manager.TransformLocalDeltaToScreen(localPos - handle.Value.pos) : Vector2.zero;
            return handle;
        }

        /// <summary>
        /// Moves the dragged handle (or the whole markup, for the move handle) from mouse to mouse + delta.
        /// hideHandles: a real mouse move hides the handles until the drag ends; the first step at the start
        /// leaves them.
        /// </summary>
        private void Drag(MP markup, Vector2 mouse, Vector2 delta, bool hideHandles)
        {
            // Mouse steps for a markup other than the one being dragged are dropped.
            if (!isDragging || markup != currentDraggingMarkup || currentHandle == null)
                return;
            Vector2 from = manager.TransformPointToLocal(mouse);
            Vector2 to = manager.TransformPointToLocal(mouse + delta);
            if (currentHandle.Value.index.isMove)
                markup.Move(to - from);
            else
                markup.DragHandle(from, to, currentHandle.Value.index.val);
            if (hideHandles)
                ToggleHandlesVisible(markup, false);
        }

        protected virtual void StartingDrag(MP markup) { }

        /// <summary>
        /// FinishDrag clears only the markup, so this still returns the last dragged handle's index
        /// after the drag ends.
        /// </summary>
        public HandleIndex? DraggingHandleIndex()
        {
            if (currentHandle != null)
            {
                return currentHandle.Value.index;
            }
            return null;
        }

        public void FinishDrag()
        {
            if (!isDragging)
                return;
            FinishCurrentDrag();
        }

        private void FinishCurrentDrag()
        {
            if (isDragging && currentDraggingMarkup != null)
            {
                // Flags the markup's render shape for update before its mouse-up runs and before
                // its handles are shown again.
                currentDraggingMarkup.UpdateRenderShape = true;
                currentDraggingMarkup.OnMouseUp();
                ToggleHandlesVisible(currentDraggingMarkup, true);
                MarkupFinishedDrag(currentDraggingMarkup);
            }
            currentDraggingMarkup = null;
        }

        protected virtual void MarkupFinishedDrag(MP markup) { }

        private void ToggleHandlesVisible(MP markup, bool visible)
        {
            if (controlHandlesVisible)
                markup.ToggleHandlesVisible(visible);
        }
    }
}
