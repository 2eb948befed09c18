/*
 * Builds the zone property filter from plain string items that can be combined with AND, OR or
 * NOT. Its items are rebuilt whenever the properties change.
 */
namespace issue.filter.property
{
    public class ZoneFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public ZoneFilter() : base(IssueFilterRuleType.ByZone, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(vim.StatActionType.IssueFilterByZone);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // Each properties change rebuilds the items through the base RefreshFromData.
            eventDispatcher.OnPropertiesChanged += RefreshFromData;
        }
    }
}
