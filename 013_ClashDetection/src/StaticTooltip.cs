/*
 * Tooltip trigger whose text is the stored string, localized when localize is on, plus an optional
 * hotkey. For example, "Save" with hotkey "Ctrl+S" gives "Save (Ctrl+S)", and empty text gives
 * "(Ctrl+S)".
 */
using UnityEngine;
using Daltalia.Localization;

public class StaticTooltip : TooltipTrigger {
  [SerializeField]
  private string text;
  private string hotkeyString;
  [SerializeField]
  private bool localize = true;

  public string Text {
    get { return text; }
    set { this.text = value; }
  }

  public void SetText(string str) {
    this.Text = str;
  }

  public void SetHotkeys(string hotkeyString) {
    this.hotkeyString = hotkeyString;
  }

  protected override string GetText() {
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
