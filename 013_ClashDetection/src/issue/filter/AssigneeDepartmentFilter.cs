/*
 * Builds the assignee department list filter from localizable string items that can be combined
 * with OR or NOT. It keeps its list in step with the departments tracker and with the current
 * language.
 */
using vim;

namespace issue.filter
{
    public class AssigneeDepartmentFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
    {
        public AssigneeDepartmentFilter() : base(IssueFilterRuleType.ByAssigneeDepartment, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssueFilterByAssigneeDepartment);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // A departments tracker update rebuilds the item list through the base
            // RefreshFromData.
            eventDispatcher.OnDepartmentsTrackerUpdated += RefreshFromData;
            eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
        }

        private void RefreshElementsLocale()
        {
            // Updates the display text of every existing element in place for the new language.
            foreach (LocalizableStringElement item in this.elements)
            {
                item.RefreshLocale();
            }
        }
    }
}
