/*
 * Resolves overlapping clicks in the iGUI tree. Areas queue the event they received during a
 * frame, and after the root finishes drawing only the front-most queued area processes its event.
 * Areas sort by layer, then order, then full name, all descending, so index 0 is the front-most.
 * The same after-draw hook flushes a per-frame debug message built through the Message property.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;

namespace ui.common
{
    [RequireComponent(typeof(iGUIRoot))]
    public sealed class LayoutManager : MonoBehaviour
    {
        public static LayoutManager Instance => aux.Singleton<LayoutManager>.Instance;
        private SortedList<Area, EventWrapper> elements = new SortedList<Area, EventWrapper>(new ClickAreaComparer());

        public void QueueEvent(Area element, EventWrapper e)
        {
            // Equality comes from the comparer, so an area with the same layer, order and full
            // name as a queued one is ignored.
            if (elements.ContainsKey(element))
            {
                return;
            }
            elements.Add(element, e);
        }

        private void Start()
        {
            var root = GetComponent<iGUIRoot>();
            root.afterDrawCallback += OnAfterDraw;
        }

        private void OnAfterDraw(iGUIElement caller)
        {
            PrintEventLog();
            ProcessEvents();
        }

        private void ProcessEvents()
        {
            if (elements.Count == 0)
            {
                return;
            }
            // Only the first, front-most area handles the event; the rest are discarded by the
            // clear.
            Area element = elements.Keys[0];
            EventWrapper e = elements[element];
            element.ProcessEvent(e);
            elements.Clear();
        }

        private string GetClickedElements()
        {
            if (elements?.Count == 0)
            {
                return string.Empty;
            }
            // Lists every queued area with its layer, order and name, in processing order.
            string text = "processed frame: " + Time.frameCount + " / clicked elements: " + elements.Count + ", " + Event.current.type;
            for (int i = 0; i < elements.Count; i++)
            {
                Area area = elements.Keys[i];
                text = text + "\n    - " + area + ", layer: " + iGUIHelper.Layer(area) + ", order: " + area.order + ", name: " + area.FullName;
            }

            return text;
        }

        #region Message
        private int currentFrame = -1;
        public string Message
        {
            get { return message; }

            set
            {
                // Appends a line to the current frame's text; the first value in a new frame logs
                // the previous frame's text and restarts it with the frame number, e.g. frame 10
                // yields "10:\n  first\n  second". Empty values are ignored.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (currentFrame != Time.frameCount)
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        Debug.Log(message);
                    }
                    currentFrame = Time.frameCount;
                    message = currentFrame + ":";
                }
                message = message + "\n  " + value;
            }
        }

        private void PrintEventLog()
        {
            // Text from the current frame may still be growing, so only a message left from an
            // earlier frame is printed here, and it is then cleared.
            if (string.IsNullOrEmpty(Message) || currentFrame == Time.frameCount)
            {
                return;
            }
            Debug.Log(Message);
            this.message = string.Empty;
        }

        private string message;
        #endregion Message

        private class ClickAreaComparer : IComparer<Area>
        {
            public int Compare(Area x, Area y)
            {
                // Swapping the arguments reverses the order: higher layer, then higher order, then
                // later full name comes first.
                return CompareImpl(y, x);
            }

            private int CompareImpl(Area x, Area y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }

                int compare = iGUIHelper.Layer(x).CompareTo(iGUIHelper.Layer(y));
                if (compare != 0)
                {
                    return compare;
                }

                compare = x.order.CompareTo(y.order);
                if (compare != 0)
                {
                    return compare;
                }

                // The full name breaks ties so distinct areas with equal layer and order are not
                // treated as one key.
                return x.FullName.CompareTo(y.FullName);    // for sorting
            }
        }
    }
}
