/*
 * Day-count entry producing MoreThanNDaysAgoRule; returns null while the field is empty, and
 * Refresh(null) clears it.
 */
using Date.Filter;

namespace issue.filter.date
{
	public class MoreThanNDaysAgoItemView : BaseDaysInputView
	{
		
		public void Refresh(MoreThanNDaysAgoRule rule)
		{
			Refresh((ushort?)rule?.DaysOffset);
		}

		public override IDateFilterRule TryGetRule()
		{
			if (value.HasValue)
			{
				return new MoreThanNDaysAgoRule(value.Value);
			}
			return null;
		}
	}
}
