/*
 * Shows the shared folder-connect screen and raises OnComplete when the user closes it.
 */
using aux;
using amazon.lib;
using vim;
using cde;
using System;

namespace integration.box
{
    public class BoxIntegrationLinkTask : IIntegrationLinkTask
    {
        // MARK: - IIntegrationLinkTask

        public event Action OnComplete;

        public void Run()
        {
            var screen = LSingleton<ConnectBoxFolderScreen>.Instance;

            screen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
            screen.Show();
        }

        void Screen_OnClosedByInternalUserActions()
        {
            // Unsubscribes first so the singleton screen does not call this task again on a later
            // close.
            LSingleton<ConnectBoxFolderScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;

            OnComplete?.Invoke();
        }
    }
}
