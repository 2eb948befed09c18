/*
 * Clash field for one issue and one clash pair, together with the provider the clash view reads
 * its data from. IssueClashSingleInfo builds view data holding the clash id and a new
 * ClashInfoProvider over the issue. It registers with the clash controller only when the issue is
 * non-null and rebuilds its data when the issue's status changes. ClashInfoProvider answers every
 * lookup from issue.selectedData: old and new clash items for a pair, ids by index, red ids,
 * old-clash status and the A/B selection colors.
 */
using System.Collections.Generic;
using static Markers2;
using UnityEngine;
using aux;


namespace info
{
    public class IssueClashSingleInfo : GenericBaseInfo<GUIClashInfo.RefreshData, MarkerInfoGuiElements.ClashFieldController>, ISingleInfoField, ICommonInfoField, IRespondToIssueFieldChange
    {
        MarkerComponent issue;
        ClashPair clashId;

        public IssueClashSingleInfo(MarkerComponent issue, ClashPair clashId)
        {
            this.issue = issue;
            this.clashId = clashId;

            Init();
        }
        protected override MarkerInfoGuiElements.ClashFieldController Controller
        {
            get
            {
                return ge.clashFieldController;
            }
        }

        /// <summary>
        /// A new provider is made on each refresh; its lookups read issue.selectedData at the time
        /// they are called.
        /// </summary>
        protected override GUIClashInfo.RefreshData GetViewData()
        {
            return new GUIClashInfo.RefreshData()
            {
                clashId = clashId,
                comp = new ClashInfoProvider(this.issue)
            };
        }

        /// <summary>
        /// With no issue, View clears the clash controller instead of giving it this provider.
        /// </summary>
        protected override bool HasDataForController()
        {
            return this.issue != null;
        }
        public void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // Only a status change of this issue triggers a rebuild with notification.
            if (MarkersHelper.HasChange(changes, issue, vim.Marker.Field.Status))
            {
                RefreshViewData(true);
            }
        }
    }

    public class ClashInfoProvider : IHasClashInfo
    {
        public readonly MarkerComponent issue;
        public ClashInfoProvider(MarkerComponent issue)
        {
            this.issue = issue;
        }
        /// <summary>
        /// A pair without a value returns null without reading selectedData.
        /// </summary>
        public vim.Marker.RClashItem GetNewClashItem(ClashPair? clashIdP)
        {
            if (clashIdP.HasValue)
            {
                var clashId = clashIdP.Value;
                return MarkersHelper.GetNewClashItem(issue.selectedData, clashId);
            }
            return null;
        }
        /// <summary>
        /// Same rule as for new items: no pair, no lookup, null result.
        /// </summary>
        public vim.Marker.ClashItem GetOldClashItem(ClashPair? clashIdP)
        {
            if (clashIdP.HasValue)
            {
                var clashId = clashIdP.Value;
                return MarkersHelper.GetOldClashItem(issue.selectedData, clashId);
            }
            return null;
        }
        /// <summary>
        /// The index and selectedData go to a checked builder that returns a nullable pair.
        /// </summary>
        public ClashPair? GetClashIDs(int indx)
        {
            return MarkersHelper.CreateClashIDsWithCheck(issue.selectedData, indx);
        }

        public HashSet<ClashId5> DetermineClashRedIds()
        {
            return ClashHelper.DetermineClashRedIds(issue.selectedData);
        }

        public ui.clashgroup.ClashView.Status GetOldClashStatusData(vim.Marker.ClashItem clashItem)
        {
            return ui.clashgroup.ClashView.GetOldClashStatusData(issue.selectedData, clashItem);
        }

        public void Colors(out Color32 colorA, out Color32 colorB)
        {
            // When an analysis result exists, its selection colors are used; otherwise fixed fully
            // opaque fallback colors.
            if (issue.selectedData.rclash != null)
            {
                colorA = issue.selectedData.rclash.ColorSelectionA.ToColor32();
                colorB = issue.selectedData.rclash.ColorSelectionB.ToColor32();
            }
            else
            {
                colorA = new Color32(201, 41, 41, 255);
                colorB = new Color32(44, 185, 44, 255);
            }
        }
    }
}
