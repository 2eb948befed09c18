/*
 * A rule with a lower bound equal to the given date itself and no upper bound. Unlike the strict
 * variant, the date is stored directly as FromDate, which is also the value that is serialized and
 * compared.
 */
namespace Date.Filter
{
    public class MoreOrEqualCustomRule : IDateFilterRule
    {
        public IDateData FromDate { get; }
        public IDateData ToDate => null;

        public MoreOrEqualCustomRule(IDateData targetDate)
        {
            FromDate = targetDate;
        }

        public bool IsSame(IDateFilterRule other)
        {
            if (!(other is MoreOrEqualCustomRule rule))
            {
                return default;
            }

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
