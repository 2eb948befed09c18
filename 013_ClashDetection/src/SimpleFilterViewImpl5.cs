/*
 * Exposes a sibling InputField's text as a filter value and raises OnFilterValueChanged on every
 * edit. Awake fetches the field before Start subscribes. Clear and IsNullOrEmpty tolerate a
 * missing field.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(InputField))]
public class SimpleFilterViewImpl5 : MonoBehaviour, FilterView {

  public string Value { get { return TextField.text; } }
  public event Action OnFilterValueChanged;

  public InputField TextField { get; private set; }

  public void Clear() {
    if (TextField != null) {
      TextField.text = string.Empty;
    }
  }

  public bool IsNullOrEmpty { get { return TextField == null || string.IsNullOrEmpty(TextField.text); } }

  protected virtual void Awake() {
    TextField = GetComponent<InputField>();
  }

  protected virtual void Start() {
    // The listener passes no text, so subscribers read Value themselves.
    TextField.onValueChanged.AddListener(OnChangeCallback);
  }

  protected virtual void OnChangeCallback(string s) {
    if (OnFilterValueChanged != null) OnFilterValueChanged();
  }
}
