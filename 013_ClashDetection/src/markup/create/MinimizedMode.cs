/*
 * Implements a markup mode that offers no editing. Every capability property reports false, and
 * undo/redo availability is the shared false property. Every Override...Clicked method returns
 * overrideModesClick, and every gesture method with a result returns gesturesConsumed. Both are
 * true and never reassigned, so each button click and gesture is reported as overridden or
 * consumed while nothing else happens. Activate, Close, Tick, the drag methods and the history
 * callbacks do nothing, and selection and paste return null.
 */
using UnityEngine;
using issue;

namespace markup.create
{
    public class MinimizedMode : IMarkupMode, IGestureHandler
    {
        /// <summary>
        /// Returned by every Override...Clicked method, including the image override, whose
        /// TextureInfo argument is ignored.
        /// </summary>
        private bool overrideModesClick = true;
        /// <summary>
        /// Returned by every gesture method that has a result; Drag and FinishDrag have none and do
        /// nothing.
        /// </summary>
        private bool gesturesConsumed = true;

        /// <summary>
        /// Returns a shared property fixed at false, so undo and redo controls stay unavailable in
        /// this mode.
        /// </summary>
        public IGetEventedProperty<bool> IsUndoRedoAvaliable
        {
            get
            {
                return aux.TypeHelper.FALSE_PROP;
            }
        }

        public bool IsAttachmentOrPhotoTakeAvaliable
        {
            get
            {
                return false;
            }
        }

        public bool IsPosition3DIssueMode => false;

        public bool IsPin2DMode
        {
            get
            {
                return false;
            }
        }

        public bool IsAllowsOtherSheetMarkups
        {
            get
            {
                return false;
            }
        }

        public bool IsAllowsPinChange
        {
            get
            {
                return false;
            }
        }

        public bool IsAllowsHalftone
        {
            get
            {
                return false;
            }
        }

        public void Activate()
        {

        }

        public void Close()
        {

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

        /// <summary>
        /// Positions, deltas and zoom or wheel values are ignored; every point and value gets the
        /// same true answer.
        /// </summary>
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

        /// <summary>
        /// Deletions and issue position changes replayed from history are ignored, as is the photo
        /// mode switch.
        /// </summary>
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
        /// No markup is ever selected or pasted in this mode, so callers receive null.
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
        /// Returns false, so progress screen state changes are not ignored in this mode.
        /// </summary>
        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }
}
