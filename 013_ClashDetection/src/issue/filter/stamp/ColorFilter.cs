/*
 * Builds the stamp color list filter from color items that can be combined with OR or NOT. The set
 * of items is not refreshed by any event here; the items are only relabelled when the language
 * changes.
 */
using markup;

namespace issue.filter.stamp
{
	public class ColorFilter : BaseListFilter<ColorElement, ColorTypeEnum, ColorElementView>
	{
		public ColorFilter() : base(IssueFilterRuleType.ByStampColor, IssueFilterSet.OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(vim.StatActionType.IssueFilterByStampColor);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Asks each existing color element to reload its text for the new language.
			foreach (ColorElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
