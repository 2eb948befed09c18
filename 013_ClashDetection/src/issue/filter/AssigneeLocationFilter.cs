/*
 * Builds the assignee location list filter, whose items can be combined with OR or NOT. It
 * rebuilds its items from data when the locations tracker updates, and relabels them when the
 * language changes.
 */
using vim;

namespace issue.filter
{
	public class AssigneeLocationFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		public AssigneeLocationFilter() : base(IssueFilterRuleType.ByAssigneeLocation, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByAssigneeLocation);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnLocationsTrackerUpdated += RefreshFromData;
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Updates the display text of each existing element for the new language.
			foreach (LocalizableStringElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
