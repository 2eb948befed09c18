/*
 * Builds the watchers list filter from localizable items. Because an issue can have several
 * watchers, its items can be combined with AND as well as OR and NOT. They are rebuilt when the
 * assignee tracker updates and relabelled on a language change.
 */
using vim;

namespace issue.filter
{
    public class WatcherFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
    {
        public WatcherFilter() : base(IssueFilterRuleType.ByWatchers, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssueFilterByWatchers);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // The assignee tracker is the data source for the watcher items too.
            eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
            eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
        }

        private void RefreshElementsLocale()
        {
            foreach (LocalizableStringElement item in this.elements)
            {
                item.RefreshLocale();
            }
        }
    }
}
