/*
 * Lets the user place a 3D issue pin (the bubble) in the scene and reports where it ended up
 * through events. The constructor picks a start position, replaces it with the screen-center spot
 * when it lies off screen, then subscribes to the UI and shows everything. The bubble can be moved
 * by drag, double click, mouse wheel, distance slider, the camera-position toggle and history
 * replay. Every move goes through SetBubblePosition, which also updates the shared result when the
 * move counts as a change. Tick rescales the bubble collider and re-centers the slider on the
 * current distance. Each mode-switch override and the close button hand the accumulated result to
 * their event, and Close must be called to remove the UI callbacks.
 */
using aux;
using iGUI;
using System;
using System.Linq;
using UnityEngine;

namespace markup.create
{
    public class Position3DIssueMode : IMarkupMode, IGestureHandler
    {
        /// <summary>
        /// Start input. A null pos makes the bubble start at the screen-center spot and counts as a
        /// change; a given pos keeps IsChangedPos unless that pos is off screen.
        /// </summary>
        public struct OpenData
        {
            public bool IsChangedPos;
            public Vector3? pos;
            public bool IsShowPinOnSheenshot;
        }

        /// <summary>
        /// State handed to every transition event and to OnDone. posTo follows the bubble on each
        /// counted move, IsChangedPos turns true on the first such move, and IsShowPinOnSheenshot
        /// mirrors the screenshot toggle.
        /// </summary>
        public struct ResultData
        {
            public Vector3 posTo;
            public bool IsChangedPos;
            public bool IsShowPinOnSheenshot;
        }
        
        /// <summary>
        /// Fixed capability flags: undo/redo is always reported available, while halftone and other
        /// sheet markups are disallowed in this mode.
        /// </summary>
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelper.TRUE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => true;

        public bool IsPosition3DIssueMode => true;

        public bool IsPin2DMode => false;

        public bool IsAllowsOtherSheetMarkups => false;

        public bool IsAllowsPinChange => true;

        public bool IsAllowsHalftone => false;

        /// <summary>
        /// Each transition event gets the current result so the next mode can carry the pin on;
        /// each is raised only by its matching Override...Clicked method.
        /// </summary>
        public event Action<ResultData> OnTransitionToDefaultMode;
        public event Action<ResultData> OnTransitionToArrowMode;
        public event Action<ResultData> OnTransitionToFinishAll;
        public event Action<ResultData, issue.TextureInfo> OnTransitionToChangingImage;
        public event Action<ResultData> OnTransitionToTakeSceneScreenshot;
        public event Action<ResultData> OnTransitionToTextMode;
        public event Action<ResultData> OnTransitionToLineMode;
        public event Action<ResultData> OnTransitionToCalloutMode;
        public event Action<ResultData> OnTransitionToRectMode;
        public event Action<ResultData> OnTransitionToEllipseMode;
        public event Action<ResultData> OnTransitionToPenMode;
        public event Action<ResultData> OnTransitionToPolygonMode;
        public event Action<ResultData> OnTransitionToPolylineMode;
        public event Action<ResultData> OnTransitionToCropMode;
        public event Action<ResultData> OnDone;

        private GUIPosition3DIssue ui;
        private Camera mainCamera;
        private Transform cameraTransform;
        /// <summary>
        /// Drives HandleVisibleChanged; the slider handler, Wheel and Tick do nothing while it is
        /// false.
        /// </summary>
        private EventedProperty<bool> IsVisible = new EventedProperty<bool>();
        /// <summary>
        /// Used as the fallback ray distance when placing by screen point, as the wheel step
        /// multiplier, and as the distance beyond which the bubble collider is enlarged.
        /// </summary>
        public const float startingDistanceFeet = 10;
        /// <summary>
        /// Returned by the transition overrides and never reassigned here, so they all report true.
        /// </summary>
        private bool overrideModesClick = true;
        /// <summary>
        /// The slider spans the current distance plus or minus this value, with the lower end
        /// clamped at 0.
        /// </summary>
        private const float sliderHalfRange = 10;
        /// <summary>
        /// Passed only by the screen-center placement; placement by screen point passes -1 in its
        /// place.
        /// </summary>
        private const float maxIssueStartingPosition = 70;
        /// <summary>
        /// Set between drag start and drag finish of the slider or the bubble; Tick skips slider
        /// re-centering and collider scaling respectively while they are set.
        /// </summary>
        private bool draggingSlider = false;
        private bool draggingBubble = false;
        private ResultData result;
        /// <summary>
        /// Set together with its timestamp by Wheel and cleared by Tick once more than one second
        /// has passed.
        /// </summary>
        private bool wasWheelDrag;
        private DateTime lastWheelDragTime;
        private BubbleHolder bubble;

        public Position3DIssueMode(IContext context, BubbleHolder bubble, GUIPosition3DIssue ui, OpenData opendata)
        {
            this.ui = ui;
            this.bubble = bubble;
            mainCamera = UnityHelpers.Camera3d;
            cameraTransform = mainCamera.transform;
            context.RefreshCurrentLayer(null);
            context.toolbar.SelectToggleBtn(context.toolbar.setPositionMode);
            ui.slider.IsInteractableSetter.Value = true;

            // The start position is the given pos, or else the screen-center spot, which counts as
            // a change.
            Vector3 pos;
            bool hasChanged = opendata.IsChangedPos;
            if (opendata.pos != null)
            {
                pos = opendata.pos.Value;
            }
            else
            {
                pos = GetBubblePositionAtScreenCenter();
                hasChanged = true;
            }
            // These are viewport coordinates: z > 0 means in front of the camera, and x and y
            // strictly between 0 and 1 mean inside the view. A pin at the camera itself gets z
            // near 0, so tooClose exempts it from the viewport test; any other off-screen pos is
            // replaced by the screen-center spot.
            Vector3 pinPointToCameraDotProd = mainCamera.WorldToViewportPoint(pos);
            Vector3 vcameraPos = cameraTransform.position - pos;
            bool tooClose = vcameraPos.magnitude < 1e-3f;
            bool visible = pinPointToCameraDotProd.z > 0 && pinPointToCameraDotProd.x > 0 && pinPointToCameraDotProd.x < 1 
                && pinPointToCameraDotProd.y > 0 && pinPointToCameraDotProd.y < 1;
            bool worldVisibility = tooClose || visible;
            if (!worldVisibility)
            {
                pos = GetBubblePositionAtScreenCenter();
                hasChanged = true;
            }
            // result is filled before the bubble moves, and the call passes change false, so it
            // only places the bubble and syncs the camera-position toggle.
            result = new ResultData { posTo = pos, IsChangedPos = hasChanged, IsShowPinOnSheenshot = opendata.IsShowPinOnSheenshot};
            SetBubblePosition(result.posTo, false);
            // The handler is registered before subscribing; setting IsVisible to true at the end
            // is what turns on the UI, collision mode and bubble through it.
            IsVisible.SetHandlerAndRefresh(HandleVisibleChanged);
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            Subscribe();
            IsVisible.Value = true;

            RefreshVisibleOnScreenShotToggle();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
        }

        /// <summary>
        /// A null entry re-places the bubble at screen center as a change. Otherwise result is
        /// assigned after the move because SetBubblePosition leaves result alone when changed is
        /// false, and undo must be able to set IsChangedPos back to false.
        /// </summary>
        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
            if (pos == null)
            {
                PositionBubbleAtScreenCenter();
                return;
            }
            DataWithChange<Vector3> val = pos.Value;
            SetBubblePosition(val.data, val.changed);
            result.posTo = val.data;
            result.IsChangedPos = val.changed;
        }

        private void RefreshVisibleOnScreenShotToggle()
        {
            // Toggle state 1 means the pin is shown on the screenshot, 0 means it is hidden.
            int val = result.IsShowPinOnSheenshot ? 1 : 0;
            ui.visibleOnScreenshot.CurrentState = val;
        }

        public void Activate()
        {
        }

        /// <summary>
        /// Removes every callback Subscribe added and hides the UI and bubble; without it the mode
        /// would keep reacting to UI events.
        /// </summary>
        public void Close()
        {
            Unsubscribe();
            IsVisible.Value = false;
        }

        private void Subscribe()
        {
            ui.setMarkerAtCameraPos.clickCallback += HandleSetMarkerAtCameraPos;
            ui.visibleOnScreenshot.clickCallback += HandleVisibleOnScreenshotClick;
            ui.screenBlockClicksArea.clickCallback += EmptyHandler;
            ui.slider.valueChangeCallback += HandleSliderValueChange;
            ui.slider.dragStartCallback += HandleDragSliderStart;
            ui.slider.dragEndCallback += HandleDragSliderFinish;
            ui.closeButton.clickCallback += HandleCloseBtn;
        }

        /// <summary>
        /// Must remove exactly the handlers that Subscribe adds.
        /// </summary>
        private void Unsubscribe()
        {
            ui.setMarkerAtCameraPos.clickCallback -= HandleSetMarkerAtCameraPos;
            ui.visibleOnScreenshot.clickCallback -= HandleVisibleOnScreenshotClick;
            ui.screenBlockClicksArea.clickCallback -= EmptyHandler;
            ui.slider.valueChangeCallback -= HandleSliderValueChange;
            ui.slider.dragStartCallback -= HandleDragSliderStart;
            ui.slider.dragEndCallback -= HandleDragSliderFinish;
            ui.closeButton.clickCallback -= HandleCloseBtn;
        }

        private void HandleVisibleOnScreenshotClick()
        {
            result.IsShowPinOnSheenshot = !result.IsShowPinOnSheenshot;
            RefreshVisibleOnScreenShotToggle();
        }

        private void HandleVisibleChanged(bool value)
        {
            // One value switches the UI containers, scene collision mode, bubble visibility and
            // bubble animation together.
            ui.container.enabled = value;
            ui.inspectorContainer.enabled = value;
            ui.screenBlockClicksArea.enabled = value;
            SceneSheet.Instance.ToggleCollisionMode(value);
            bubble.SetVisible(value);
            bubble.SetAnimationState(value);
        }

        private void EmptyHandler()
        {
        }

        private void HandleSliderValueChange(iGUIElement caller)
        {
            HandleSlider();
        }

        private void HandleDragSliderStart(iGUIElement caller)
        {
            draggingSlider = true;
        }

        private void HandleDragSliderFinish(iGUIElement caller)
        {
            draggingSlider = false;
        }

        private void HandleCloseBtn()
        {
            // The close button only hands result to OnDone; it does not unsubscribe or hide
            // anything.
            OnDone?.Invoke(result);
        }

        private Vector3 GetBubblePositionAtScreenCenter()
        {
            // The screen-center spot comes from the camera's forward ray, with 10 and 70 passed as
            // the two distance arguments.
            return MarkersHelper.GetIssuePositionByRay(UnityHelpers.GetCameraForwardRay().Value, startingDistanceFeet, maxIssueStartingPosition);
        }

        private void PositionBubbleAtScreenCenter()
        {
            Vector3 position = GetBubblePositionAtScreenCenter();
            SetBubblePosition(position, true);
        }

        // ================================================================================== //
        // =============================== GESTURES ========================================= //
        // ================================================================================== //

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        /// <summary>
        /// Moves the bubble along the camera-to-bubble line by value × 10, or along the camera
        /// forward when the bubble is within 0.1 of the camera. A step that passes through the
        /// camera turns the dot product negative and snaps the bubble onto the camera. For example,
        /// with the bubble 5 ahead and value -1, it moves 10 toward the camera, ends 5 behind it,
        /// and is snapped. Returns false when hidden or without a bubble.
        /// </summary>
        public virtual bool Wheel(Vector2 center, float value)
        {
            if (!IsVisible.Value || bubble == null)
                return false;
            float moveMultiplier = startingDistanceFeet;
            Vector3 bubbleToCameraDir = cameraTransform.forward;
            if ((cameraTransform.position - bubble.Position).magnitude > 0.1f)
                bubbleToCameraDir = bubble.Position - cameraTransform.position;
            SetBubblePosition(bubble.Position + value * moveMultiplier * bubbleToCameraDir.normalized, true);

            if (Vector3.Dot(bubble.Position - cameraTransform.position, bubbleToCameraDir) < 0f)
                SetBubblePosition(cameraTransform.position, true);
            wasWheelDrag = true;
            lastWheelDragTime = DateTime.Now;
            DisableScreenshot.Call();
            return true;
        }

        public bool Press(Vector2 mouse)
        {
            return false;
        }

        public bool Hover(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Places the bubble where the ray under the cursor lands, with 10 as the fallback
        /// distance.
        /// </summary>
        public bool DoubleClick(Vector2 mouse)
        {
            PositionIssueBubbleByScreenPos(mouse, startingDistanceFeet);
            return true;
        }

        /// <summary>
        /// Only a press whose ray hits the bubble collider starts a bubble drag, and the bubble
        /// moves at once to the first drag point; any other press returns false.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(Adopt(mouseFrom));
            RaycastHit hitpoint;
            if (bubble != null && bubble.Raycast(ray, out hitpoint, UnityHelpers.Camera3d.farClipPlane))
            {
                Drag(mouseFrom, delta);
                return true;
            }
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // On touch input the finger offset is added to the start point. Animation is paused
            // for the drag and restored in FinishDrag.
            if (InputHelper.IsCurrentFingerTouch)
                mouseFrom += InputHelper.fingerOffsetV2;
            if (bubble != null)
                bubble.SetAnimationState(false);
            draggingBubble = true;
            PositionIssueBubbleByScreenPos(mouseFrom + delta, startingDistanceFeet);
        }

        public void FinishDrag()
        {
            draggingBubble = false;
            if (bubble != null)
                bubble.SetAnimationState(true);
        }

        private void PositionIssueBubbleByScreenPos(Vector2 screenPos, float distIfNoCollision)
        {
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(Adopt(screenPos));
            var newPos = MarkersHelper.GetIssuePositionByRay(ray, distIfNoCollision, -1f);
            SetBubblePosition(newPos, true);
        }

        // ================================================================================== //
        // ================================ BUBBLE ========================================== //
        // ================================================================================== //

        private float CurrentBubbleDistance()
        {
            // The slider value stands for this camera-to-bubble distance.
            return (bubble.Position - cameraTransform.position).magnitude;
        }

        /// <summary>
        /// Treats the slider value as a distance: the bubble goes to camera + value along the
        /// camera-to-bubble direction, or along the camera forward within 0.1. For example, value
        /// 12 puts the bubble 12 units out on the same line.
        /// </summary>
        private void HandleSlider()
        {
            if (!IsVisible.Value || bubble == null)
                return;
            Vector3 bubbleToCameraDir = cameraTransform.forward;
            if ((cameraTransform.position - bubble.Position).magnitude > 0.1f)
                bubbleToCameraDir = bubble.Position - cameraTransform.position;
            SetBubblePosition(cameraTransform.position + ui.slider.value * bubbleToCameraDir.normalized, true);
            DisableScreenshot.Call();
        }

        private void HandleSetMarkerAtCameraPos()
        {
            // When the toggle reports on, the bubble returns to the screen-center spot; otherwise
            // it moves onto the camera. SetBubblePosition then sets the toggle from
            // IsCloseToCamera, so it matches where the bubble ended up.
            if (ui.setMarkerAtCameraPos.IsOn)
            {
                PositionBubbleAtScreenCenter();
                return;
            }
            SetBubblePosition(cameraTransform.position, true);
        }

        public void SetPinChangedType()
        {
            // Marks the position as changed without moving the bubble.
            result.IsChangedPos = true;
        }

        /// <summary>
        /// This is the single path for moving the bubble. change true also writes pos into result
        /// and marks it changed; change false moves only the visible bubble.
        /// </summary>
        private void SetBubblePosition(Vector3 pos, bool change)
        {
            bubble.SetPosition(pos);
            if (change)
            {
                result.posTo = pos;
                result.IsChangedPos = true;
            }
            ui.setMarkerAtCameraPos.SetState(bubble.IsCloseToCamera());
            DisableScreenshot.Call();
        }

        public void Tick()
        {
            if (!IsVisible.Value)
                return;
            if (bubble != null && cameraTransform != null)
            {
                if (!draggingBubble)
                {
                    float currentBubbleDistance = CurrentBubbleDistance();
                    // The collider grows linearly beyond 10 units: distance 30 gives multiplier 3,
                    // and 10 or less keeps 1.
                    if (currentBubbleDistance > startingDistanceFeet)
                        bubble.SetColliderMultiplier(currentBubbleDistance / startingDistanceFeet);
                    else
                        bubble.SetColliderMultiplier(1f);
                }

                // Re-centers the slider each tick, e.g. distance 4 gives 0..14 and distance 25
                // gives 15..35. This is skipped while the slider is dragged, so the range and
                // value are not rewritten while HandleSlider moves the bubble.
                if (!draggingSlider)
                {
                    float currentBubbleDistance2 = CurrentBubbleDistance();
                    ui.slider.min = Mathf.Max(0f, currentBubbleDistance2 - sliderHalfRange);
                    ui.slider.max = currentBubbleDistance2 + sliderHalfRange;
                    ui.slider.value = currentBubbleDistance2;
                    ui.sliderStrokeUpdater.UpdateUI(ui.slider);
                }
            }

            if (wasWheelDrag && (DateTime.Now - lastWheelDragTime).TotalSeconds > 1.0)
            {
                wasWheelDrag = false;
            }
            DisableScreenshot.Call();
        }

        public void HandlePhotoMode(bool isPhoto)
        {
            // The slider is locked while in photo mode.
            ui.slider.IsInteractableSetter.Value = !isPhoto;
        }

        // ================================================================================== //
        // ================================ UTIL ============================================ //
        // ================================================================================== //


        private Vector3 Adopt(Vector3 uiPos)
        {
            return UnityHelpers.AdoptUIToCamera(uiPos);
        }

        public bool OverrideDeafultModeClicked()
        {
            // Each mode override passes the current result to its event, then returns
            // overrideModesClick.
            OnTransitionToDefaultMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideArrowModeClicked()
        {
            OnTransitionToArrowMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
        {
            OnTransitionToFinishAll?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePinModeClicked()
        {
            // Pin mode returns true without raising an event; cancel-all returns false.
            return true;
        }

        public bool OverrideCancelAllClicked()
        {
            return false;
        }

        public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info)
        {
            OnTransitionToChangingImage?.Invoke(result, info);
            return overrideModesClick;
        }

        public bool OverrideTakeSceneScreenshotClicked()
        {
            OnTransitionToTakeSceneScreenshot?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideTextModeClicked()
        {
            OnTransitionToTextMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideLineModeClicked()
        {
            OnTransitionToLineMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideCalloutModeClicked()
        {
            OnTransitionToCalloutMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideRectModeClicked()
        {
            OnTransitionToRectMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePenModeClicked()
        {
           
            OnTransitionToPenMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideEllipseModeClicked()
        {
            OnTransitionToEllipseMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePolygonModeClicked()
        {
            OnTransitionToPolygonMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePolylineModeClicked()
        {
            OnTransitionToPolylineMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideCropModeClicked()
        {
            OnTransitionToCropMode?.Invoke(result);
            return overrideModesClick;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return null;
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
