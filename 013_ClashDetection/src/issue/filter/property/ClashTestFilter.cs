/*
 * Builds the clash test property filter from string items that can be combined with AND, OR or
 * NOT. It is available only while clashes exist, and its items are rebuilt when the properties
 * change.
 */
using vim;

namespace issue.filter.property
{
	using Marker = vim.Marker;
	public class ClashTestFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		/// <summary>
		/// This is checked again on each availability update, not cached.
		/// </summary>
		public override bool IsAvailable => Marker.api.IsExistClashes();

		public ClashTestFilter() : base(IssueFilterRuleType.ByTest, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterByTest);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
