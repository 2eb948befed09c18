/*
 * Lists zone values for one issue by handing three getters to the shared location list builder:
 * the issue's Prop and each rclash item supply their Zone, and plain clash items supply null.
 */
using M = MarkerComponent;

namespace info {
    public class IssueZoneListSingleInfo : IssueLocationListSingleInfo {
        public IssueZoneListSingleInfo(M issue, ClashPair? clashId) : base(issue, clashId) { }

        protected override InfoListField.RefreshData GetViewData() {
            return IssueLocationListSingleInfo.GetViewData(data, clashId, GetMetaRClash, GetMetaClash, GetMetaIssue);
        }

        protected override MarkerInfoGuiElements.ListFieldController Controller => ge.zoneController;

        string GetMetaIssue(vim.Marker.Prop data) {
            return data.Zone;
        }
        string GetMetaClash(vim.Marker.ClashItem clash) {
            return null;
        }

        string GetMetaRClash(vim.Marker.RClashItem rclash) {
            return rclash.Zone;
        }
    }
}
