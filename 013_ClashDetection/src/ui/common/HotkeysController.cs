/*
 * Collects hotkey actions queued during a frame and runs them when the input pipeline hands data
 * to IConsumer.Consume. Actions are kept in a SortedList ordered by descending Priority.
 * ProcessEvents logs the queue, invokes each action whose key went down with the event queued
 * alongside it, and clears the queue, so actions must be queued again for every input pass.
 */
using aux;
using input2;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    public sealed class HotkeysController : MonoBehaviour, IToggleConsumer
    {
        private class HotKeyActionComparer : IComparer<IHotKeyAction>
        {
            /// <summary>
            /// The arguments are swapped so actions with higher Priority sort first.
            /// </summary>
            public int Compare(IHotKeyAction x, IHotKeyAction y)
            {
                return CompareImpl(y, x);
            }

            private int CompareImpl(IHotKeyAction x, IHotKeyAction y)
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

                return x.Priority.CompareTo(y.Priority);
            }
        }

        private SortedList<IHotKeyAction, EventWrapper> actions = new SortedList<IHotKeyAction, EventWrapper>(new HotKeyActionComparer());

        public void QueueAction(IHotKeyAction action, EventWrapper eventWrapper)
        {
            // The list's comparer decides equality, so an action with the same Priority as one
            // already queued counts as a duplicate and is dropped.
            if (actions.ContainsKey(action))
            {
                return;
            }
            actions.Add(action, eventWrapper);
        }

        #region meta
        public static HotkeysController Instance => Singleton<HotkeysController>.Instance;
        public static HotkeysController Initialize()
        {
            return Instance;
        }
        #endregion meta

        #region input
        bool IToggleConsumer.IsActive => true;

        void IConsumer.Consume(IReusableData inputData)
        {
            ProcessEvents(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
        }
        #endregion input

        private void ProcessEvents(IReusableData inputData)
        {
            if (actions.Count == 0)
            {
                return;
            }
            
            

            string message = "hotkeys controller, frame: " + Time.frameCount + ", activated elements: " + actions.Count + ", " + Event.current;
            for (int i = 0; i < actions.Count; i++)
            {
                IHotKeyAction action = actions.Keys[i];

                message += string.Format("\n    {1}: {0}", action, i == 0 ? " - IS ACTIVE" : " - will ignored");
            }
            Debug.Log(message);

            for (int i = 0; i < actions.Keys.Count; i++)
            {
                IHotKeyAction action = actions.Keys[i];
                if (inputData.IsKeyDown(action.keyDown))
                {
                    // Input is consumed before the action is invoked with the event stored for it.
                    inputData.ConsumeAllData();

                    EventWrapper eventWrapper = actions[action];
                    action.Invoke(eventWrapper);
                }
            }
            // The queue is emptied even when no key matched.
            actions.Clear();
        }
    }
}
