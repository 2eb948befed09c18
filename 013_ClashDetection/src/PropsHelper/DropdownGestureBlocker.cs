/*
 * Tells the gesture system that a mouse event is handled whenever its point lies over a dropdown
 * that is currently shown, so the event does not reach what lies behind. Each query converts the
 * point from UI to screen space and tests it against every given dropdown; with no dropdowns,
 * nothing is consumed. Drag and FinishDrag do nothing; only DragStart decides whether a drag is
 * consumed.
 */
using AppProfiler;
using aux;
using UnityEngine;

namespace PropsHelper
{
    /// <summary> Using this gesture handler all mouse gestures in area of the dropdowns will be blocked, mouse gestures will not pass through to the screen behind this component. </summary>
    public class DropdownGestureBlocker : IGestureHandler
    {
        private Dropdown[] dropdownsArray;

        public DropdownGestureBlocker(params Dropdown[] dropdowns)
        {
            dropdownsArray = dropdowns;
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool Click(Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return IsConsumeBySomething(mouseFrom);
        }

        public void FinishDrag()
        {
        }

        /// <summary>
        /// While the pointer is over a shown dropdown, the cursor is set to the none cursor.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            bool consume = IsConsumeBySomething(mouse);
            if (consume)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            }
            return consume;
        }

        public bool Press(Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool Wheel(Vector2 center, float value)
        {
            return IsConsumeBySomething(center);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return IsConsumeBySomething(center);
        }

        private bool IsConsumeBySomething(Vector2 mouse)
        {
            // Converted to screen space so it can be compared with the rect transforms. Hidden
            // dropdowns are skipped even when the point lies inside them.
            mouse = UnityHelpers.AdoptUIToScreen(mouse);
            foreach (var dropdown in dropdownsArray)
            {
                if (dropdown.IsShowed && RectTransformUtility.RectangleContainsScreenPoint(dropdown.rectTransform, mouse))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
