/*
 * Builds the grid X property filter from plain string items that can be combined with AND, OR or
 * NOT. Its items are rebuilt when the properties change.
 */
using vim;

namespace issue.filter.property
{
	public class GridXFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public GridXFilter() : base(IssueFilterRuleType.ByGridX, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByGridX);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
