/*
 * Passes window state changes from the base presenter to the clash-detection controller singleton.
 * Entering the visible-active state shows the view and reports VisibleActivated. Entering the
 * closed or visible-deactivated state hides the view and reports Closed or VisibleDeactivated.
 * Gesture handlers, hotkey handling and hotkey logging are all delegated to the same controller.
 */
using System;
using aux;

namespace ClashDetection
{
    public class ClashDetectionPresenter : BaseWindowPresenter<ClashDetectionWindow>
    {
        /// <summary>
        /// An expression-bodied property, so the singleton is looked up again on every access
        /// rather than held in a field.
        /// </summary>
        ClashDetectionWindowController controller => LSingleton<ClashDetectionWindowController>.Instance;


        public ClashDetectionPresenter() : base(Singleton<ClashDetectionWindow>.Instance)
        {
        }

        public void OpenClashTestAndShowClash(Guid clashTestGuid, long clashNumber)
        {
            controller.OpenClashTestAndShowClash( clashTestGuid,  clashNumber);
        }

        public override void RefreshCanvasHack()
        {
            view.layoutElement.RefreshCanvasHack();
        }

        protected override void EnterClosedState()
        {
            base.EnterClosedState();
            // false means the window is fully closed, so the controller is told Closed.
            Close(false);
        }

        protected override void EnterVisibleDeactivatedState()
        {
            base.EnterVisibleDeactivatedState();
            // The view is hidden here too; true only changes the state reported to the controller
            // to VisibleDeactivated.
            Close(true);
        }

        protected override void EnterVisibleActiveState()
        {
            base.EnterVisibleActiveState();
            Show();
        }


        private void Show()
        {
            Subscribe();
            this.view.SetVisible(true);
            controller.SetIsActive(ClashDetectionWindowController.eWindowState.VisibleActivated);
        }

        /// <summary>
        /// The flag chooses only the reported state. Hiding the view and unsubscribing happen
        /// either way.
        /// </summary>
        private void Close(bool visible)
        {
            Unsubscribe();
            this.view.SetVisible(false);
            controller.SetIsActive(visible ? ClashDetectionWindowController.eWindowState.VisibleDeactivated : ClashDetectionWindowController.eWindowState.Closed);
        }

        private void Subscribe()
        {
        }

        private void Unsubscribe()
        {
        }

        protected override IAdvancedGestureHandler TryGetGestureHandler()
        {
            return controller.GetGestureHandler();
        }

        public override IGestureHandler TryGetGestureBlockerHandler()
        {
            return controller.GetGestureBlockersHandler();
        }

        protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
        {
            controller.Consume(inputData);
        }

        protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
        {
            controller.Fill(log);
        }
    }
}
