/*
 * Radio button item that forwards its caption, on/off state, interactability and click event to
 * the serialized caption text and toggle button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents.SelectionAB {
  public class RadioGroupButton : MonoBehaviour {
    [SerializeField]
    private ZText titleCaption;

    [SerializeField]
    private ui6.ToggleButton6 toggleButton;

    public Button.ButtonClickedEvent OnClick => toggleButton.OnClick;

    public void SetInteractable(bool value) {
      toggleButton.SetInteractable(value);
    }

    public void SetCaption(string str) {
      titleCaption.text = str;
    }

    public void SetState(bool isOn) {
      toggleButton.SetState(isOn);
    }
  }
}
