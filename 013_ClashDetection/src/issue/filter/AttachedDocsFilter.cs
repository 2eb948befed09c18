/*
 * Builds the attached documents filter from plain string items. Its items can be combined with AND
 * as well as OR and NOT, and they are rebuilt whenever the doc issues tracker updates.
 */
using vim;

namespace issue.filter
{
	public class AttachedDocsFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public AttachedDocsFilter() : base(IssueFilterRuleType.ByAttachedDocs, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByAttachedDoc);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnDocIssuesTrackerUpdated += RefreshFromData;
		}
	}
}
