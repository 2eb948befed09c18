/*
 * Builds the reporter list filter from localizable items that can be combined with OR or NOT. Its
 * items are rebuilt when the assignee tracker updates and relabelled on a language change.
 */
using vim;

namespace issue.filter
{
	public class ReporterFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		public ReporterFilter() : base(IssueFilterRuleType.ByReporter, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByReporter);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Relabels only the elements already in the list.
			foreach (LocalizableStringElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
