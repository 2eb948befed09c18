/*
 * Builds the status list filter from status items that can be combined with OR or NOT. It supplies
 * its own header caption key and relabels its items when the language changes.
 */
using markup;

namespace issue.filter
{
	public class StatusFilter : BaseListFilter<StatusElement, MarkersHelper.Status, StatusElementView>
	{
		public StatusFilter() : base(IssueFilterRuleType.ByStatus, IssueFilterSet.OR_NOT)
		{
		}

		/// <summary>
		/// The caption key comes from the shared helper for the ByStatus rule.
		/// </summary>
		public override string GetHeaderCaptionLocaleKey()
		{
			return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByStatus);
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(vim.StatActionType.IssueFilterByStatus);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			foreach (StatusElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
