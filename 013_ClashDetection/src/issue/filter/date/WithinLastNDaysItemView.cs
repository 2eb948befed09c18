/*
 * Day-count entry producing WithinLastNDaysRule; an empty field gives a null rule, and
 * Refresh(null) clears it.
 */
using Date.Filter;

namespace issue.filter.date
{
	public class WithinLastNDaysItemView : BaseDaysInputView
	{
		public void Refresh(WithinLastNDaysRule rule)
		{
			Refresh((ushort?)rule?.DaysOffset);
		}

		public override IDateFilterRule TryGetRule()
		{
			if (value.HasValue)
			{
				return new WithinLastNDaysRule(value.Value);
			}
			return null;
		}
	}
}
