/*
 * Focuses the iGUI window placed in ToFocusWindow on the next OnGUI. When a message or modal box
 * screen opens, it remembers the window focused at that moment, and once the newly focused window
 * is disabled it queues the remembered one for focus again.
 */
using UnityEngine;
using iGUI;
using application.logic;
using aux;

namespace ui.common
{
  public sealed class WindowFocusController : MonoBehaviour
  {
    private iGUIWindow LastFocusedWindow { get; set; }
    public iGUIWindow FocusedWindow { get; private set; }
    public iGUIWindow ToFocusWindow { get; set; }
    
    private void Start()
    {
      var fsm = Singleton<FeaturesController>.Instance;
      fsm.CurrentStateChanged += (from, to) =>
      {
        if(to != ScreensEnum.MEASSAGE_BOX && to != ScreensEnum.MODAL_BOX)
        {
          return;
        }

        // Remembers the window focused before a message or modal box takes over.
        LastFocusedWindow = FocusedWindow;
      };
    }

    private void OnGUI()
    {
      if (ToFocusWindow == null)
      {
        return;
      }
      GUI.FocusWindow(ToFocusWindow.windowId);
      // When this window is disabled, RestoreLastFocusedWindow unsubscribes itself and queues the
      // remembered window for the next OnGUI.
      ToFocusWindow.disableCallback += RestoreLastFocusedWindow;
      FocusedWindow = ToFocusWindow; 
      ToFocusWindow = null;
    }

    private void RestoreLastFocusedWindow(iGUIElement e)
    {
      if(FocusedWindow != e)
      {
        return;
      }
      FocusedWindow.disableCallback -= RestoreLastFocusedWindow;
      if (LastFocusedWindow == null)
      {
        return;
      }
      ToFocusWindow = LastFocusedWindow;
    }
  }
}
