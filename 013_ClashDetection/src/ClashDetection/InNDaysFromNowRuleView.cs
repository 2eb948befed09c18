/*
 * A day-count rule view with an extra include-now toggle; the typed count and that toggle together
 * build an InNDaysFromNowRule.
 */
using aux;
using ui6;
using UnityEngine;
using Date.Filter;

namespace ClashDetection
{
    public class InNDaysFromNowRuleView : BaseDaysInputRuleView
    {
        [SerializeField]
        private ToggleButton6 includeNowToggle;

        protected override void Awake()
        {
            base.Awake();

            includeNowToggle.OnClick.AddListener(IncludeNowToggle_OnClick);
            RefreshToggleInteractable();
        }

        public void Refresh(InNDaysFromNowRule rule)
        {
            // A null rule empties the field and turns include-now off. A rule whose offset is not
            // an int empties only the field.
            Refresh(rule?.DaysOffset is int offset ? (ushort?)offset : null);
            includeNowToggle.SetState(rule != null && rule.IncludeNow);
        }

        public override void Toggle(bool state)
        {
            base.Toggle(state);

            RefreshToggleInteractable();
        }

        public override IDateFilterRule TryGetRule()
        {
            // No rule is built while the field is empty.
            return value == null ?  null : new InNDaysFromNowRule(value.Value, includeNowToggle.IsOn.Value);
        }

        //UI.
        private void IncludeNowToggle_OnClick()
        {
            includeNowToggle.SetState(!includeNowToggle.IsOn.Value);

            DispatchShouldBecomeSelected();
        }

        private void RefreshToggleInteractable()
        {
            // The include-now toggle can only be changed while this rule is toggled on.
            includeNowToggle.SetInteractable(IsToggled);
        }
    }
}
