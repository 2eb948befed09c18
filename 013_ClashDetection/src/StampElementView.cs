/*
 * Stamp filter row: draws a small colored badge holding the stamp's abbreviation next to a text
 * label, and hides the badge for one special entry. Start connects the style controllers to the
 * row's toggle.
 */
using aux;
using iGUI;
using issue.filter;
using markup;
using UnityEngine;
using ui.common;

public class StampElementView : BaseElementView<StampData>
{
    /// <summary>
    /// An entry whose abbr equals this constant gets no badge.
    /// </summary>
    private const string ANY_STAMP_ABBR = "78f63fa3-0bfa-44ec-928f-5c92bab647f2";

    [SerializeField]
    private Element label;
    [SerializeField]
    private ToggleStyleController[] styleControllers;

    [Header("Stamp")]
    [SerializeField]
    private iGUIContainer stampHolder;
    [SerializeField]
    private Element stampWhite;
    [SerializeField]
    private Element stampStrokeAndText;

    private void Start()
    {
        if (styleControllers != null)
        {
            foreach (var controller in styleControllers)
                controller.InteractiveArea = toggle;
        }
    }

    public override void RefreshFromData(StampData data)
    {
        var isAnyStamp = (data.abbr == ANY_STAMP_ABBR);

        stampHolder.enabled = !isAnyStamp;
        // Set even when the badge holder is hidden.
        stampWhite.enabled = data.color == ColorTypeEnum.White;

        if (!isAnyStamp)
        {
            // A null color falls back to ColorsDef.wb_def.
            var color = data.color.HasValue ? ColorsDef.ConvertToColor(data.color.Value) : ColorsDef.wb_def;

            stampStrokeAndText.labelColor = color;
            stampStrokeAndText.backgroundColor = color;
            stampStrokeAndText.label.text = data.abbr;
            // Abbreviations longer than two characters get smaller, heavier text: "AB" gets 14 pt
            // RobotoBold, "ABC" gets 9 pt RobotoBlack.
            stampStrokeAndText.Style.fontSize = (data.abbr.Length > 2) ? 9 : 14;
            stampStrokeAndText.Style.font = (data.abbr.Length > 2) ? FontsDef.RobotoBlack : FontsDef.RobotoBold;
        }

        TryRefreshLocale(data.text);
        // Read after the title is set so that clipping refers to the new text; clipped labels
        // align to the top.
        label.Style.alignment = label.IsClipped ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
    }

    public void TryRefreshLocale(string text)
    {
        // Only this exact text is treated as a localization key; any other text is shown as given.
        if (text == "<Any stamp>")
        {
            label.Title = UserText.GetLocalizedString(text);
        }
        else
            label.Title = text;
    }
}
