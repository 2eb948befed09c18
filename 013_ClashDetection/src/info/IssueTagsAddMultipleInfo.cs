/*
 * Add variant of the tag diff field. IsAddInfo returning true makes the base merge the chosen tags
 * into each issue and create any new project tags. AddTags feeds tags in as if they had come back
 * from the editor.
 */
using System.Collections.Generic;
using static vim.Marker;

namespace info
{
	public class IssueTagsAddMultipleInfo : IssueTagsDiffMultipleInfo
	{
		public IssueTagsAddMultipleInfo(IssuesHolder issues) : base(issues) { }

		public void AddTags(List<string> tags)
		{
			ReturnFromEditHandler(tags);
		}
		
		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoTagsAddMultipleController;

		protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.TAGS_ADD;

		protected override bool IsAddInfo()
		{
			return true;
		}
	}
}
