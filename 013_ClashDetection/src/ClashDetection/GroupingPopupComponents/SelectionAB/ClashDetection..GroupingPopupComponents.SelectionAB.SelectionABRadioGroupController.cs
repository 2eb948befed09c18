/*
 * Builds a row of radio buttons from captions and keeps at most one of them on, reporting the
 * chosen index through OnValueChanged. Value is -1 until the first selection.
 */
using System;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents.SelectionAB {
  public class SelectionABRadioGroupController : MonoBehaviour {
    [SerializeField]
    private Transform buttonsParent;

    [SerializeField]
    private RadioGroupButton buttonPrefab;

    private RadioGroupButton[] radioButtons;
    private int value = -1;

    public event Action<int> OnValueChanged;

    public int Value => value;

    public void SetOptions(params string[] captions) {
      int captionsCount = captions.Length;

      radioButtons = new RadioGroupButton[captionsCount];

      for (int i = 0; i < captionsCount; i++) {
        // A per-iteration copy, so each click handler passes its own index rather than the loop's
        // final value.
        int index = i;

        var radioButton = buttonPrefab.Spawn(buttonsParent);
        radioButton.SetCaption(captions[i]);
        radioButton.SetState(false);

        radioButtons[i] = radioButton;

        radioButton.OnClick.AddListener(() => { OnToggleButtonClickedHandler(index); });
      }
    }

    /// <summary>
    /// SetOptions must run first, because the button array is read once an index is stored. An
    /// out-of-range index falls back to 0, so Select(7) with four buttons turns button 0 on. The
    /// event fires before the new button is switched on.
    /// </summary>
    public void Select(int index) {
      if (value != index) {
        if (IsIndexInRange(value)) {
          radioButtons[value].SetState(false);
        }

        value = index;

        if (!IsIndexInRange(value)) {
          value = 0;
        }

        OnValueChanged?.Invoke(value);

        radioButtons[value].SetState(true);
      }
    }

    private void OnToggleButtonClickedHandler(int index) {
      Select(index);
    }

    private bool IsIndexInRange(int index) {
      return value > -1 && value < radioButtons.Length;
    }
  }
}
