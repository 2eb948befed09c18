/*
 * Common base for one selectable date filter rule. It wraps a toggle button, reports clicks as
 * OnShouldBecomeSelected, and lets subclasses build the rule through TryGetRule.
 */
using System;
using ui6;
using UnityEngine;
using Date.Filter;

namespace ClashDetection
{
    public abstract class BaseRuleView : MonoBehaviour, ITogglable, IHasToggleState
    {
        [SerializeField]
        private ToggleButton6 toggleButton;

        public abstract IDateFilterRule TryGetRule();

        public bool IsToggled => toggleButton.IsOn.Value;

        public event Action OnShouldBecomeSelected;

        //Lifecycle.
        protected virtual void Awake()
        {
            // A click does not flip the toggle here; the state changes only when Toggle is called.
            toggleButton.OnClick.AddListener(OnClick);
        }

        //Input.
        protected void DispatchShouldBecomeSelected() => OnShouldBecomeSelected?.Invoke();

        //UI.
        /// <summary>
        /// <para>Similar to toggle group concept, when a toggle is on other
        /// toggles must refresh.</para>
        /// </summary>
        public virtual void Toggle(bool state)
        {
            toggleButton.SetState(state);
        }

        protected virtual void OnClick()
        {
            DispatchShouldBecomeSelected();
        }

        /// <summary>
        /// Rules that need no input always count as valid.
        /// </summary>
        public virtual bool HasValidData => true;
    }
}
