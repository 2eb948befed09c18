/*
 * Tooltip trigger that returns a Text caption's full string. By default this happens only when the
 * caption is visibly cut short: either the generator shows fewer characters than the text has, or
 * a ZText caption reports IsShorten. If showOnlyIfShorten is off, the caption's string is always
 * returned.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TooltipOnText : TooltipTrigger {
  [SerializeField]
  private Text caption;
  [SerializeField]
  private bool showOnlyIfShorten = true;

  void Awake() {
  }

  protected override string GetText() {
    // A missing caption or generator yields empty text rather than an error.
    if (caption == null || caption.cachedTextGenerator == null) {
      return string.Empty;
    }

    if (showOnlyIfShorten) {
      var sp = caption as ZText;
      if (caption.cachedTextGenerator.characterCountVisible < caption.text.Length) {
        return caption.text;
      }
      if (sp != null) {
        if (!sp.IsShorten) {
          return string.Empty;
        }
        return caption.text;
      }
      return string.Empty;
    } else {
      return caption.text;
    }
  }
}
