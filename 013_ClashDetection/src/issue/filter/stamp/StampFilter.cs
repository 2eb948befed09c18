/*
 * Builds the stamp list filter from stamp items that can be combined with OR or NOT. It rebuilds
 * its items when the stamp tracker updates and relabels them when the language changes.
 */
namespace issue.filter.stamp
{
	public class StampFilter : BaseListFilter<StampElement, StampData, StampElementView>
	{
		public StampFilter() : base(IssueFilterRuleType.ByStamp2, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(vim.StatActionType.IssueFilterByStamp);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnStampTrackerUpdated += RefreshFromData;
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Relabels only the elements already in the list, so an empty list does nothing.
			foreach (StampElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
