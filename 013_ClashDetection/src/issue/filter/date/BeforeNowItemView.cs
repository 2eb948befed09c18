/*
 * Fixed entry with no input; always yields a new BeforeNowRule.
 */
using Date.Filter;

namespace issue.filter.date
{
	public class BeforeNowItemView : BaseItemView
	{
		public override IDateFilterRule TryGetRule()
		{
			return new BeforeNowRule();
		}
	}
}
