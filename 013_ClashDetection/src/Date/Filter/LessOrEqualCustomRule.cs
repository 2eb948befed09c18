/*
 * A rule that matches dates up to and including the target day. The exclusive upper bound is set
 * to the day after the target. TargetDate keeps the date as it was given.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class LessOrEqualCustomRule : IDateFilterRule
    {
        public IDateData FromDate => null;
        public IDateData ToDate { get; }
        public IDateData TargetDate { get; }
        public LessOrEqualCustomRule(IDateData targetDate)
        {
            TargetDate = targetDate;
            ToDate = targetDate.GetOneDayAfter();
        }

        public bool IsSame(IDateFilterRule other)
        {
            var customLessEq = other as LessOrEqualCustomRule;
            if (customLessEq == null)
            {
                return false;
            }

            // Compares the derived upper bounds. For relative dates these chain onto the targets,
            // so equal targets give equal results.
            return ToDate.IsSame(customLessEq.ToDate);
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
