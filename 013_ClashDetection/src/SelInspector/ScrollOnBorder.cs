/*
 * Auto-scrolls a ScrollRect while the mouse hovers inside a border band of a given area, on the
 * enabled axes. Each OnMouseHover call converts the mouse position and compares it with hotspot
 * edges computed from the area's position, pivot and scaled size. When the mouse is past an edge,
 * the call moves the normalized scroll position by one step and clamps it to 0..1. The direction
 * is recorded in horScrolling and verScrolling. When either direction differs from the previous
 * call, the scroll rect is rebuilt and OnUpdateState fires.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace SelInspector
{
    public class ScrollOnBorder
    {
        public int horScrolling; // -1, 0, 1
        public int verScrolling; // -1, 0, 1

        /// <summary>
        /// Fires only when a scroll direction changed during a hover call, not on every scrolling
        /// step.
        /// </summary>
        public Action OnUpdateState;


        ScrollRect targetScroll;
        RectTransform area;
        float percent;
        bool horizontal, vertical;
        float speed; //area height by seconds
        /// <summary>
        /// Reset at the start of each hover call and set when either direction changed, so it
        /// reflects only the current call.
        /// </summary>
        bool isStateDirty;


        //percent - hotspot percent of areas height (0 < 1)
        public ScrollOnBorder(ScrollRect scroll, RectTransform area, float areaPercent, bool hor, bool ver, float scrollSpeed = 40f)
        {
            targetScroll = scroll;
            this.area = area;
            percent = areaPercent;

            horizontal = hor;
            vertical = ver;

            speed = scrollSpeed;
        }


        public void OnMouseHover(Vector2 uiMousePos)
        {
            isStateDirty = false;

            if(vertical)
            {
                CheckVetical(uiMousePos);
            }

            if(horizontal)
            {
                CheckHorizontal(uiMousePos);
            }

            if(isStateDirty)
            {
                // The rebuild and the notification happen only after a direction change.
                targetScroll.Rebuild(CanvasUpdate.MaxUpdateValue);
                OnUpdateState?.Invoke();
            }
        }


        void CheckHorizontal(Vector2 mouse)
        {
            // Converted with AdoptUIToScreen before it is compared with edges built from the
            // area's transform position.
            mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);

            Vector3 worldPos = area.position;

            var (bottom, top) = GetLeftAndRightBorder();

            float hpos = targetScroll.horizontalNormalizedPosition;

            // The step is in normalized units, so wider content moves less per call: speed 40 over
            // content 800 wide gives 0.05, and 20 calls cross the full range.
            float scrollStep = speed / targetScroll.content.rect.width; //for one second the full distance must be scrolled

            int lastFrameScrolling = horScrolling;
            horScrolling = 0;

            // Left of the left hotspot edge scrolls toward 0 (-1), right of the right edge toward
            // 1 (+1), and anywhere between stops scrolling (0).
            if (mouse.x < bottom)
            {
                hpos -= scrollStep;
                horScrolling = -1;
            }
            else if(mouse.x > top)
            {
                hpos += scrollStep;
                horScrolling = 1;
            }

            if(lastFrameScrolling != horScrolling)
            {
                isStateDirty = true;
            }

            // Clamped so repeated calls at an end stop at 0 or 1.
            hpos = Mathf.Clamp01(hpos);

            targetScroll.horizontalNormalizedPosition = hpos;
        }
        (float bottom, float top) GetLeftAndRightBorder()
        {
            float pos = area.position.x;

            float height = area.rect.width * UnityHelpers.ui3Scale;

            float offsetToHotspot = height * percent;

            float bottom = pos - area.pivot.x * height + offsetToHotspot;
            float top = pos + (1f - area.pivot.x) * height - offsetToHotspot;

            return (bottom, top);
        }


        void CheckVetical(Vector2 mouse)
        {
            mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);

            Vector3 worldPos = area.position;

            var (bottom, top) = GetBottomAndTopBorder();

            float vpos = targetScroll.verticalNormalizedPosition;

            float scrollStep = speed / targetScroll.content.rect.height; //for one second the full distance must be scrolled

            int lastFrameScrolling = verScrolling;
            verScrolling = 0;

            // Below the bottom edge lowers verticalNormalizedPosition, and above the top edge
            // raises it.
            if (mouse.y < bottom)
            {
                vpos -= scrollStep;
                verScrolling = -1;
            }
            else if(mouse.y > top)
            {
                vpos += scrollStep;
                verScrolling = 1;
            }

            vpos = Mathf.Clamp01(vpos);

            targetScroll.verticalNormalizedPosition = vpos;

            if (lastFrameScrolling != verScrolling)
            {
                isStateDirty = true;

                // The vertical layout input is recalculated only when the direction changed.
                targetScroll.CalculateLayoutInputVertical();
            }
        }
        (float bottom, float top) GetBottomAndTopBorder()
        {
            float pos = area.position.y;

            float height = area.rect.height * UnityHelpers.ui3Scale;

            float offsetToHotspot = height * percent;

            // With position 500, scaled height 200, pivot 0.5 and percent 0.1, the offset is 20,
            // so bottom is 420 and top is 580.
            float bottom = pos - area.pivot.y * height + offsetToHotspot;
            float top = pos + (1f - area.pivot.y) * height - offsetToHotspot;

            return (bottom, top);
        }
    }
}
