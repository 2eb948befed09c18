/*
 * Remove variant of the tag diff field. IsAddInfo returning false makes the base strip the chosen
 * tags from each issue and hides the editor's add button.
 */
using static vim.Marker;

namespace info
{
	public class IssueTagsRemoveMultipleInfo : IssueTagsDiffMultipleInfo
	{
		public IssueTagsRemoveMultipleInfo(IssuesHolder issues) : base(issues) { }

		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoTagsRemoveMultipleController;

		protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.TAGS_REMOVE;

		protected override bool IsAddInfo()
		{
			return false;
		}
	}
}
