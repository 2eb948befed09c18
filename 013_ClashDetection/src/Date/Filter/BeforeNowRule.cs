/*
 * A rule with no lower bound and tomorrow (relative to now) as its upper bound. DateFilterLogic
 * treats the upper bound as exclusive, so anything up to and including today matches. Any two
 * instances compare equal.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class BeforeNowRule : IDateFilterRule
    {
        public IDateData FromDate => null;
        public IDateData ToDate { get; }

        public BeforeNowRule()
        {
            ToDate = DerivativeDateData.OneDayFromNow();
        }

        public bool IsSame(IDateFilterRule other)
        {
            return other is BeforeNowRule;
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
