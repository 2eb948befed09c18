/*
 * Combines the hover state of several style-driven buttons so that they highlight as one. Each
 * ButtonStateController records its own hover and interactable state when its style refresh runs,
 * then raises OnRefresh. The aggregator subscribes to each controller through LinkControllers and
 * ORs their hover flags, either at once or on the next Tick. When the combined value changes, it
 * redraws every controller through PassiveRefresh and raises OnRefreshEvent.
 */
using System;
using ui6.styles;

namespace SelInspector
{
    public class ButtonStateController : MultiStateButtonStyleController6
    {
        public bool isHover { get; private set; }
        private bool isInteractable;
        public event Action OnRefresh;

        /// <summary>
        /// Redraws with the given hover and the last stored interactable flag. It does not update
        /// isHover or raise OnRefresh, so the aggregator can push a combined state without
        /// triggering itself again.
        /// </summary>
        public void PassiveRefresh(bool isHover)
        {
            base.Refresh(isHover, isInteractable);
        }

        /// <summary>
        /// The real state is stored after the base redraw and before listeners are notified, so
        /// isHover stays this controller's own hover rather than the combined one.
        /// </summary>
        protected override void Refresh(bool isHover, bool isInteractable)
        {
            base.Refresh(isHover, isInteractable);
            this.isInteractable = isInteractable;
            this.isHover = isHover;
            OnRefresh?.Invoke();
        }
    }

    public class ButtonStatesAggregator
    {
        public event Action<bool> OnRefreshEvent;

        private ButtonStateController[] controllers;
        private bool isHover;
        public bool RefreshOnTick = true;
        private bool needRefresh;

        public ButtonStatesAggregator()
        { }
        public ButtonStatesAggregator(bool refreshOnTick)
        {
            RefreshOnTick = refreshOnTick;
        }

        public void LinkControllers(params ButtonStateController[] list)
        {
            if (controllers != null && controllers.Length > 0)
            {
                Clear();
            }
            controllers = list;
            foreach (var c in controllers)
            {
                c.OnRefresh += OnRefresh;
            }
        }

        /// <summary>
        /// Each linked controller is drawn as not hovered before it is unsubscribed. An empty array
        /// is left behind, so later refreshes loop over nothing.
        /// </summary>
        public void Clear()
        {
            if (controllers != null)
            {
                foreach (var c in controllers)
                {
                    c.PassiveRefresh(false);
                    c.OnRefresh -= OnRefresh;
                }
            }
            controllers = new ButtonStateController[0];
        }

        /// <summary>
        /// With RefreshOnTick, several controller changes in one frame collapse into a single
        /// Refresh on the next Tick.
        /// </summary>
        private void OnRefresh()
        {
            if (RefreshOnTick)
            {
                needRefresh = true;
            }
            else
            {
                Refresh();
            }
        }

        public void Tick()
        {
            if (needRefresh)
            {
                needRefresh = false;
                Refresh();
            }
        }

        /// <summary>
        /// Example: if A is hovered and B is not, newIsHover is true. If the last result was false,
        /// both buttons are drawn hovered and listeners receive true. Nothing happens while the
        /// combined value is unchanged.
        /// </summary>
        private void Refresh()
        {
            bool newIsHover = false;
            foreach (var c in controllers)
            {
                if (c.isHover)
                {
                    newIsHover = true;
                }
            }

            if (isHover != newIsHover)
            {
                foreach (var c in controllers)
                {
                    c.PassiveRefresh(newIsHover);
                }
                OnRefreshEvent?.Invoke(newIsHover);
                isHover = newIsHover;
            }
        }
    }
}
