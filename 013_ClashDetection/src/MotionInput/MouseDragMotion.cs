/*
 * Tracks a mouse-button drag: a start ray when the button goes down, a move ray every frame while
 * it is held, and a stop ray on release. LateUpdate checks them in that order, so a frame where
 * the button goes down and up raises start and stop but no move. A drag does not start over UI or
 * while Left Alt is held.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;

namespace MotionInput
{
    public sealed class MouseDragMotion : ContinuousMotionBase
    {
        public override event EventHandler<RayRef> MotionStartEvent = delegate { };
        public override event EventHandler<RayRef> MotionStopEvent = delegate { };
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        private const int MinMouseButton = 0;
        private const int MaxMouseButton = 10;

        [SerializeField, Range(MinMouseButton, MaxMouseButton)]
        private int _mouseButtonNum;

        private bool _inDrag;

        /// <summary>
        /// Clears the drag flag only, so move rays stop and the later release raises no stop ray.
        /// </summary>
        public override void CancelMotion()
        {
            _inDrag = false;
        }

        private void LateUpdate()
        {
            if (Input.GetMouseButtonDown(_mouseButtonNum) && !UIHelper.IsAnyElementHovered && !Input.GetKey(KeyCode.LeftAlt))
            {
                _inDrag = true;
                MotionStartEvent(this, CalculateData(false));
            }
            // Checked only while dragging, so releasing after a cancelled or never-started drag
            // raises nothing.
            if (_inDrag && Input.GetMouseButtonUp(_mouseButtonNum))
            {
                _inDrag = false;
                MotionStopEvent(this, CalculateData(true));
            }
            if (_inDrag)
            {
                MotionEvent(this, CalculateData(true));
            }
        }

        private RayRef CalculateData(bool includeOffset)
        {
            var mousePosition = aux.UnityHelpers.camera3dMousePosition;
            if (includeOffset && InputHelper.IsCurrentFingerTouch)
            {
                // For touch input, stop and move rays are shifted 80 screen pixels up from the
                // finger, while the start ray uses the exact position.
                mousePosition.y += 80;
            }

            var rayFromMouse = aux.UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
            return new RayRef(rayFromMouse);
        }
    }
}
