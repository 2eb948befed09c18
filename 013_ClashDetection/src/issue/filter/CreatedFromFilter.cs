/*
 * Builds the created-from list filter from localizable items that can be combined with OR or NOT.
 * No data event is subscribed here, so its items are never rebuilt by an event. They are only
 * relabelled when the language changes.
 */
using vim;

namespace issue.filter
{
    public class CreatedFromFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
    {
        public CreatedFromFilter() : base(IssueFilterRuleType.ByCreatedFrom, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssueFilterByCreatedFrom);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
        }

        private void RefreshElementsLocale()
        {
            // Walks the current elements and asks each one to reload its text in the new language.
            foreach (LocalizableStringElement item in this.elements)
            {
                item.RefreshLocale();
            }
        }
    }
}
