/*
 * Lets the user resize a main header and a row of further headers by dragging their borders. The
 * headers are found through two small interfaces, so any view can take part by reporting its
 * width, limits and which part of it lies under the mouse. A drag must run as ConsumeDragStart,
 * then any number of ConsumeDrag calls, then ConsumeDragEnd. The width is always computed from the
 * values saved when the drag started, not added up frame by frame. The further headers are laid
 * out left to right with no gaps, each starting at the sum of the widths before it, and events
 * report which kind of header changed width.
 */
using UnityEngine;
using ClashDetection.ResultsPanel;
using System;

namespace ClashDetection
{
    public class ResizableColumnBuilder
    {
        public interface IHeader
        {
            float Width { get; }
            /// <summary>
            /// A value of zero or less means the header has no upper width limit.
            /// </summary>
            float MaxWidth { get; }
            float MinWidth { get; }
            /// <summary>
            /// Says which part of the header, if any, lies under the given mouse position; only
            /// HeaderBorder starts a resize here.
            /// </summary>
            eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos);
            void SetWidth(float w);
            void SetPosition(float x);
        }

        public interface IHeadersHolder
        {
            int Count { get; }
            IHeader Get(int index);
        }

        IHeader mainHeader;
        IHeader lastDraggedHeader;
        IHeadersHolder holder;

        Vector2 dragStartMousePosition;
        float dragStartHeaderWidth;

        public event Action OnMainHeaderWidthChanged;
        public event Action OnHeaderWidthChanged;

        /// <summary>
        /// Must run before any hover or drag call, since those read mainHeader and holder without a
        /// null check. It lays out the headers and raises both events once so listeners can sync to
        /// the starting widths.
        /// </summary>
        public void LinkHeaders(IHeader mainHeader, IHeadersHolder holder)
        {
            this.mainHeader = mainHeader;
            this.holder = holder;
            RefreshHeadersPosition();
            OnMainHeaderWidthChanged?.Invoke();
            OnHeaderWidthChanged?.Invoke();
        }

        /// <summary>
        /// True when the mouse is over the border of the main header or any further header, checked
        /// in that order.
        /// </summary>
        public bool ConsumeHover(Vector2 mouse)
        {
            if (mainHeader.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
                return true;

            for (int i = 0; i < holder.Count; i++)
            {
                if (holder.Get(i).GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
                    return true;
            }
            
            return false;
        }


        /// <summary>
        /// Clears the previous drag first, so a start that finds no border leaves ConsumeDrag doing
        /// nothing. The main header's border wins if several borders overlap the mouse.
        /// </summary>
        public bool ConsumeDragStart(Vector2 mouse)
        {
            lastDraggedHeader = null;
            if (mainHeader.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
            {
                StartDragHeader(mainHeader, mouse);
                return true;
            }

            for (int i = 0; i < holder.Count; i++)
            {
                var header = holder.Get(i);
                if (header.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
                {
                    StartDragHeader(header, mouse);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the start width and mouse position so each drag frame computes width from fixed
        /// values.
        /// </summary>
        void StartDragHeader(IHeader header, Vector2 mouse)
        {
            lastDraggedHeader = header;
            dragStartHeaderWidth = header.Width;
            dragStartMousePosition = mouse;
        }


        /// <summary>
        /// New width is the start width plus the horizontal mouse movement since the drag began,
        /// clamped to the header's limits. Example: start 120, mouse moved 30 to the right,
        /// MinWidth 50, MaxWidth 0 gives 150, because a MaxWidth of 0 is treated as no limit.
        /// </summary>
        public void ConsumeDrag(Vector2 mouse)
        {
            if (lastDraggedHeader != null)
            {
                float dx = mouse.x - dragStartMousePosition.x;
                float w = Mathf.Clamp(dragStartHeaderWidth + dx, lastDraggedHeader.MinWidth,
                    lastDraggedHeader.MaxWidth > 0 ? lastDraggedHeader.MaxWidth : float.MaxValue);
                lastDraggedHeader.SetWidth(w);
                // Resizing the main header does not move the other headers. Resizing any other
                // header moves every header after it, so the row is laid out again.
                if (lastDraggedHeader == mainHeader)
                {
                    OnMainHeaderWidthChanged?.Invoke();
                }
                else
                {
                    RefreshHeadersPosition();
                    OnHeaderWidthChanged?.Invoke();
                }
            }
        }

        public void ConsumeDragEnd()
        {
            lastDraggedHeader = null;
        }

        /// <summary>
        /// Places each header at the running sum of the widths before it. Example: widths 80, 120,
        /// 60 give positions 0, 80, 200.
        /// </summary>
        void RefreshHeadersPosition()
        {
            float x = 0;
            for (int i = 0; i < holder.Count; i++)
            {
                var header = holder.Get(i);
                header.SetPosition(x);
                x += header.Width;
            }
        }
    }
}
