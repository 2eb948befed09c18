/*
 * Shows a single manage-rights button for a selection of several clash tests and, when clicked,
 * opens the access-rights popup for all of them at once. Visibility and interactability both
 * follow the access checker. The click handler is attached in SetView and removed in ReleaseView.
 */
using System;
using System.Collections.Generic;
using clashes;
using info;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.TestPanel.Info
{
    public class AccessRightsMultiFieldController: BaseFieldController<SingleButtonInfo.RefreshData, SingleButtonInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;
        
        public AccessRightsMultiFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }

        protected override SingleButtonInfo GetView(ClashTestSettingsPanel view)
        {
            return view.accessRightsMultiInfo;
        }
        
        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.view.OnButtonClick += View_OnManageRightsClick;
        }
        
        public override void ReleaseView()
        {
            // Hides the button before detaching, so nothing of it remains visible after release.
            view.Visible = false;
            view.OnButtonClick -= View_OnManageRightsClick;
            base.ReleaseView();
        }

        protected override SingleButtonInfo.RefreshData GetViewData()
        {
            // A null checker counts as access granted, so the button is shown and clickable;
            // ClashTestMultiEditItem passes null here.
            var isVisible = accessChecker?.Invoke() ?? true;
            return new SingleButtonInfo.RefreshData
            {
                isVisible = isVisible,
                isInteractable = isVisible,
            };
        }
        
        private void View_OnManageRightsClick()
        {
            // A null or empty selection does nothing.
            if (clashTests == null || clashTests.Count == 0)
            {
                return;
            }

            // With no checker the popup opens editable, because a null result becomes true.
            var hasAccess = accessChecker?.Invoke() ?? true;
            
            // Unwraps each wrapper to its data so the popup receives the selection as IClashesTest
            // values.
            var convertedTests =
                clashTests.ConvertAll<IClashesTest>(wrapper =>
                {
                    return wrapper.Data;
                });
            ClashAccessRightsPopup.Instance.Show(convertedTests, readonlyMode: !hasAccess);
        }
    }
}
