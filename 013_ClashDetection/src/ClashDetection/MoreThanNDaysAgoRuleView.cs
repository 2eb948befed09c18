/*
 * A day-count rule view that turns the typed count into a MoreThanNDaysAgoRule and fills the field
 * back in from one.
 */
using Date.Filter;
using UnityEngine;

namespace ClashDetection
{
    public class MoreThanNDaysAgoRuleView : BaseDaysInputRuleView
    {
        public void Refresh(MoreThanNDaysAgoRule rule)
        {
            Refresh(rule?.DaysOffset is int offset ? (ushort?)offset : null);
        }

        public override IDateFilterRule TryGetRule()
        {
            return value == null ? null : new MoreThanNDaysAgoRule(value.Value);
        }
    }
}
