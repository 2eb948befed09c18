/*
 * Supplies the space value for the space list in the issue info panel. The value is read from the
 * issue's Prop data or from its RClashItem, while a plain ClashItem always yields null. The base
 * GetViewData chooses between these getters.
 */
using static vim.Marker;

namespace info
{
	public class IssueSpaceListSingleInfo : IssueLocationListSingleInfo
	{
		public IssueSpaceListSingleInfo(MarkerComponent issue, ClashPair? clashId) : base(issue, clashId) { }

		protected override InfoListField.RefreshData GetViewData()
		{
			return GetViewData(data, clashId, GetMetaRClash, GetMetaClash, GetMetaIssue);
		}

		protected override MarkerInfoGuiElements.ListFieldController Controller => ge.spaceController;

		private string GetMetaIssue(Prop data) => data.Space;
		private string GetMetaClash(ClashItem clash) => null;
		private string GetMetaRClash(RClashItem rclash) => rclash.Space;
	}
}
