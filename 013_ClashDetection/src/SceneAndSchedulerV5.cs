/*
 * Ties one FeaturesController screen state to the shared SceneAndSchedulerComponent. The
 * constructor subscribes to state changes and to change validation. Entering the state shows the
 * component's heads, and leaving it hides the component. Choosing a scene closes the state by
 * reverting it, but only while the state is still current.
 */
using System;
using aux;
using application.logic;
using ui.screens.SceneAndScheduler;

/// <summary>
/// this state inaccessible if scene is not loaded.
/// </summary>
public class SceneAndSchedulerV5
{
  private SceneAndSchedulerComponent component => LSingleton<SceneAndSchedulerComponent>.Instance;
  ScreensEnum THIS_STATE = ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5;

  public SceneAndSchedulerV5()
  {
    Singleton<FeaturesController>.Instance.CurrentStateChanged += Instance_CurrentStateChanged;
    Singleton<FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
  }

  private bool IsLogicStateChangeValid(ScreensEnum fromState, ScreensEnum toState)
  {
    // Entering is refused while SceneProps.Instance is null; every other transition is allowed.
    if (toState == THIS_STATE && SceneProps.Instance == null)
    {
      return false;
    }

    return true;
  }

  void Instance_CurrentStateChanged(ScreensEnum old, ScreensEnum now)
  {
    // disable nested window changes
    if (now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX)
    {
      return;
    }

    if (now == THIS_STATE)
    {
      Show();
    }
    else if (old == THIS_STATE)
    {
      Hide();
    }
  }

  public void Open()
  {
    Singleton<FeaturesController>.Instance.CurrentState = THIS_STATE;
  }

  void Close()
  {
    if (Singleton<FeaturesController>.Instance.CurrentState == THIS_STATE)
    {
      Singleton<FeaturesController>.Instance.RevertState();
    }
  }


  void Show()
  {
    Action onSceneSelect = () => { Close(); };
    
    component.ShowHeads(onSceneSelect);
  }

  void Hide()
  {
    component.Hide();
  }
}
