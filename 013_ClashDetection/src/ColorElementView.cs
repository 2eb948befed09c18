/*
 * Shows one color choice in a filter list: a swatch painted from the enum value, a stroke whose
 * color follows the toggle state, and one localized caption used as the tooltip on all three
 * parts.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;
using ui.common;

public class ColorElementView : BaseElementView<ColorTypeEnum>
{
    [SerializeField]
    private Element colorElem;
    [SerializeField]
    private Element stroke;

    public override void SetToggled(bool state)
    {
        base.SetToggled(state);
        // Selected entries get a white stroke, unselected ones an opaque grey.
        stroke.backgroundColor = state ? Color.white : (Color)new Color32(140, 140, 140, 255);
    }

    public override void RefreshFromData(ColorTypeEnum value)
    {
        colorElem.backgroundColor = ColorsDef.ConvertToColor(value);
        RefreshLocale(MarkersHelper.markupColorsLocalization[value]);
    }

    public void RefreshLocale(string localizationKey)
    {
        var text = UserText.GetLocalizedString(localizationKey);
        toggle.Tooltip = text;
        colorElem.Tooltip = text;
        stroke.Tooltip = text;
    }
}
