/*
 * Builds the priority list filter from priority items that can be combined with OR or NOT. It has
 * no data refresh subscription here; its items are only relabelled when the language changes.
 */
using vim;

namespace issue.filter
{
    public class PriorityFilter : BaseListFilter<PriorityElement, IssuePriorityData, PriorityElementView>
    {
        public PriorityFilter() : base(IssueFilterRuleType.ByPriority, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssueFilterByPriority);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
        }

        private void RefreshElementsLocale()
        {
            // Asks each existing priority element to reload its text for the new language.
            foreach (PriorityElement item in this.elements)
            {
                item.RefreshLocale();
            }
        }
    }
}
