/*
 * Keeps the device-limit screen in step with outside events. A single instance is made on first
 * use of Instance, and its constructor subscribes to temporary-ticket changes and to screen-state
 * changes; the finalizer detaches both handlers when those sources still exist. A temporary ticket
 * saves the last email and opens the screen, while state changes open it, minimize it on leaving,
 * or leave it alone for message and modal boxes.
 */
namespace login
{
    using aux;
    using UnityEngine;

    public partial class DeviceLimitScreen
    {
        public sealed class Controller
        {
            #region Instantiation

            public static Controller Instance => LSingleton<Controller>.Instance;

            public Controller()
            {
                RevisionControl.Instance.TemporaryTicketChanged += ShowScreen;
                application.logic.FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
            }

            ~Controller()
            {
                if (RevisionControl.Instance != null)
                {
                    RevisionControl.Instance.TemporaryTicketChanged -= ShowScreen;
                }

                if (application.logic.FeaturesController.Instance != null)
                {
                    application.logic.FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
                }
            }

            #endregion // Instantiation


            #region Reactions

            void ShowScreen(amazon.lib.ITicket ticket)
            {
                if (ticket != null && ticket.Temporary)
                {
                    // The last saved email is passed as both arguments of SaveLastUser before the
                    // screen is shown.
                    string email = LastLoginSaver.Instance.LastEmail.Value;
                    LastLoginSaver.Instance.SaveLastUser(email, email);
                    DeviceLimitScreen.Instance.Show();
                }
            }

            void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
            {
                // Switching to a message or modal box neither shows nor minimizes the screen, so
                // it keeps its state while the box is up.
                if (to == application.logic.ScreensEnum.MEASSAGE_BOX ||
                    to == application.logic.ScreensEnum.MODAL_BOX)
                {
                    return;
                }

                if (to == application.logic.ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
                {
                    DeviceLimitScreen.Instance.Show();
                    return;
                }

                // Checked first so the screen is only minimized when its view already exists.
                if (from == application.logic.ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN && IsViewInstantiated)
                {
                    DeviceLimitScreen.Instance.IsMinimized = true;
                }
            }

            #endregion // Reactions
        }
    }
}
