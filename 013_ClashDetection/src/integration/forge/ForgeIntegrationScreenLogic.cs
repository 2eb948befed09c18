/*
 * Shows and hides the Forge integration screen to follow the feature state. On each state change,
 * it works out whether the screen should be visible and calls Enter or Exit only when that differs
 * from its current visibility.
 */
using application.logic;
using aux;

namespace integration.forge
{
  public class ForgeIntegrationScreenLogic
  {
    public ForgeIntegrationScreenLogic()
    {
      FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
    }

    // service methods
    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
      // Message and modal boxes open over the screen, so switching to them leaves it as it is.
      if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
      {
        return;
      }

      // With no instance yet, the view counts as hidden. Example: a minimized view with target
      // FORGE_INTEGRATION_SCREEN calls Enter; a visible view with any other target calls Exit.
      bool viewIsVisible = isViewExist ? !view.IsMinimized : false;
      bool switchingTo = to == ScreensEnum.FORGE_INTEGRATION_SCREEN;

      if(switchingTo != viewIsVisible)
      {
        if(switchingTo)
        {
          view.Enter();
        }
        else
        {
          view.Exit();
        }
      }
    }

    private ForgeIntegrationScreen view
    {
      get
      {
        return ForgeIntegrationScreen.Instance;
      }
    }

    private bool isViewExist
    {
      get
      {
        return Singleton<ForgeIntegrationScreen>.IsInstantiated();
      }
    }
  }
}
