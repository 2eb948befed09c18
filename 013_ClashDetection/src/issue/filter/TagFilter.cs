/*
 * Builds the tag filter from plain string items that can be combined with AND, OR or NOT. It
 * rebuilds its items whenever the tags change.
 */
using vim;

namespace issue.filter
{
	public class TagFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public TagFilter() : base(IssueFilterRuleType.ByTag, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByTag);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnTagsChanged += RefreshFromData;
		}
	}
}
