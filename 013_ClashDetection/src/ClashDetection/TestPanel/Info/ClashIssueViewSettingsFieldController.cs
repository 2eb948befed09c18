/*
 * Shows and edits the issue view settings of one clash test. Opening the edit view passes the
 * test's IssueViewSettings and the access flag to the ClashIssueViewSettings popup. A result that
 * is not cancelled is written back through ClashTestsManager. A warning caption is produced only
 * when the screenshot appearance template type is UserAT. Popup visibility is tracked by a
 * PopupVisibilityObserver.
 */
using static Evvirel.Clashes.ClashesAPI;
using System;

namespace ClashDetection.TestPanel.Info
{
    public class ClashIssueViewSettingsFieldController : BaseSingleEditFieldController<ClashTestFieldEditableInfo.RefreshData, ClashIssueViewSettingsEditableInfo>
    {
        /// <summary>
        /// The int stored in the appearance Type is mapped onto these members by position: White is
        /// 0, NoAppearance is 1 and UserAT is 2.
        /// </summary>
        private enum ATTypeEnum
        {
            White,
            NoAppearance,
            UserAT
        }
        private PopupVisibilityObserver<ClashDetection.ClashIssueViewSettings.ClashIssueViewSettings> isEditViewVisibleProp = new PopupVisibilityObserver<ClashDetection.ClashIssueViewSettings.ClashIssueViewSettings>();
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        public ClashIssueViewSettingsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, false)
        {
        }

        protected override ClashIssueViewSettingsEditableInfo GetView(ClashTestSettingsPanel view) => view.clashIssueViewSettingsInfo;

        protected override ClashTestFieldEditableInfo.RefreshData GetViewData() => GetBaseData();

        protected override void TryOpenEditView(bool hasAccess)
        {
            var ivs = clashTest.Data?.Revision?.Customization?.IssueViewSettings;
            // A test without revision, customization or issue view settings opens no popup.
            if (ivs is null) return;

            ClashIssueViewSettings.ClashIssueViewSettings.Instance.Open(ivs.Value, hasAccess, ClashIssueViewSettingsPopup_OnUserSelectionDone);
        }

        private void ClashIssueViewSettingsPopup_OnUserSelectionDone(ClashIssueViewSettings.ClashIssueViewSettings.Result result)
        {
            // A cancelled popup leaves the stored settings unchanged.
            if (result.IsCanceled) return;

            ClashTestsManager.Instance.SetClashTestClashIssueViewSettings(clashTest.Data, result.Settings, true);
        }

        protected override string GetWarningCaption()
        {
            string appTemplateWarning = null;
            var settings = clashTest.Data?.Revision?.Customization?.IssueViewSettings;
            if (settings != null)
            {
                var appAT = settings.Value.IssueScreenshotSettings.Appearence;
                // NoAppearance is passed as the fallback value for the conversion.
                var appATType = aux.EnumUtil.FromInt(appAT.Type, ATTypeEnum.NoAppearance);
                if (appATType == ATTypeEnum.UserAT)
                {
                    // Item2 of the returned tuple is the warning text. Any other template type
                    // leaves the caption null.
                    appTemplateWarning = aux.CDStateHelper.GetAppearenceTemplateWarning(appAT).Item2;
                }
            }
            return appTemplateWarning;
        }
    }
}
