/*
 * Builds the assignee list filter from localizable string items that can be combined with OR or
 * NOT. It rebuilds its items when the assignee tracker updates and relabels them when the language
 * changes.
 */
using vim;

namespace issue.filter
{
	public class AssigneeFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		public AssigneeFilter() : base(IssueFilterRuleType.ByAssigne, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByAssigne);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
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
