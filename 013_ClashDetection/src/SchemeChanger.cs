/*
 * Editor tool that rewrites colours and fonts across a hierarchy in one pass. Setting run (the
 * iGUI and Element components) or runNew_UI (uGUI Text and Image) lets the next Update walk every
 * descendant of this transform. During the walk, colours equal or close to the old ColorsDef
 * values are replaced with the new ones, and the light font is swapped for the regular one. Both
 * flags are then cleared and the component destroys itself, so each pass needs a fresh component.
 */
using aux;
using iGUI;
using ui;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[ExecuteInEditMode]
public class SchemeChanger : MonoBehaviour {
  [SerializeField]
  bool run;

  [Space]
  [SerializeField]
  bool runNew_UI;

  private Font fontLight;
  private Font fontRegular;

  void Awake() {
    fontLight = FontsDef.RobotoLight;
    fontRegular = FontsDef.RobotoRegular;
  }

  /// <summary>
  /// ExecuteInEditMode lets this poll the inspector flags in the editor as well as in play mode.
  /// </summary>
  void Update() {
    if (run || runNew_UI) {
      TraverseHierarchy(transform);
      run = false;
      runNew_UI = false;
      DestroyImmediate(this);
    }
  }


  /// <summary>
  /// Only children are recoloured, never the transform the walk starts from. A SchemeChangeBlocker
  /// on a transform stops the walk into that subtree, and the blocker is itself removed.
  /// </summary>
  void TraverseHierarchy(Transform t) {
    var blockEditor = t.GetComponent<SchemeChangeBlocker>();
    if (blockEditor != null) {
      DestroyImmediate(blockEditor);
      return;
    }

    foreach (Transform ch in t) {
      // If both flags are set, only the run path is applied.
      if (run) {
        ChangeElementScheme(ch);
      } else if (runNew_UI) {
        ChangeElementScheme5(ch);
      }
      TraverseHierarchy(ch);
    }
  }


  /// <summary>
  /// uGUI path: Text and Image colours are remapped, and the Text font is swapped whether or not
  /// its colour matched.
  /// </summary>
  void ChangeElementScheme5(Transform t) {
    var text = t.GetComponent<Text>();
    if (text != null) {
      text.color = ChangeColor2(text.color, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
      text.font = ChangeFontToRegular(text.font);
    }
    var image = t.GetComponent<Image>();
    if (image != null) {
      image.color = ChangeColor2(image.color, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
    }
  }


  /// <summary>
  /// iGUI/Element path: a font is swapped only when the matching label or text colour was replaced.
  /// </summary>
  void ChangeElementScheme(Transform t) {
    var label = t.GetComponent<iGUILabel>();
    if (label != null && ChangeColor(ref label.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
      label.style.font = ChangeFontToRegular(label.style.font);
    }

    var panel = t.GetComponent<iGUIPanel>();
    if (panel != null) {
      ChangeColor(ref panel.backgroundColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
      if (ChangeColor(ref panel.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
        panel.style.font = ChangeFontToRegular(panel.style.font);
      }
    }

    var styleController = t.GetComponent<iGUIStyleController>();
    if (styleController != null) {
      styleController.Apply();
    }

    var element = t.GetComponent<Element>();
    if (element != null) {
      ChangeColor(ref element.backgroundColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
      if (ChangeColor(ref element.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
        element.Style.font = ChangeFontToRegular(element.Style.font);
      }

      var schemeController = t.GetComponent<SchemeController>();
      // Only the OnGray scheme with FontLight14 is moved to FontRegular14; other combinations are
      // left as they are.
      if (schemeController != null && schemeController.ColorScheme == ColorSchemeEnum.OnGray &&
          schemeController.FontScheme == FontSchemeEnum.FontLight14) {
          schemeController.FontScheme = FontSchemeEnum.FontRegular14;
      }

      var style = t.GetComponent<StyleController>();
      if (style != null) {
        ChangeColor(ref style.styleData.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
        // Passive (disabled) states use the separate dis colour pair.
        ChangeColor(ref style.styleData.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);

        // Passive text colour and the font change only when the normal text colour matched.
        if (ChangeColor(ref style.styleData.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
          ChangeColor(ref style.styleData.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
          style.styleData.font = ChangeFontToRegular(style.styleData.font);
        }

        // Re-applies the edited style data to the component.
        style.Apply();
      }

      var toggleStyle = t.GetComponent<ToggleStyleController>();
      if (toggleStyle != null) {
        ChangeColor(ref toggleStyle.styleData.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
        ChangeColor(ref toggleStyle.styleData.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);

        if (ChangeColor(ref toggleStyle.styleData.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
          ChangeColor(ref toggleStyle.styleData.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
          toggleStyle.styleData.font = ChangeFontToRegular(toggleStyle.styleData.font);
        }

        // The toggle's second style block follows the same rules as the first.
        ChangeColor(ref toggleStyle._styleData1.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
        ChangeColor(ref toggleStyle._styleData1.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);

        if (ChangeColor(ref toggleStyle._styleData1.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t)) {
          ChangeColor(ref toggleStyle._styleData1.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
          toggleStyle._styleData1.font = ChangeFontToRegular(toggleStyle._styleData1.font);
        }

        toggleStyle.Apply();
      }
    }
  }

  Font ChangeFontToRegular(Font oldFont) {
    // Only the cached light font is replaced; any other font, including null, comes back
    // unchanged.
    if (oldFont == fontLight) return fontRegular;
    return oldFont;
  }

  /// <summary>
  /// Counts as a match when equal, or when the summed absolute RGBA differences are under 0.1. For
  /// example, 0.02 per channel sums to 0.08, which matches and logs a warning. Returns true when
  /// replaced, so callers can tie the font swap to it.
  /// </summary>
  bool ChangeColor(ref Color val, Color fromColor, Color toColor, Component comp) {
    if (val == fromColor) {
      val = toColor;
      return true;
    } else if (Mathf.Abs(val.r - fromColor.r) +
               Mathf.Abs(val.g - fromColor.g) +
               Mathf.Abs(val.b - fromColor.b) +
               Mathf.Abs(val.a - fromColor.a) < 0.1f) {
      Debug.LogWarning(Mathf.RoundToInt(255f * val.r) + " " + Mathf.RoundToInt(255f * val.g) + " " + Mathf.RoundToInt(255f * val.b) + " close match detected " + UnityHelpers.FullName(comp));
      val = toColor;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Same matching as ChangeColor, but returns the new colour instead of writing through a ref.
  /// </summary>
  Color ChangeColor2(Color val, Color fromColor, Color toColor, Component comp) {
    if (val == fromColor) {
      return toColor;
    } else if (Mathf.Abs(val.r - fromColor.r) +
               Mathf.Abs(val.g - fromColor.g) +
               Mathf.Abs(val.b - fromColor.b) +
               Mathf.Abs(val.a - fromColor.a) < 0.1f) {
      Debug.LogWarning(Mathf.RoundToInt(255f * val.r) + " " + Mathf.RoundToInt(255f * val.g) + " " + Mathf.RoundToInt(255f * val.b) + " close match detected " + UnityHelpers.FullName(comp));
      return toColor;
    }
    return val;
  }
}
