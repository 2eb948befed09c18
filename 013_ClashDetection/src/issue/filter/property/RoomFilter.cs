/*
 * Builds the room property filter from plain string items that can be combined with AND, OR or
 * NOT. Its items are rebuilt whenever the properties change.
 */
namespace issue.filter.property
{
    public class RoomFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public RoomFilter() : base(IssueFilterRuleType.ByRoom, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(vim.StatActionType.IssueFilterByRoom);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // Each properties change rebuilds the items through the base RefreshFromData.
            eventDispatcher.OnPropertiesChanged += RefreshFromData;
        }
    }
}
