/*
 * Computes the warning caption, the control lock and the checkout button state for a clash test
 * from its access state and lock owner, and lets the user request a checkout from that warning.
 * The view's checkout event is wired in SetView and unwired in ReleaseView. A checkout locks the
 * single test through ClashTestsManager and refreshes the view when the request completes.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.TestPanel.Info
{
    public class WarningFieldController : BaseFieldController<WarningInfo.RefreshData, WarningInfo>
    {
        private ClashTestDataWrapper singleTest;

        private Func<bool> accessChecker;

        public WarningFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
        {
            singleTest = data;
            this.accessChecker = accessChecker;
        }

        protected override WarningInfo GetView(ClashTestSettingsPanel view)
        {
            return view.warningInfo;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            // Subscribes after the base assigns the view, since this.view is the base's field.
            this.view.OnCheckoutClick += View_OnCheckoutClick;
        }

        public override void ReleaseView()
        {
            // Unsubscribes before the base release, reversing the order used in SetView.
            view.OnCheckoutClick -= View_OnCheckoutClick;
            base.ReleaseView();
        }

        protected override WarningInfo.RefreshData GetViewData()
        {
            // The defaults are controls locked, no checkout and no caption. Only the view-mode
            // branch below unlocks the controls and can offer a checkout.
            var controlsLocked = true;
            var isCheckoutAvailable = false;
            string warningCaption = null;

            // The branches are checked in order and the first match wins, while a test that
            // matches none keeps the defaults.
            if (singleTest.AccessState == eAccessState.NoPermission)
            {
                warningCaption = UserText.ClashTestInfo_Warning_NoPermissionToEdit;
            }
            else if (singleTest.AccessState == eAccessState.LockedByUser)
            {
                var lockUserName = AccountController.Instance.GetUserName(singleTest.BlockedBy);
                warningCaption = string.Format(UserText.ClashTestInfo_Warning_ViewOnlyIsEditingByXFormat, lockUserName);
            }
            else if (!ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(singleTest))
            {
                // With no access checker the checkout is offered; otherwise the checker decides.
                isCheckoutAvailable = accessChecker?.Invoke() ?? true;
                controlsLocked = false;
                warningCaption = UserText.ClashTestInfo_Warning_ViewModeCheckoutToEdit;
            }
            else if (ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(singleTest,
                         ClashTestsRightsHelper.eLockType.LockedByMe) &&
                     !ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(singleTest,
                         ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
            {
                warningCaption = UserText.ClashTestInfo_Warning_ViewModeIsEditedByYouOnAnotherDevice;
            }

            return new WarningInfo.RefreshData
            {
                warningCaption = warningCaption,
                isLocked = controlsLocked,
                isCheckoutAvailable = isCheckoutAvailable
            };
        }

        private void View_OnCheckoutClick()
        {
            // The single test is wrapped in a list because the lock call takes a collection.
            var clashTests = new List<IClashesTest>() {singleTest.Data};
            ClashTestsManager.Instance.LockClashTestsOrShowError(clashTests, OnCheckoutRequestDone);
        }

        private void OnCheckoutRequestDone()
        {
            // The view is refreshed so that the caption and lock state are recomputed from the new
            // access state.
            RefreshView();
        }
    }
}
