/*
 * Toggle field showing whether the current user watches one issue. Its state comes from
 * MarkersHelper.UserIsWatcher. It is interactable only while change operations are globally
 * enabled and the EditIAmWathcher operation is enabled for the marker. A click toggles watching at
 * once, and the field rebuilds and notifies whenever this issue's watchers change. It always
 * registers with its controller.
 */
using System.Collections.Generic;
using static Markers2;


namespace info
{
    public class IssueIAmWatchingSingleInfo : GenericBaseInfo<ToggleInfoSingleField.RefreshData, MarkerInfoGuiElements.ToggleFieldController>, IRespondToIssueFieldChange, ISingleInfoField, ICommonInfoField
    {
        protected MarkerComponent issue;
        protected vim.Marker marker;

        protected override MarkerInfoGuiElements.ToggleFieldController Controller
        {
            get
            {
                return ge.iAmWatchingThisSingleController;
            }
        }

        public IssueIAmWatchingSingleInfo(MarkerComponent issue)
        {
            this.issue = issue;
            this.marker = issue.data;

            Init();
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // Changes to other fields or other issues are ignored.
            if (MarkersHelper.HasChange(changes, this.issue, vim.Marker.Field.Watchers))
            {
                RefreshViewData(true);
            }
        }

        protected override bool HasDataForController()
        {
            return true;
        }

        protected override ToggleInfoSingleField.RefreshData GetViewData()
        {
            return new ToggleInfoSingleField.RefreshData
            {
                EditHandler = HandleToggle,
                isIntercatable = GlobalObservers.isChangeOperationsEnabled.Value && (MarkersHelper.IsEnabled(vim.Marker.OP.EditIAmWathcher, marker) || MarkersHelper.IsEnabled(vim.Marker.OP.EditIAmWathcher, marker)),
                state = MarkersHelper.UserIsWatcher(marker)
            };
        }
        void HandleToggle()
        {
            // Passes true, as the single-issue apply paths in the assignee and deadline fields
            // also do.
            MarkersHelper.ToggleIAmWatcher(marker, true);
        }
    }
}
