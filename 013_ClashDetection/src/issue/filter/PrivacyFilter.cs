/*
 * Builds the privacy filter from plain string items that can be combined with OR or NOT, and it
 * subscribes to no extra events.
 */
using vim;

namespace issue.filter
{
	public class PrivacyFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public PrivacyFilter() : base(IssueFilterRuleType.ByPrivacy, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByPrivacy);
		}
	}
}
