/*
 * Builds the level property filter from plain string items that can be combined with AND, OR or
 * NOT. Its items are rebuilt when the properties change.
 */
using vim;

namespace issue.filter.property
{
	public class LevelFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public LevelFilter() : base(IssueFilterRuleType.ByLevel, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByLevel);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
