/*
 * Mode that shows or hides the panel held in its Context, passing all work to that panel
 * controller. Window state changes do nothing here.
 */
using System.Linq;

namespace ClashDetection
{
    public class NoEvvirelPlusMode : IMode
    {
        public struct Context
        {
            public NoEvvirelPlusPanelController PanelController;
        }

        private Context context;

        public NoEvvirelPlusMode(Context context)
        {
            this.context = context;
        }

        public void Activate()
        {
            context.PanelController.SetIsActive(true);
            // The caption is refreshed after the panel is marked active and before its object is
            // shown.
            context.PanelController.RefreshCaption();
            context.PanelController.gameObject.SetActive(true);
        }
        public void Close()
        {
            // Close reverses Activate but does not refresh the caption.
            context.PanelController.SetIsActive(false);
            context.PanelController.gameObject.SetActive(false);
        }

        public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to)
        {
        }
    }
}
