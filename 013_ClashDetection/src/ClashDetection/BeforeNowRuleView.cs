/*
 * A rule view with no input that always yields a new BeforeNowRule.
 */
using Date.Filter;

namespace ClashDetection
{
    public class BeforeNowRuleView : BaseRuleView
    {
        public override IDateFilterRule TryGetRule()
        {
            return new BeforeNowRule();
        }
    }
}
