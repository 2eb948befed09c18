/*
 * Add variant of the watcher diff field. IsAddInfo returns true, AddWatchers feeds users in as if
 * they had come back from the editor, and the field is applied at the WATCHERS_ADD step.
 */
using System.Collections.Generic;
using static vim.Marker;

namespace info
{
	public class IssueWatchersAddMultipleInfo : IssueWatchersDiffMultipleInfo
	{
		public IssueWatchersAddMultipleInfo(IssuesHolder issues) : base(issues) { }

		public void AddWatchers(List<UserSelectableData> watchers)
		{
			ReturnFromEditHandler(watchers);
		}

		protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.WATCHERS_ADD;

		protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoWatchersAddMultipleController;

		protected override bool IsAddInfo()
		{
			return true;
		}
	}
}
