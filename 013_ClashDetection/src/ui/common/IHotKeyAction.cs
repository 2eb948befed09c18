/*
 * A hotkey action bound to a KeyCode, carrying a priority and invoked with an EventWrapper.
 */
using UnityEngine;
using ui6;

namespace ui.common
{
  public interface IHotKeyAction
  {
    int Priority { get; }
    void Invoke( EventWrapper e );
    KeyCode keyDown { get; }
  }
}
