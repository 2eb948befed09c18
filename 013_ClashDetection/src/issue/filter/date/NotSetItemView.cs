/*
 * Fixed entry with no input; always yields a new NotSetRule.
 */
using Date.Filter;

namespace issue.filter.date
{
	public class NotSetItemView : BaseItemView
	{
		public override IDateFilterRule TryGetRule()
		{
			return new NotSetRule();
		}
	}
}
