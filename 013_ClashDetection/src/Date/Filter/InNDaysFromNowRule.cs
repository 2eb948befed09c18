/*
 * A relative date filter rule whose end bound lies daysOffset + 1 days from now and whose start
 * bound is either absent or one day from now. It compares itself with other rules and passes
 * itself to writers and views by double dispatch.
 */
namespace Date.Filter
{
    public class InNDaysFromNowRule : IDateFilterRule
    {
        public IDateData FromDate { get;}

        public IDateData ToDate { get; }

        public int DaysOffset { get; }
        public bool IncludeNow { get; }

        public InNDaysFromNowRule(int daysOffset, bool includeNow)
        {
            DaysOffset = daysOffset;
            IncludeNow = includeNow;
            
            // When the current day is included, FromDate stays null, so IsSame must treat two null
            // start bounds as equal.
            if (!includeNow)
            {
                FromDate = DerivativeDateData.OneDayFromNow();
            }
            
            // The offset is shifted by one; for example, daysOffset 3 gives DaysFromNow(4).
            ToDate = DerivativeDateData.DaysFromNow(daysOffset + 1);
        }

        public bool IsSame(IDateFilterRule other)
        {
            if (!(other is InNDaysFromNowRule rule))
            {
                return default;
            }

            return
            ToDate.IsSame(rule.ToDate) &&
            (
            FromDate == null && rule.FromDate == null ||
            (FromDate != null && rule.FromDate != null && FromDate.IsSame(rule.FromDate))
            );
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
