/*
 * Shows the link selection panel before the first 3D load while the top toolbar is force-hidden;
 * OK and cancel both close the panel and restore the toolbar before running their handler.
 */
using System;
using aux;
using ui.screens.SceneAndScheduler;

public class SelectLinksBeforeLoad3D
{
  public void Open(Action handleLinksSelected, Action handleCancel)
  {
    Action onOk = () =>
    {
      Close();
      handleLinksSelected?.Invoke();
    };
    
    Action onCancel = () =>
    {
      Close();
      handleCancel?.Invoke();
    };
    SuperTopToolbar.Instance.forceHideBySelectLinksBeforeLoad3D = true;
    LSingleton<LoadUnloadComponent>.Instance.ShowBefore3DScene(onOk, onCancel);
  }

  void Close()
  {
    SuperTopToolbar.Instance.forceHideBySelectLinksBeforeLoad3D = false;
    LSingleton<LoadUnloadComponent>.Instance.Hide();
  }
}
