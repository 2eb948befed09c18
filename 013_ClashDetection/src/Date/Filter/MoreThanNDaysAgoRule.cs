/*
 * A rule with only an upper bound, placed daysOffset days before now; for example, an offset of 7
 * gives DaysFromNow(-7). The offset is kept for serialization, while IsSame compares the derived
 * ToDate values.
 */
namespace Date.Filter
{
    public class MoreThanNDaysAgoRule : IDateFilterRule
    {
        public IDateData FromDate => null;

        public IDateData ToDate { get; }

        public int DaysOffset { get; }

        public MoreThanNDaysAgoRule(int daysOffset)
        {
            DaysOffset = daysOffset;
            ToDate = DerivativeDateData.DaysFromNow(-daysOffset);
        }

        public bool IsSame(IDateFilterRule other)
        {
            if (!(other is MoreThanNDaysAgoRule rule))
            {
                return default;
            }

            return ToDate.IsSame(rule.ToDate);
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
