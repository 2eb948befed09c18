/*
 * Date filter for deadlines. Unlike the created and closed filters, it passes true to the base,
 * and it logs the deadline usage stat.
 */
using UnityEngine;
using vim;

namespace issue.filter.date
{
	public class DeadlineFilter : BaseDateFilter
	{
		public DeadlineFilter() : base(IssueFilterRuleType.ByDeadline, true)
		{
		}

		public override string GetHeaderCaptionLocaleKey()
		{
			return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByDeadline);
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.ISSUE_FILTERS_APPLY_DEADLINE);
		}
	}
}
