/*
 * Builds the area property filter from plain string items that can be combined with AND, OR or
 * NOT. Its items are rebuilt whenever the properties change.
 */
namespace issue.filter.property
{
    public class AreaFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public AreaFilter() : base(IssueFilterRuleType.ByArea, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(vim.StatActionType.IssueFilterByArea);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // A properties change rebuilds the item list through the base RefreshFromData.
            eventDispatcher.OnPropertiesChanged += RefreshFromData;
        }
    }
}
