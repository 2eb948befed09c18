/*
 * A rule view with no input that always yields a new NotSetRule.
 */
using Date.Filter;

namespace ClashDetection
{
    public class NotSetRuleView : BaseRuleView
    {
        public override IDateFilterRule TryGetRule()
        {
            return new NotSetRule();
        }
    }
}
