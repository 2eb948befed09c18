/*
 * Shows the level values of one marker by passing three level getters to the shared list builder
 * in IssueLocationListSingleInfo, and uses its own list controller.
 */
namespace info
{
	public class IssueLevelListSingleInfo : IssueLocationListSingleInfo
	{
		public IssueLevelListSingleInfo (MarkerComponent issue, ClashPair? clashId) : base (issue, clashId)
		{
		}

		protected override InfoListField.RefreshData GetViewData ()
		{
			// The getter order must match the base signature: rclash getter, then clash getter,
			// then marker-prop getter.
			return GetViewData (data,
			                    clashId,
			                    GetMetaRClash,
			                    GetMetaClash,
			                    GetMetaIssue
			                   );
		}

		protected override MarkerInfoGuiElements.ListFieldController Controller
		{
			get {
				return ge.levelController;
			}
		}

		#region implemented abstract members of IssueLocationListSingleInfo

		private string GetMetaIssue (vim.Marker.Prop data)
		{
			return data.Level;
		}

		private string GetMetaClash (vim.Marker.ClashItem clash)
		{
			return clash.Level;
		}

		private string GetMetaRClash (vim.Marker.RClashItem rclash)
		{
			return rclash.Level;
		}

		#endregion
	}
}
