/*
 * Writes a composed tooltip string onto an iGUI Element. It does this on Start, on each SetText or
 * SetHotkeys call, and on language changes if localize was on at Start. The text is localized when
 * localize is on, and a non-null hotkey is appended in parentheses.
 */
using System;
using ui.common;
using UnityEngine;
using Daltalia.Localization;

[ExecuteInEditMode]
public class StaticTooltipIGUI : MonoBehaviour {
  [SerializeField]
  private Element element;
  [SerializeField]
  private string text;
  /// <summary>
  /// Not serialized, so hotkeys exist only after SetHotkeys at runtime.
  /// </summary>
  [NonSerialized]
  private string hotkeyString;
  [SerializeField]
  private bool localize = true;

  void Start() {
    RefreshTooltipOnElement();

    if (localize) {
      // Subscribes only if localize is true at Start.
      LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTooltipOnElement;
    }
  }

  public void SetText(string str) {
    text = str;
    RefreshTooltipOnElement();
  }

  public void SetHotkeys(string hotkeyString) {
    this.hotkeyString = hotkeyString;
    RefreshTooltipOnElement();
  }

  private void RefreshTooltipOnElement() {
    // With no element assigned, the setters only store their values.
    if (element != null) {
      element.Tooltip = GetTooltip();
    }
  }

  string GetTooltip() {
    string tip;
    if (localize) {
      tip = LocalizationImpl.Instance.Localize(text);
    } else {
      tip = text;
    }

    if (hotkeyString != null) {
      if (string.IsNullOrEmpty(tip)) {
        tip = "(" + hotkeyString + ")";
      } else {
        tip += " (" + hotkeyString + ")";
      }
    }
    return tip;
  }
}
