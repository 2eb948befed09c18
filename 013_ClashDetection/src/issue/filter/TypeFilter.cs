/*
 * Builds the type list filter for the ByType3 rule. It allows only OR combination, and it relabels
 * its localizable items when the language changes.
 */
using vim;

namespace issue.filter
{
	public class TypeFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
	{
		public TypeFilter() : base(IssueFilterRuleType.ByType3, IssueFilterSet.OR)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByType);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnLanguageChanged += this.RefreshElementsLocale;
		}

		private void RefreshElementsLocale()
		{
			// Reloads each existing element's text for the new language.
			foreach (LocalizableStringElement item in this.elements)
			{
				item.RefreshLocale();
			}
		}
	}
}
