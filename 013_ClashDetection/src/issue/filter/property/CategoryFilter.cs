/*
 * Builds the category property filter from plain string items that can be combined with AND, OR or
 * NOT. It is available only when clashes exist, and its items are rebuilt whenever the properties
 * change.
 */
using vim;

namespace issue.filter.property
{
	using Marker = vim.Marker;
	public class CategoryFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		/// <summary>
		/// When this is false, FilteringComponent marks the header as filtered out.
		/// </summary>
		public override bool IsAvailable => Marker.api.IsExistClashes();

		public CategoryFilter() : base(IssueFilterRuleType.ByCategory, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByCategory);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
