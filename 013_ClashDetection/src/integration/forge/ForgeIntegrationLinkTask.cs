/*
 * Runs the Forge link step as a task: Run opens the Forge integration screen, and OnComplete fires
 * when that screen reports a close by the user's own actions.
 */
using aux;
using System;

namespace integration.forge
{
  public class ForgeIntegrationLinkTask : IIntegrationLinkTask
  {
    // callbacks
    public event Action OnComplete;

    // service methods
    public void Run()
    {
      var screen = ForgeIntegrationScreen.Instance;
      
      screen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
      screen.Show();
    }

    private void Screen_OnClosedByInternalUserActions()
    {
      // Unsubscribing first keeps repeated runs from stacking handlers.
      ForgeIntegrationScreen.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
      OnComplete?.Invoke();
    }
  }
}
