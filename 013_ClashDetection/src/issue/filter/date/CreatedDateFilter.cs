/*
 * Date filter for the created date. It passes ByCreatedDate and false to the base and records its
 * own usage stat when applied.
 */
using vim;

namespace issue.filter.date
{
	public class CreatedDateFilter : BaseDateFilter
	{
		public CreatedDateFilter() : base(IssueFilterRuleType.ByCreatedDate, false)
		{
		}

		public override string GetHeaderCaptionLocaleKey()
		{
			return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByCreatedDate);
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.ISSUE_FILTERS_APPLY_CREATED_DATE);
		}
	}
}
