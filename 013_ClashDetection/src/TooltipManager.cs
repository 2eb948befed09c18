/*
 * Shows one shared tooltip panel. Show strips color tags, skips empty text, and places the panel
 * 10 units right of the pointer on whole-unit coordinates. A coroutine then spends two frames
 * fixing the width within 64 to 300 and shifting the panel back inside the ui3 screen bounds. A
 * new Show or a Hide stops any coroutine still pending.
 */
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class TooltipManager : MonoBehaviour {
  [SerializeField]
  private GameObject tooltip;

  [SerializeField]
  private LayoutElement tooltipLayout;

  [SerializeField]
  private Text label;

  const bool exludeColorTag = true;

  // Simple test to parse only <color=code> tags https://regex101.com/r/SEQuke/1
  static readonly Regex coloredTextRegex = new Regex(@"(?<colored_text><color=(?<color>[\S]+)>(?<text>.*)</color>)",
      RegexOptions.CultureInvariant);

  static readonly Regex colorRegex = new Regex(@"(<color=(?<color>[\S]+)>\b)",
      RegexOptions.CultureInvariant);

  private RectTransform tooltipRect;
  private Coroutine routine;

  void Awake() {
    tooltipRect = tooltip.transform as RectTransform;
    Hide();
  }

  public void Show(string text, Vector3 pos) {
    // If the text is empty after stripping, the call returns and any tooltip already shown is left
    // as it was.
    text = AdoptTextForVisualization(text);
    if (string.IsNullOrEmpty(text)) {
      return;
    }

    pos.x = Mathf.RoundToInt(pos.x + 10f);
    pos.y = Mathf.RoundToInt(pos.y);
    pos.z = 0f;

    // Assigns only on change, which avoids re-setting identical text.
    if (label.text != text) {
      label.text = text;
    }
    tooltipRect.anchoredPosition3D = pos;
    tooltip.SetActive(true);

    // A fresh Show restarts the sizing pass from its first step.
    if (routine != null) {
      StopCoroutine(routine);
    }
    routine = StartCoroutine(reposition());
  }

  public void Hide() {
    if (routine != null) {
      StopCoroutine(routine);
    }
    tooltip.SetActive(false);
  }

  IEnumerator reposition() {
    tooltipLayout.enabled = false;
    yield return null; // recalculate preferred width

    var preferredWidth = LayoutUtility.GetPreferredWidth(tooltipRect);
    tooltipLayout.enabled = true;
    // Example: a measured width of 450 becomes 300, and 40 becomes 64.
    tooltipLayout.preferredWidth = Mathf.Clamp(preferredWidth, 64f, 300f);
    yield return null; // recalculate positions after change of  preferredWidth

    var r = tooltipRect.rect;
    var position = tooltipRect.anchoredPosition3D;
    // Offsets the local rect by the anchored position before comparing it with the screen size.
    // For example, xMax 1320 against width 1280 moves the panel 40 left. The horizontal and
    // vertical axes are handled independently.
    r.x += position.x;
    r.y += position.y;

    var w = aux.UnityHelpers.ui3ScreenWidth;
    var h = aux.UnityHelpers.ui3ScreenHeight;
    if (r.xMax > w) {
      position.x -= (r.xMax - w);
    } else if (r.xMin < 0f) {
      position.x -= r.xMin;
    }

    if (r.yMax > h) {
      position.y -= (r.yMax - h);
    } else if (r.yMin < 0f) {
      position.y -= r.yMin;
    }

    tooltipRect.anchoredPosition3D = position;
  }

  /// <summary>
  /// Replaces each match with its text group, then runs again on the result until the pattern no
  /// longer matches. Null or empty input is returned as is.
  /// </summary>
  private static string AdoptTextForVisualization(string input) {
    if (string.IsNullOrEmpty(input)) {
      return input;
    }

    var matches = coloredTextRegex.Matches(input);

    if (matches == null || matches.Count == 0) {
      return input;
    }

    var output = coloredTextRegex.Replace(input, (match) => {
      var quotedTextMatch = match.Groups["colored_text"];
      var textMatch = match.Groups["text"];
      if (!quotedTextMatch.Success || !textMatch.Success) {
        // Falls back to the unchanged match if either group failed.
        return match.Value; // keep input string
      }
      return textMatch.Value; // return text without tags
    });

    return AdoptTextForVisualization(output);
  }

  [ContextMenu("TestTooltip")]
  void TestTooltip() {
    var tip = @"ff <color=blue>text</color> dsf
ff <color=blue>Mff</color> dsf
ff<color=#FF0000FF>text</color>dsf
ff <b>text</b> dsf
ff <color=blue>text ыва ываыва ы 33 color </color> dsf
ff<color=#ff00AA15>saf ,.a dsf asd</color>dsf
<color=#ff0000ff>colorf<ully</color> amused";
    var pos = new Vector3(100f, 100f, 0f);
    Show(tip, pos);
  }
}
