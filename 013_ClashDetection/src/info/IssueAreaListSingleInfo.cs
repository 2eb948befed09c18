/*
 * Area list field for one issue. It reuses the location-list base with selectors that read the
 * area from the marker properties or from a clash-analysis item. The plain-clash selector returns
 * null. The text is shown through the area controller on the GUI elements.
 */
using vim;


namespace info
{
    using Marker = vim.Marker;
    public class IssueAreaListSingleInfo : IssueLocationListSingleInfo
    {
        public IssueAreaListSingleInfo(MarkerComponent issue, ClashPair? clashId) : base(issue, clashId)
        {
        }

        protected override InfoListField.RefreshData GetViewData()
        {
            return GetViewData(data, clashId, GetMetaRClash, GetMetaClash, GetMetaIssue);
        }

        protected override MarkerInfoGuiElements.ListFieldController Controller
        {
            get
            {
                return ge.areaController;
            }
        }

        string GetMetaIssue(Marker.Prop data)
        {
            return data.Area;
        }
        string GetMetaClash(Marker.ClashItem clash)
        {
            return null;
        }
        string GetMetaRClash(Marker.RClashItem rclash)
        {
            return rclash.Area;
        }
    }
}
