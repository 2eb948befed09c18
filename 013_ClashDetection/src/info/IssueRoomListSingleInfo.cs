/*
 * Supplies the room value for the room list in the issue info panel. The value is read from the
 * issue's Prop data or from its RClashItem, while a plain ClashItem always yields null. The base
 * GetViewData chooses between these getters.
 */
using static vim.Marker;

namespace info
{
	public class IssueRoomListSingleInfo : IssueLocationListSingleInfo
	{
		public IssueRoomListSingleInfo(MarkerComponent issue, ClashPair? clashId) : base(issue, clashId) { }

		protected override InfoListField.RefreshData GetViewData()
		{
			return GetViewData(data, this.clashId, GetMetaRClash, GetMetaClash, GetMetaIssue);
		}

		protected override MarkerInfoGuiElements.ListFieldController Controller => ge.roomController;

		private string GetMetaIssue(Prop data) => data.Room;
		private string GetMetaClash(ClashItem clash) => null;
		private string GetMetaRClash(RClashItem rclash) => rclash.Room;
	}
}
