/*
 * Tracks the single text control that holds keyboard focus and mirrors its id as the hot control.
 * Assigning FocusedControl clears the EventSystem selection, updates HotControl, raises
 * OnFocusedControlChanged and switches IME composition; Update drops focus from a control that has
 * become invisible.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using ui.text;

namespace ui.common
{
  public sealed class FocusManager : MonoBehaviour
  {
    public static FocusManager Instance { get { return Singleton<FocusManager>.Instance; } }

    public event Action<TextControl, TextControl> OnFocusedControlChanged;

    private TextControl _focusedControl;
    public TextControl FocusedControl
    {
      get{ return _focusedControl; }
      set
      {
        if (_focusedControl == value)
          return;

        // Focusing a text control deselects the EventSystem object so the two do not hold focus at
        // once; clearing focus leaves the selection alone.
        if (value != null && EventSystem.current != null)
          EventSystem.current.SetSelectedGameObject(null);

        TextControl oldValue = _focusedControl;
        _focusedControl = value;
        // Zero stands for no focused control.
        HotControl = (_focusedControl != null) ? _focusedControl.Id : 0;

        if (OnFocusedControlChanged != null)
          OnFocusedControlChanged(oldValue, _focusedControl);

        // IME composition is forced on while an input field is focused and returns to Auto
        // otherwise.
        if (UIHelper.IsSomeInputFieldFocused)
        {
          Input.imeCompositionMode = IMECompositionMode.On;
        }
        else
        {
          Input.imeCompositionMode = IMECompositionMode.Auto;
        }
      }
    }

    public bool IsInputFieldFocused()
    {
      return ((FocusedControl != null) && (!FocusedControl.readOnly));
    }

    private void Start()
    {
      EventSystem.IsExternalInputFieldFocusedCallback += IsInputFieldFocused;
    }

    public int KeyboardControl
    {
      get
      {
        if (FocusedControl != null)
        {
          return FocusedControl.Id;
        }
        else
        {
          return 0;
        }
      }
    }

    public event Action<int, int> HotControlChanged;
    /// <summary>
    /// Starts at -1 so the first assignment, even of 0, counts as a change and raises
    /// HotControlChanged.
    /// </summary>
    private int _hotControl = -1;
    public int HotControl
    {
      get
      {
        return _hotControl;
      }
      set
      {
        if (_hotControl == value)
          return;

        int oldValue = _hotControl;
        _hotControl = value;

        if (HotControlChanged != null)
          HotControlChanged(oldValue, _hotControl);
      }
    }

    private void Update()
    {
      if ((FocusedControl != null) && (!FocusedControl.Visible))
        FocusedControl.unFocus();
    }
  }

}
