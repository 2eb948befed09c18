/*
 * Removal side of the batch watchers edit: IsAddInfo returns false, so the selected users' emails
 * go to the removal list, applied in the WATCHERS_REMOVE slot through its own controller.
 */
namespace info {
    public class IssueWatchersRemoveMultipleInfo : IssueWatchersDiffMultipleInfo {
        protected override InfoFieldsApplyOrder GetApplyOrder() {
            return InfoFieldsApplyOrder.WATCHERS_REMOVE;
        }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller => ge.infoWatchersRemoveMultipleController;

        protected override bool IsAddInfo() {
            return false;
        }

        public IssueWatchersRemoveMultipleInfo(IssuesHolder issues)
            : base(issues) {
        }
    }
}
