/*
 * Builds the discipline property filter from string items that can be combined with AND, OR or
 * NOT. It is offered only when clashes exist, and its items are rebuilt whenever the properties
 * change.
 */
using vim;

namespace issue.filter.property
{
	using Marker = vim.Marker;
	public class DisciplineFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		/// <summary>
		/// A false value hides this filter's header in the filter list.
		/// </summary>
		public override bool IsAvailable => Marker.api.IsExistClashes();

		public DisciplineFilter() : base(IssueFilterRuleType.ByDiscipline, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByDiscipline);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
