/*
 * Edit mode for the one 2D pin markup passed in at construction. The constructor selects the
 * set-position toolbar button and switches to the sheet layer. It then shows the pin's selection
 * and handles and opens its inspector. Drags always move that pin through a history-saving drag
 * component, and hover and press go through a HoverBuffer that sets the cursor for the pin. Clicks
 * on other markups, double clicks on text markups and the inspector's close button are raised as
 * events for the owner; Close clears those events, finishes any drag, hides the pin and closes the
 * inspector.
 */
using aux;
using issue;
using UnityEngine;
using System;

namespace markup.create
{
    public class Edit2DPinMode : IGestureHandler, IMarkupMode
    {
        private IContext context;
        private IPinMarkup pin;
        /// <summary>
        /// Records position history on finished drags, which fits IsUndoRedoAvaliable being true
        /// here.
        /// </summary>
        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;
        private HoverBuffer hoverBuffer;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.TRUE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => true;

        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => true;
        public bool IsAllowsOtherSheetMarkups => true;

        public bool IsAllowsPinChange => true;

        public bool IsAllowsHalftone => true;

        /// <summary>
        /// Never reassigned; every Override method except OverridePinModeClicked returns this false
        /// value.
        /// </summary>
        private bool overrideModesClick = false;

        public Edit2DPinMode(IContext context, IPinMarkup pin)
        {
            this.pin = pin;
            this.context = context;
            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>(context, context.clickStrategy, false);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
            context.toolbar.SelectToggleBtn(context.toolbar.setPositionMode);
            // The sheet layer is used here, where the crop and markup edit modes switch to the
            // markups layer.
            context.RefreshCurrentLayer(context.sheetLayer);
            pin.ShowSelection = true;
            pin.ToggleHandlesVisible(true);
            // A close handler is passed but HandleDeleteClick is null, unlike EditMarkupsMode,
            // which passes its delete handler.
            pin.CallInspector(context, false, new InspectorOpenData() { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = null });
        }

        public void Activate()
        {
        }

        public void Close()
        {
            // Dropping the subscribers means the closed mode raises nothing further to its owner.
            OnClicked = null;
            OnInspectorClose = null;
            OnTextMarkupDoubleClicked = null;
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            hoverCursorComponent.Close();
            // A drag still in progress is finished before the pin's handles and selection are
            // hidden.
            dragComponent.FinishDrag();
            pin.ToggleHandlesVisible(false);
            pin.ShowSelection = false;
            context.CloseInspector();
        }

        /// <summary>
        /// Only the pin is passed to the hover component; the result tells the HoverBuffer whether
        /// a cursor other than eNONE was set.
        /// </summary>
        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            var cursorType = hoverCursorComponent.GetCursor(this.pin, mouse);
            CursorManager.SetCursor(cursorType);
            return cursorType != CursorManager.CURSOR.eNONE;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Deleting the pin through undo or redo is not handled: an error is logged and the
            // mode keeps the pin.
            if (shape == pin)
            {
                Debug.LogError("not supported");
            }
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        public bool Click(Vector2 mouse)
        {
            // A click on the pin itself raises nothing; whatever else the lookup returns, null
            // included, goes to OnClicked.
            IEditableMarkup markup = MarkupHelper.GetMarkupUnderMouse(context, mouse);
            if (markup != (IEditableMarkup)pin)
            {
                OnClicked?.Invoke(markup);
            }
            // The click is reported as consumed in every case.
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            // The lookup receives the pin as the selected markup, and any text markup it finds is
            // raised through OnTextMarkupDoubleClicked.
            var markup = MarkupHelper.GetTextMarkupUnderMouseFirstSelected(context, pin, mouse);
            if (markup != null)
            {
                OnTextMarkupDoubleClicked?.Invoke(markup);
            }
            return true;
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
            // Drags always target the pin, whatever lies under the mouse, and the drag component's
            // result says whether the gesture is taken.
            return dragComponent.DragStart(pin, fromMouse, delta);
        }

        public void Drag(Vector2 mousefromMouse, Vector2 delta)
        {
            dragComponent.Drag(pin, mousefromMouse, delta);
        }

        public void FinishDrag()
        {
            dragComponent.FinishDrag();
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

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

        public event Action<IEditableMarkup> OnClicked;
        public event Action OnInspectorClose;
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

        /// <summary>
        /// The only Override method here that returns true: pin mode clicks are always overridden
        /// while the pin is edited.
        /// </summary>
        public bool OverridePinModeClicked()
        {
            return true;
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
        /// The pin counts as the selected markup for as long as this mode is open.
        /// </summary>
        public IEditableMarkup GetSelectedMarkup()
        {
            return pin;
        }

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            return null;
        }

        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }

}
