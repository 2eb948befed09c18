/*
 * Builds the stamp category list filter from plain string items that can be combined with OR or
 * NOT. Its items are rebuilt whenever the stamp tracker updates.
 */
namespace issue.filter.stamp
{
    public class CategoryFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public CategoryFilter() : base(IssueFilterRuleType.ByStampCategory, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(vim.StatActionType.IssueFilterByStampCategory);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // A stamp tracker update rebuilds the category items through the base RefreshFromData.
            eventDispatcher.OnStampTrackerUpdated += RefreshFromData;
        }
    }
}
