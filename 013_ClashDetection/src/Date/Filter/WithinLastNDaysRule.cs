/*
 * A rule spanning from daysOffset days before now up to one day from now; for example, an offset
 * of 7 gives DaysFromNow(-7) and OneDayFromNow(). Only the offset is serialized, and IsSame
 * compares both derived bounds.
 */
namespace Date.Filter
{
    public class WithinLastNDaysRule : IDateFilterRule
    {
        public IDateData FromDate { get; }

        public IDateData ToDate { get; }

        public int DaysOffset { get; }

        public WithinLastNDaysRule(int daysOffset)
        {
            DaysOffset = daysOffset;
            FromDate = DerivativeDateData.DaysFromNow(-daysOffset);
            ToDate = DerivativeDateData.OneDayFromNow();
        }

        public bool IsSame(IDateFilterRule other)
        {
            if(!(other is WithinLastNDaysRule rule))
            {
                return default;
            }

            return FromDate.IsSame(rule.FromDate) && ToDate.IsSame(rule.ToDate);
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
