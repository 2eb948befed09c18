/*
 * Binds the boolean linked-to-issue core filter and presenter to the shared list-filter base,
 * tagging usage stats as IssueLink.
 */
namespace ClashDetection.ResultsPanel
{
	public class LinkedToIssueFilterController : BaseClashResultListFilterController<bool, LinkedToIssueCoreFilter, LinkedToIssueFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.IssueLink;
		
		public LinkedToIssueFilterController(LinkedToIssueCoreFilter coreFilter, LinkedToIssueFilterPresenter presenter) : base(coreFilter, presenter)
		{
		}
	}
}
