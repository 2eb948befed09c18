/*
 * Builds the assignee company list filter, whose items can be combined with OR or NOT. It rebuilds
 * its items from data when the companies tracker updates, and relabels them when the language
 * changes.
 */
using vim;

namespace issue.filter
{
	public class AssigneeCompanyFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		public AssigneeCompanyFilter() : base(IssueFilterRuleType.ByAssigneeCompany, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByAssigneeCompany);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnCompaniesTrackerUpdated += RefreshFromData;
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Relabels only the elements already in the list, so an empty list does nothing.
			foreach (LocalizableStringElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
