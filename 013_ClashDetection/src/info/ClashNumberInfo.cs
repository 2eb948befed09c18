using System.Collections.Generic;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class ClashNumberInfo : GenericBaseInfo<ClashNumberField.RefreshData, MarkerInfoGuiElements.ClashNumberController>, ISingleInfoField, IRespondToIssueFieldChange
    {
        readonly MarkerComponent issue;
        readonly int? subClashIndex;

        long number = 0;

        protected override MarkerInfoGuiElements.ClashNumberController Controller => ge.clashNumberController;

        public ClashNumberInfo(MarkerComponent issue, int? subClashIndex)
        {
            this.issue = issue;
            this.subClashIndex = subClashIndex;
            number = GetNumber(subClashIndex, issue.selectedData.rclash);

            Init();
        }

        protected override ClashNumberField.RefreshData GetViewData()
        {
#if DESKTOP_BUILD
            bool isclickable =
                Evvirel.Clashes.ClashesAPI.Instance?.IsOpen() == true && 
                issue.selectedData.rclash?.TestGUID != null? 
                    Evvirel.Clashes.ClashesAPI.Instance.IsVisible(issue.selectedData.rclash.TestGUID)
                    : false;
#else
            bool isclickable = false;
#endif

            return new ClashNumberField.RefreshData()
            {
                isClickable = isclickable,
                number = number.ToString(),
                ClickHandler = ClickHandler
            };
        }

        void ClickHandler ()
        {
            var rclash = issue.selectedData.rclash;
            if (rclash != null)
            {
                Scene3DHelper.LoadSceneAndOpenClashDetectionWithTest(rclash.TestGUID, number);
            }
        }

        protected override bool HasDataForController()
        {
            return true;
        }


        void IRespondToIssueFieldChange.HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            if (MarkersHelper.HasChange(changes, issue, Marker.Field.Clash))
            {
                number = GetNumber(subClashIndex, issue.selectedData.rclash);
                RefreshViewData(true);
            }
        }

        private long GetNumber(int? subClashIndex, Marker.RClash rclash)
        {
            if (rclash != null)
            {
                if (!subClashIndex.HasValue)
                {
                    return rclash.Number;
                }
                else if (rclash.Items != null && subClashIndex.Value >= 0 && subClashIndex.Value < rclash.Items.Count)
                {
                    return rclash.Items[subClashIndex.Value].Number;
                }
            }
            return -1;
        }
    }
}
