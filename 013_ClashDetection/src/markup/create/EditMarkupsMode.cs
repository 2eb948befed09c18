/*
 * Default mode for selecting, moving and deleting markups on the markups layer. One markup at a
 * time is held in selectedMarkup, and every change of it goes through ChangeSelectedMarkup. That
 * method ends any drag, swaps selection and handles, and reopens the inspector for the new markup.
 * Clicks select what is under the mouse, except 2D pins, which are handed out through
 * On2DPinClicked; double clicks on text markups raise OnTextMarkupDoubleClicked. Drags move the
 * selection through a history-saving drag component and add border scrolling, and deletion from
 * the inspector records history before the markup is removed.
 */
using aux;
using System;
using UnityEngine;
using issue;

namespace markup.create
{
    public class EditMarkupsMode : IGestureHandler, IMarkupMode
    {
        private IContext context;
        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;
        private HoverBuffer hoverBuffer;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.TRUE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => true;

        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsPinChange => true;

        public bool IsAllowsHalftone => true;

        /// <summary>
        /// Never reassigned, so every Override method of this mode returns false.
        /// </summary>
        private bool overrideModesClick = false;

        /// <summary>
        /// Null when nothing is selected; set only through ChangeSelectedMarkup.
        /// </summary>
        public IEditableMarkup selectedMarkup { get; private set; } = null;

        /// <summary>
        /// When shapeToSelect is given, it is selected and its inspector opened at once.
        /// </summary>
        public EditMarkupsMode(IContext context, IEditableMarkup shapeToSelect = null)
        {
            this.context = context;
            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>(context, context.clickStrategy, false);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
            context.toolbar.SelectToggleBtn(context.toolbar.deafultMode);
            context.RefreshCurrentLayer(context.markupsLayer);
            ChangeSelectedMarkup(shapeToSelect);
        }

        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            var cursorType = hoverCursorComponent.GetCursor(this.selectedMarkup, mouse);
            CursorManager.SetCursor(cursorType);
            return cursorType != CursorManager.CURSOR.eNONE;
        }

        public void Activate()
        {
        }

        public void Close()
        {
            // If nothing is selected, ChangeSelectedMarkup(null) does nothing, so the explicit
            // CloseInspector below still closes the inspector in that case.
            OnTextMarkupDoubleClicked = null;
            On2DPinClicked = null;
            hoverCursorComponent.Close();
            dragComponent.FinishDrag();
            ChangeSelectedMarkup(null);
            context.CloseInspector();
        }

        /// <summary>
        /// Does nothing when the markup is already selected, so the inspector is not reopened.
        /// Otherwise a running drag is finished first so it ends on the old markup. The old markup
        /// then loses its selection and handles and the new one gains them. Finally the inspector
        /// is closed and, for a non-null selection, reopened with close and delete handlers.
        /// </summary>
        protected virtual void ChangeSelectedMarkup(IEditableMarkup markup)
        {
            if (selectedMarkup != markup)
            {
                // Always true here; the same value drives both the selection and the handles.
                bool visible = true;
                dragComponent.FinishDrag();
                if (selectedMarkup != null)
                {
                    selectedMarkup.ToggleHandlesVisible(false);
                    selectedMarkup.ShowSelection = false;
                }
                selectedMarkup = markup;
                if (selectedMarkup != null)
                {
                    selectedMarkup.ShowSelection = visible;
                    selectedMarkup.ToggleHandlesVisible(visible);
                }
                context.CloseInspector();
                if (selectedMarkup != null)
                {
                    selectedMarkup.CallInspector(context, false, new InspectorOpenData() { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick });
                }
            }
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Only the selected markup matters; if undo or redo deletes it, the selection is
            // cleared so handles and inspector no longer refer to it.
            if (shape != null && shape == selectedMarkup)
            {
                ChangeSelectedMarkup(null);
            }
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        private void HandleInspectorDeleteClick()
        {
            // Clearing the selection first also closes the inspector; history is then saved while
            // the markup is still in the context, and only after that is it removed.
            var cur = this.selectedMarkup;
            if (cur != null)
            {
                ChangeSelectedMarkup(null);
                MarkupHelper.SaveDeletingMarkupHistory(context, cur);
                context.RemoveMarkup(cur);
            }
        }

        private void HandeInspectorCloseClick()
        {
            ChangeSelectedMarkup(null);
        }

        public bool Click(Vector2 mouse)
        {
            // A 2D pin is not selected but raised through On2DPinClicked; any other result, null
            // included, becomes the selection, so a click that finds nothing deselects.
            IEditableMarkup markup = MarkupHelper.GetMarkupUnderMouse(context, mouse);
            if (markup != null && MarkupHelper.Is2DPin(markup))
            {
                On2DPinClicked?.Invoke(markup);
            }
            else
            {
                ChangeSelectedMarkup(markup);
            }
            // The click is reported as consumed in every case.
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            // The lookup receives the current selection along with the mouse position.
            var markup = MarkupHelper.GetTextMarkupUnderMouseFirstSelected(context, selectedMarkup, mouse);
            if (markup != null)
            {
                OnTextMarkupDoubleClicked?.Invoke(markup);
            }
            return true;
        }

        public IEditableMarkup GetSelectedMarkup() => selectedMarkup;
        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            // Whatever the paste returns, null included, becomes the selection and is also
            // returned to the caller.
            var resulted = context.currentLayer.markups.PasteMarkup(clipboardMarkup);
            ChangeSelectedMarkup(resulted);
            return resulted;
        }

        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        public bool DragStart(Vector2 fromMouse, Vector2 delta)
        {
            // With no selection, null goes to the drag component, whose result decides whether the
            // gesture is taken.
            return dragComponent.DragStart(selectedMarkup, fromMouse, delta);
        }

        public void Drag(Vector2 mousefromMouse, Vector2 delta)
        {
            // Border scrolling runs only with a selection: the scroll is converted from screen to
            // UI units and added to delta, so delta (4, 0) with a UI scroll of (10, 0) reaches the
            // drag component as (14, 0).
            if (selectedMarkup != null)
            {
                Vector2 scroll = context.TryScrollOnScreenBorder(mousefromMouse);
                scroll = UnityHelpers.AdoptScreenToUI(scroll);
                delta += scroll;
            }
            dragComponent.Drag(selectedMarkup, mousefromMouse, delta);
        }

        public void FinishDrag()
        {
            dragComponent.FinishDrag();
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Zoom falls through to Wheel, which returns false, so neither gesture is taken here.
        /// </summary>
        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public void Tick()
        {
        }

        public void HandlePhotoMode(bool v) { }

        public event Action<IEditableMarkup> On2DPinClicked;
        public event Action<IEditableMarkup> OnTextMarkupDoubleClicked;

        public bool OverrideDeafultModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideArrowModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCancelAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePinModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info)
        {
            return overrideModesClick;
        }

        public bool OverrideTakeSceneScreenshotClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideTextModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideLineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCalloutModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideRectModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePenModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolygonModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolylineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCropModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideEllipseModeClicked()
        {
            return overrideModesClick;
        }

        /// <summary>
        /// This mode does not ignore changes to the progress screen state.
        /// </summary>
        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }
}
