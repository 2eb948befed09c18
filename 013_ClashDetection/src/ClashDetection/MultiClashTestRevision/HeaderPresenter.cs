/*
 * Column headers for the multi-test revision list, which adds a Name column to the single-test
 * set. Each HeaderPresenter pairs a ResizableHeader view with a column type. It takes the default,
 * minimum and maximum widths from this file's HeadersBuilderHelper and applies the default width
 * to the view at once. Resizes are clamped and pushed to the view, and hover lookups are forwarded
 * to it for ResizableColumnBuilder. Row views read Type and Width to place their cells.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection.MultiClashTestRevision
{
    public class HeaderPresenter : ResizableColumnBuilder.IHeader
    {
        public float Width { get; private set; }
        /// <summary>
        /// Zero or less means there is no upper bound.
        /// </summary>
        public float MaxWidth { get; set; }
        public float MinWidth { get; private set; }

        public enum eHeaderType
        {
            Name,
            Number,
            DateTime,
            Author,
            TotalClashes,
            ClashGroups,
            Issues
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
            // For Name (min 100, no max), a drag to 80 gives 100. For Number (max 400), a drag to
            // 450 gives 400.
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
                // Name and Author get 140, DateTime 240, Number 50, and every other type 100.
                case HeaderPresenter.eHeaderType.Name: return 140;
                case HeaderPresenter.eHeaderType.DateTime: return 240;
                case HeaderPresenter.eHeaderType.Author: return 140;
                case HeaderPresenter.eHeaderType.Number: return 50;
                default: return 100;
            }
        }

        /// <summary>
        /// Name needs at least 100. Every other column needs 50.
        /// </summary>
        public static float GetMinWidth(HeaderPresenter.eHeaderType type) => type == HeaderPresenter.eHeaderType.Name ? 100 : 50;
        /// <summary>
        /// Only Number is capped. A result of 0 means unbounded in SetWidth.
        /// </summary>
        public static float GetMaxWidth(HeaderPresenter.eHeaderType type) => type == HeaderPresenter.eHeaderType.Number ? 400 : 0;
    }
}
