/*
 * A rule with only a lower bound, set to the day after the given target date, and no upper bound.
 * TargetDate is kept because it is the value the rule writer stores.
 */
using UnityEngine;

namespace Date.Filter
{
    public class MoreCustomRule : IDateFilterRule
    {
        public IDateData FromDate { get; }
        public IDateData ToDate => null;

        public IDateData TargetDate { get; }

        public MoreCustomRule(IDateData targetDate)
        {
            TargetDate = targetDate;
            FromDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other)
        {
            if (!(other is MoreCustomRule rule))
            {
                return default;
            }

            // Compares the derived FromDate values, not TargetDate.
            return FromDate.IsSame(rule.FromDate);
        }

        public void WriteInto(Serialization.IRuleWriter writer)
        {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view)
        {
            view.Show(this);
        }
    }
}
