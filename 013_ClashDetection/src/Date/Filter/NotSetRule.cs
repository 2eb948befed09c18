/*
 * The empty rule with neither bound. Any two instances count as the same, and it serializes to a
 * type field only.
 */
namespace Date.Filter
{
    public class NotSetRule : IDateFilterRule
    {
        public IDateData FromDate => null;
        public IDateData ToDate => null;

        public bool IsSame(IDateFilterRule other)
        {
            return other is NotSetRule;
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
