using vim;

namespace issue.filter.property
{
	using Marker = vim.Marker;
	/// <summary>
	/// Source file list. It is offered only when clashes exist, and is rebuilt whenever properties
	/// change.
	/// </summary>
	public class SourceFileFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
	{
		public override bool IsAvailable => Marker.api.IsExistClashes();

		public SourceFileFilter() : base(IssueFilterRuleType.BySourceFile, IssueFilterSet.AND_OR_NOT)
		{
		}

		public override void LogUsageStat()
		{
			Statistics.AddStat(StatActionType.IssueFilterBySourceFile);
		}

		override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			base.SubscribeToEvents(eventDispatcher);
			eventDispatcher.OnPropertiesChanged += RefreshFromData;
		}
	}
}
