/*
 * Turns search box edits into delayed updates of SearchCoreFilter. Typing starts a 0.3 second
 * timer and clearing starts a 0.03 second one; each new edit cancels the pending timer, so only
 * the last edit raises OnSelectionChanged. The controller has no hotkeys or gesture blockers and
 * reports itself as always active.
 */
using aux;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel
{
    public class SearchFilterController : IFilterController
    {
        private const float SearchDelaySecondsNormal = 0.3f;
        private const float SearchDelaySecondsCleared = 0.03f;

        private DelayedCall delayedDispatch;

        private SearchCoreFilter core;
        private SimpleFilterViewImpl6 view;

        public event Action OnSelectionChanged;
        public input2.IInteractableConsumer HotkeysConsumer => null;

        public bool IsActive => true;
        public string Title => string.Empty;

        public SearchFilterController(SearchCoreFilter core, SimpleFilterViewImpl6 view)
        {
            this.core = core;
            this.view = view;

            view.OnFilterValueChanged += View_OnFilterValueChanged;
            view.OnFilterValueCleared += View_OnFilterValueCleared;
        }

        /// <summary>
        /// Cancelling here stops an edit made before the reset from firing a late change event.
        /// </summary>
        public void Reset()
        {
            core.Reset();
            view.ValueSilent = core.SearchString;
            TryCancelDelayedDispatch();
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
        }
        public void Deactivate()
        {
            TryCancelDelayedDispatch();
        }

        public void RefreshLocale()
        {
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        { }

        private void View_OnFilterValueChanged()
        {
            // The timer is started only when SetSearchString returns true.
            if (core.SetSearchString(view.Value))
            {
                StartDelayedDispatch(SearchDelaySecondsNormal);
            }
        }

        private void View_OnFilterValueCleared()
        {
            // Clearing resets the core at once, while the notification still goes through the
            // short delay.
            core.Reset();
            StartDelayedDispatch(SearchDelaySecondsCleared);
        }

        /// <summary>
        /// Cancels any pending call first, so overlapping edits collapse into a single dispatch.
        /// </summary>
        private void StartDelayedDispatch(float delaySeconds)
        {
            TryCancelDelayedDispatch();
            delayedDispatch = new DelayedCall().WaitSeconds(delaySeconds).Start(DispatchSelectionChanged);
        }

        /// <summary>
        /// Cancels the call only while it is running, and drops the reference in every case.
        /// </summary>
        private void TryCancelDelayedDispatch()
        {
            if (delayedDispatch != null && delayedDispatch.state == DelayedCall.State.Running)
            {
                delayedDispatch.Cancel();
            }

            delayedDispatch = null;
        }

        /// <summary>
        /// The reference is dropped before invoking, so the finished call is not treated as
        /// pending.
        /// </summary>
        private void DispatchSelectionChanged()
        {
            delayedDispatch = null;
            OnSelectionChanged?.Invoke();
        }
    }
}
