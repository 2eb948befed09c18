/*
 * Shows a single checkout button for a list of clash tests and locks them when it is clicked. The
 * button is visible and clickable only when access is granted, at least one test is neither local
 * nor locked by the current user from this device, and no test has the LockedByUser state. A click
 * sends every test's data to ClashTestsManager for locking, and the completion callback refreshes
 * the button.
 */
using System;
using System.Collections.Generic;
using static Evvirel.Clashes.ClashesAPI;

using System.Linq;

namespace ClashDetection.TestPanel.Info
{
    public class CheckoutTestsFieldController : BaseFieldController<SingleButtonInfo.RefreshData, SingleButtonInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;

        public CheckoutTestsFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.clashTests = clashTests;
            this.accessChecker = accessChecker;
        }

        protected override SingleButtonInfo GetView(ClashTestSettingsPanel view) => view.checkoutTestsInfo;

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.view.OnButtonClick += View_OnCheckoutClick;
        }

        public override void ReleaseView()
        {
            // Unsubscribes before the base release, in the reverse order of SetView.
            view.OnButtonClick -= View_OnCheckoutClick;
            base.ReleaseView();
        }

        protected override SingleButtonInfo.RefreshData GetViewData()
        {
            // A null checker counts as access granted, so only an explicit false hides the button.
            bool hasAccess = accessChecker?.Invoke() != false;
            bool hasRemoteTests = clashTests.Any(x => !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(x));
            bool isSelectionLocked = clashTests.Any(x => x.AccessState == eAccessState.LockedByUser);
            bool visible = hasAccess && hasRemoteTests && !isSelectionLocked;

            return new SingleButtonInfo.RefreshData { isVisible = visible, isInteractable = visible };
        }

        private void View_OnCheckoutClick()
        {
            var testsToCheckout = clashTests.ConvertAll(x => x.Data);
            ClashTestsManager.Instance.LockClashTestsOrShowError(testsToCheckout, OnCheckoutRequestDone);
        }

        private void OnCheckoutRequestDone()
        {
            // Re-evaluates visibility so the button reflects the lock states after the request.
            RefreshView();
        }
    }
}
