/*
 * Feeds the RFIInfoResultedIn view of a single issue with the title and URL read from the issue's
 * data. The field is shown only when ProcoreHelper.IsProcoreRFI holds for that data.
 */
using static info.MarkerInfoGuiElements;
using static Markers2;
using System.Collections.Generic;

namespace info
{
    public class RFIResultedInSingleInfo : GenericBaseInfo<RFIInfoResultedIn.RefreshData, RFIResultedInFieldController>, ISingleInfoField, ICommonInfoField, IRespondToIssueFieldChange
    {
        private MarkerComponent issue;

        public RFIResultedInSingleInfo(MarkerComponent issue)
        {
            this.issue = issue;
            Init();
        }

        protected override RFIResultedInFieldController Controller => ge.rfiResultedInFieldController;

        /// <summary>
        /// Rebuilds the view only when this issue's Procore field is among the changes.
        /// </summary>
        public void HandleFieldChanged(List<IssueChange> changes)
        {
            if (MarkersHelper.HasChange(changes, issue, vim.Marker.Field.Procore))
            {
                RefreshViewData(true);
            }
        }

        protected override RFIInfoResultedIn.RefreshData GetViewData()
        {
            return new RFIInfoResultedIn.RefreshData
            {
                caption = ProcoreHelper.GetRFITitle(issue.data),
                url = ProcoreHelper.GetRFIUrl(issue.data)
            };
        }

        protected override bool HasDataForController()
        {
            // Unlike the status field's check, this one does not include IsRFIIntegrationActive.
            return issue != null && ProcoreHelper.IsProcoreRFI(issue.data);
        }
    }
}
