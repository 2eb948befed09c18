/*
 * A rule that matches one calendar day. The bounds are the target date and the day after it, which
 * forms a one-day half-open interval in DateFilterLogic.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class EqualCustomRule : IDateFilterRule
    {
        public IDateData FromDate { get; }
        public IDateData ToDate { get; }

        public EqualCustomRule(IDateData targetDate)
        {
            FromDate = targetDate;
            // For relative targets, GetOneDayAfter chains onto the target, so both bounds move
            // together over time.
            ToDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other)
        {
            var customEqual = other as EqualCustomRule;
            if (customEqual == null)
            {
                return false;
            }

            // Only FromDate is compared, because ToDate is always derived from it.
            return FromDate.IsSame(customEqual.FromDate);
        }

        public void WriteInto(IRuleWriter writer)
        {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view)
        {
            view.Show(this);
        }
    }
}
