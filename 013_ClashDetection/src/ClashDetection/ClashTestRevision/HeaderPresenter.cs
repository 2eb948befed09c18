/*
 * Column headers for the single-test revision list. Each HeaderPresenter pairs a ResizableHeader
 * view with a column type. At construction it takes the default, minimum and maximum widths from
 * HeadersBuilderHelper and applies the default width to the view at once. Hover lookups required
 * by ResizableColumnBuilder.IHeader are forwarded to the view. Row views later read Type and Width
 * to line their cells up under these headers.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
    public class HeaderPresenter : ResizableColumnBuilder.IHeader
    {
        public float Width { get; private set; }
        /// <summary>
        /// A value of zero or less means there is no upper limit, and SetWidth then clamps only at
        /// MinWidth.
        /// </summary>
        public float MaxWidth { get; set; }
        public float MinWidth { get; private set; }

        public enum eHeaderType
        {
            Number,
            DateTime,
            Author,
            TotalClashes,
            ClashGroups,
            Issues,
        }

        public eHeaderType Type { get; private set; }

        private ResizableHeader view;

        public HeaderPresenter(ResizableHeader view, eHeaderType type)
        {
            this.view = view;
            this.Type = type;

            Width = HeadersBuilderHelper.GetWidth(type);
            MinWidth = HeadersBuilderHelper.GetMinWidth(type);
            MaxWidth = HeadersBuilderHelper.GetMaxWidth(type);
            
            view.SetWidth(Width);
        }

        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            return view.GetHoverHandler(mousePos);
        }

        public void SetWidth(float w)
        {
            // For Number (min 50, max 400), a request of 500 becomes 400 and a request of 20
            // becomes 50. For Author (max 0), 900 stays 900.
            Width = Mathf.Clamp(w, MinWidth, MaxWidth > 0 ? MaxWidth : float.MaxValue);
            view.SetWidth(Width);
        }

        public void SetPosition(float x)
        {
            view.SetPosition(x);
        }
    }

    public static class HeadersBuilderHelper
    {
        public static float GetWidth(HeaderPresenter.eHeaderType type)
        {
            switch (type)
            {
                case HeaderPresenter.eHeaderType.DateTime: return 240;
                case HeaderPresenter.eHeaderType.Author: return 140;
                case HeaderPresenter.eHeaderType.Number: return 50;
                // Number gets 50, Author 140 and DateTime 240. TotalClashes, ClashGroups and
                // Issues fall through to 100.
                default: return 100;
            }
        }

        /// <summary>
        /// Every column type shares the same minimum of 50.
        /// </summary>
        public static float GetMinWidth(HeaderPresenter.eHeaderType type) => 50;
        /// <summary>
        /// Only Number has an upper bound. Every other type returns 0, which SetWidth treats as
        /// unbounded.
        /// </summary>
        public static float GetMaxWidth(HeaderPresenter.eHeaderType type) => type == HeaderPresenter.eHeaderType.Number ? 400 : 0;
    }
}
