/*
 * Raises a ray from the mouse position on each frame the configured mouse button goes down, unless
 * the pointer is over a UI element.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;

namespace MotionInput
{
    public sealed class MouseClickMotion : MotionBase
    {
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        private const int MinMouseButton = 0;
        private const int MaxMouseButton = 10;

        /// <summary>
        /// Button index given to Input.GetMouseButtonDown, where 0 is the left button. The
        /// Inspector limits it to 0–10.
        /// </summary>
        [SerializeField, Range(MinMouseButton, MaxMouseButton)]
        private int _mouseButtonNum;

        private void Update()
        {
            if (Input.GetMouseButtonDown(_mouseButtonNum) && !UIHelper.IsAnyElementHovered)
            {
                var rayFromMouse = aux.UnityHelpers.GetRayFromMouse();
                MotionEvent(this, new RayRef(rayFromMouse));
            }
        }
    }
}
