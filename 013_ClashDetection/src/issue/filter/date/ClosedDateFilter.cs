/*
 * Date filter for closed dates. It passes ByClosedDate and false to the base, as the created-date
 * filter does, and logs its own usage stat.
 */
using vim;

namespace issue.filter.date
{
	public class ClosedDateFilter : BaseDateFilter
	{
		public ClosedDateFilter() : base(IssueFilterRuleType.ByClosedDate, false)
		{
		}

		public override string GetHeaderCaptionLocaleKey()
		{
			return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByClosedDate);
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.ISSUE_FILTERS_APPLY_CLOSED_DATE);
		}
	}
}
