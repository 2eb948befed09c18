/*
 * Keeps several ScrollRect-derived scrolls in vertical step. Each scroll's act event makes that
 * scroll the main one, and every LateUpdate copies the main scroll's vertical position onto all
 * the others. Content size and top offset are pushed to all scrolls together, so the linked views
 * keep the same geometry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SSet
{
    public class LinkedScrolls : MonoBehaviour
    {
        [SerializeField]
        private List<MyScroll> scrolls = new List<MyScroll>();
        private List<MyScroll> followers = new List<MyScroll>();

        [SerializeField]
        private MyScroll startedMainScroll;
        public MyScroll mainScroll
        {
            get;
            private set;
        }

        /// <summary>
        /// If no starting main scroll is set in the inspector, the first serialized scroll is used,
        /// so the list must then be non-empty.
        /// </summary>
        private void Awake()
        {
            foreach (MyScroll s in scrolls)
            {
                // A per-iteration copy is captured so each handler refers to its own scroll.
                MyScroll closed = s;
                closed.act += () =>
                {
                    RebuildScrolls(closed);
                };
            }
            if (startedMainScroll == null)
            {
                startedMainScroll = scrolls[0];
            }

            RebuildScrolls(startedMainScroll);
        }

        private void LateUpdate()
        {
            foreach (MyScroll f in followers)
            {
                // Only followers that differ from the main scroll are written, so scrolls that
                // already match are left untouched.
                if (!Mathf.Approximately(f.verticalNormalizedPosition, mainScroll.verticalNormalizedPosition))
                {
                    f.verticalNormalizedPosition = mainScroll.verticalNormalizedPosition;
                }
            }
        }

        /// <summary>
        /// Re-entry with the current main scroll is ignored. Otherwise followers becomes a new list
        /// of every scroll except the new main.
        /// </summary>
        private void RebuildScrolls(MyScroll scroll)
        {
            if (mainScroll != scroll)
            {
                mainScroll = scroll;
                followers = new List<MyScroll>(scrolls);
                followers.Remove(scroll);
            }
        }

        public void SetContentWidth(float w)
        {
            foreach (MyScroll s in scrolls)
            {
                // Width is set only on scrolls that have a horizontal scrollbar, while height is
                // set on all of them.
                if (s.horizontalScrollbar != null)
                {
                    Vector2 pos = s.content.sizeDelta;
                    pos.x = w;
                    s.content.sizeDelta = pos;
                }
            }
        }

        public void SetContentHeight(float h)
        {
            foreach (MyScroll s in scrolls)
            {
                Vector2 pos = s.content.sizeDelta;
                pos.y = h;
                s.content.sizeDelta = pos;
            }
        }

        public void SetContentTopOffset(float offset)
        {
            // ReferenceEquals checks only the C# reference and skips Unity's overloaded null
            // comparison.
            if (!ReferenceEquals(mainScroll, null))
                UIHelper.SetTopOffset(mainScroll, offset);
            followers?.ForEach(f =>
            {
                UIHelper.SetTopOffset(f, offset);
            });
        }

        public float GetContentTopOffset()
        {
            return UIHelper.TopOffset(mainScroll);
        }

        public void SetActiveScrolls(bool value)
        {
            foreach (MyScroll s in scrolls)
            {
                s.enabled = value;
            }
        }
    }
}
