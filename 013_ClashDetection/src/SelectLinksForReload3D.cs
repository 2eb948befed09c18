/*
 * Shows the link load and unload panel while its screen state is current and hides it on leaving,
 * ignoring message and modal boxes opened on top. Launch reloads the scene with an undo record and
 * then closes; cancel only closes.
 */
using System;
using aux;
using application.logic;
using ui.screens.SceneAndScheduler;

public class SelectLinksForReload3D
{
  private LoadUnloadComponent component => LSingleton<LoadUnloadComponent>.Instance;
  ScreensEnum thisState = ScreensEnum.SELECT_LINKS_FOR_RELOAD_3D;

  public SelectLinksForReload3D()
  {
    Singleton<FeaturesController>.Instance.CurrentStateChanged += Instance_CurrentStateChanged;
  }

  void Instance_CurrentStateChanged(ScreensEnum old, ScreensEnum now)
  {
    // disable nested window changes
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

  public void Open()
  {
    Singleton<FeaturesController>.Instance.CurrentState = thisState;
  }

  void Close()
  {
    // Reverts only while this state is still current, so a state switched to in the meantime is
    // left alone.
    if (Singleton<FeaturesController>.Instance.CurrentState == thisState)
    {
      Singleton<FeaturesController>.Instance.RevertState();
    }
  }

  void Show()
  {
    Action handleLaunch = () =>
    {
      Scene3DHelper.Reload3dScene(true);
      Close();
    };
    
    Action handleCancel = () => { Close(); };
    
    component.ShowByUser(handleLaunch, handleCancel);
  }

  void Hide()
  {
    component.Hide();
  }
}
