/*
 * Supplies the status field of a single issue's info panel from that issue's integration data.
 * HasDataForController decides whether the field applies at all. GetViewData builds the
 * ProcoreInfoStatus.RefreshData, and HandleFieldChanged rebuilds it when this issue's Procore
 * field changes.
 */
using info;
using static info.MarkerInfoGuiElements;
using static Markers2;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Daltalia.Localization;

namespace info
{
    using Marker = vim.Marker;
    using Color = UnityEngine.Color;
    public class ProcoreStatusSingleInfo : GenericBaseInfo<ProcoreInfoStatus.RefreshData, ProcoreStatusFieldController>, ISingleInfoField, ICommonInfoField, IRespondToIssueFieldChange
    {
        private MarkerComponent issue;

        public ProcoreStatusSingleInfo(MarkerComponent issue)
        {
            this.issue = issue;
            Init();
        }

        protected override ProcoreStatusFieldController Controller => ge.procoreStatusFieldController;

        /// <summary>
        /// Changes to other fields, or to other issues, are ignored.
        /// </summary>
        public void HandleFieldChanged(List<IssueChange> changes)
        {
            if (MarkersHelper.HasChange(changes, issue, Marker.Field.Procore))
            {
                RefreshViewData(true);
            }
        }

        protected override ProcoreInfoStatus.RefreshData GetViewData()
        {
            var status = issue.data.Status;
            ProcoreStatus pStatus = ProcoreHelper.GetProcoreStatus(issue.data);
            // Because && stops on false, pStatus is not dereferenced on the next line when it is
            // null.
            bool isNumberAlwaysShowed = pStatus?.IsNeedShowNumber() ?? false;
            bool isNumberBeforeCaption = isNumberAlwaysShowed && pStatus.IsNumberBeforeCaption();

            // When a number is shown the caption is black; otherwise its colour comes from the
            // issue's own entry in MarkersHelper.statuses.
            Color textColor = isNumberAlwaysShowed ? Color.black : MarkersHelper.statuses[status].color;
            string caption = pStatus?.GetCaption();
            // With no integration caption, the localized text of the issue's own status is used
            // instead.
            if (string.IsNullOrEmpty(caption))
            {
                caption = LocalizationImpl.Instance.Localize(MarkersHelper.statuses[status].text);
            }

            return new ProcoreInfoStatus.RefreshData()
            {
                numberCaption = isNumberAlwaysShowed ? ProcoreHelper.GetRFINumber(issue.data) : null,
                url = isNumberAlwaysShowed ? ProcoreHelper.GetRFIUrl(issue.data) : null,
                isNumberBeforeCaption = isNumberBeforeCaption,
                statusCaption = caption,
                statusColor = textColor
            };
        }

        protected override bool HasDataForController()
        {
            return ProcoreHelper.IsRFIIntegrationActive && issue != null && ProcoreHelper.IsProcore(issue.data);
        }
    }
}
