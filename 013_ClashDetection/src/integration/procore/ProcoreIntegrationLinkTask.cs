/*
 * Link task for Procore. It shows the Procore integration screen and reports completion once that
 * screen is closed by the user's own actions.
 */
using System;

namespace integration.procore {
    public class ProcoreIntegrationLinkTask : IIntegrationLinkTask {
        public event Action OnComplete;
    
        public void Run() {
            var procoreScreen = aux.Singleton<ProcoreIntegrationScreen>.Instance;
            procoreScreen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
            procoreScreen.Show();
        }

        void Screen_OnClosedByInternalUserActions() {
            // The handler unsubscribes itself, so closing the screen later does not complete this
            // task a second time.
            aux.Singleton<ProcoreIntegrationScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
            OnComplete?.Invoke();
        }
    }
}
