/*
 * List row view that shows a name and on/off state on a TextButtonToggle5 and re-raises the
 * toggle's click as OnClick.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
public class TextToggleView5 : BaseView5, IClickable {

  public event Action OnClick;

  [SerializeField]
  private float _height;

  public float height {
    get { return _height; }
  }

  [SerializeField]
  private TextButtonToggle5 toggle;

  void Start() {
    // The toggle's clicks are forwarded only after Start has run.
    toggle.clickCallback += DispatchClick;
  }

  public void Refresh(IGotName data, bool isOn) {
    toggle.Title = data.nameStr;

    toggle.SetState(isOn);
  }

  void DispatchClick() {
    if (OnClick != null) {
      OnClick();
    }
  }
}
