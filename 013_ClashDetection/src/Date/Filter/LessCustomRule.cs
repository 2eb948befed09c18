/*
 * A rule that matches dates strictly before the target day. It has no lower bound, and the target
 * is an exclusive upper bound. IsSame compares targets with IsSame, so relative targets match by
 * their offsets, not by their current values.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class LessCustomRule : IDateFilterRule
    {
        public IDateData FromDate => null;
        public IDateData ToDate { get; }

        public LessCustomRule(IDateData targetDate)
        {
            ToDate = targetDate;
        }

        public bool IsSame(IDateFilterRule other)
        {
            var customLess = other as LessCustomRule;
            if (customLess == null)
            {
                return false;
            }

            return ToDate.IsSame(customLess.ToDate);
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
