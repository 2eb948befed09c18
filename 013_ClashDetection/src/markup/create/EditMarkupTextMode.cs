/*
 * Runs while a markup's text is edited through a MarkupEditText control. The constructor shows the
 * control with the shape's current text, a handler for submitted text and CallFinish as the other
 * callback. On submit, the shape's position data is saved and the text assigned. A history entry
 * is stored if the position or the text changed. Both paths end by raising OnFinish for the owner.
 * While active, every bool gesture method and every Override method returns true.
 */
using issue;
using UnityEngine;
using aux;

namespace markup.create
{
    public class EditMarkupTextMode : IMarkupMode, IGestureHandler
    {
        private MarkupEditText guiEditText;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.FALSE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => false;

        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;

        public bool IsAllowsPinChange => false;

        public bool IsAllowsHalftone => true;

        public event System.Action OnFinish;

        /// <summary>
        /// Neither flag is ever changed, so every answer below that uses them is true.
        /// </summary>
        private bool overrideModesClick = true;
        private bool gesturesConsumed = true;

        public EditMarkupTextMode(IContext context, MarkupEditText guiEditText, IEditableMarkup shape)
        {
            this.guiEditText = guiEditText;
            // Runs when the control reports a new text for the shape.
            System.Action<string> handleTextChanged = (str) =>
            {
                // Position data is saved before the text is assigned, so GetChangePositionData
                // measures against the state before the edit.
                shape.SavePositionData();
                string old = shape.text;
                shape.text = str;
                var changes = shape.GetChangePositionData();
                // Null means the shape gives no position data; a text history entry is still stored when
                // the text changed, with empty positions, which undo and redo leave alone.
                if (changes != null || old != str)
                {
                    // The entry holds both the old and the new text along with the position
                    // changes.
                    MarkupHelper.SaveMarkupTextHistory(context, shape, changes ?? new MarkupChangePositionData(null, null), old, str);
                }
                // OnFinish is raised whether or not anything was recorded, as when the same text
                // is submitted again.
                CallFinish();
            };
            // CallFinish is also passed as the second callback, so that path raises OnFinish
            // without any text change or history.
            guiEditText.Show(shape.text, handleTextChanged, CallFinish);
        }
        private void CallFinish()
        {
            OnFinish?.Invoke();
        }

        public void Activate()
        {
        }

        public void Close()
        {
            // Closes the control from outside when the mode is closed.
            guiEditText.ForceClose();
        }

        public bool OverrideArrowModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideDeafultModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCancelAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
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

        public bool BlockMouseDown(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool Click(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        /// <summary>
        /// Drag and FinishDrag do nothing, since DragStart already consumed the gesture.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return gesturesConsumed;
        }

        public void FinishDrag()
        {
        }

        public bool Hover(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool Press(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return gesturesConsumed;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return gesturesConsumed;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? issuePosition3D)
        {
        }

        public void Tick()
        {
        }

        public void HandlePhotoMode(bool v) { }

        /// <summary>
        /// No selection or pasting is offered while text is being edited.
        /// </summary>
        public IEditableMarkup GetSelectedMarkup() => null;
        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup) => null;
        public bool IgnoresProgressScreenStateChange() => false;
    }

}
