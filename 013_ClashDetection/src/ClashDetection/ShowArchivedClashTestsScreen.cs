/*
 * Ties ArchivedClashTestsScreen to the FeaturesController state machine. Open only requests the
 * archived-tests state; the state-change handler shows the screen when that state is entered and
 * hides it when it is left. Switches to a message box or modal box are ignored, so popups leave
 * the screen open.
 */
using application.logic;
using aux;
using ClashDetection;

namespace ClashDetection
{
    public class ShowArchivedClashTestsScreen
    {
        private ArchivedClashTestsScreen controller { get { return Singleton<ArchivedClashTestsScreen>.Instance; } }
        private ScreensEnum thisState = ScreensEnum.CLASH_TEST_ARCHIVED;

        public ShowArchivedClashTestsScreen()
        {
            FeaturesController.Instance.CurrentStateChanged += FeaturesController_CurrentStateChangedHandler;
        }

        public void Open()
        {
            FeaturesController.Instance.ChangeCurrentState(thisState);
        }

        /// <summary>
        /// Returning early for message or modal boxes means neither Show nor Hide runs while a
        /// popup is shown.
        /// </summary>
        private void FeaturesController_CurrentStateChangedHandler(ScreensEnum old, ScreensEnum now)
        {
            if (now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (now == thisState)
            {
                Show();
            }
            else if (old == thisState)
            {
                Hide();
            }
        }

        private void Show()
        {
            if (controller.IsActive == false)
            {
                controller.Open(Hide);
            }
        }

        /// <summary>
        /// Also serves as the screen's close callback. It reverts the state only if this screen is
        /// still the current state, so a hide caused by a state change does not revert a second
        /// time.
        /// </summary>
        private void Hide()
        {
            controller.Close();
            if (FeaturesController.Instance.CurrentState == thisState)
            {
                FeaturesController.Instance.RevertState();
            }
        }
    }
}
