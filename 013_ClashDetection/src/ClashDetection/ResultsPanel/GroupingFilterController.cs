/*
 * Binds the boolean grouping core filter and presenter to the shared list-filter base, tagging
 * usage stats as Grouping.
 */
namespace ClashDetection.ResultsPanel
{
	public class GroupingFilterController : BaseClashResultListFilterController<bool, GroupingCoreFilter, GroupingFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Grouping;
		
		public GroupingFilterController(GroupingCoreFilter coreFilter, GroupingFilterPresenter presenter) : base(coreFilter, presenter)
		{
		}
	}
}
