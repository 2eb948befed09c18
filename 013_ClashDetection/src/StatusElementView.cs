/*
 * Status filter row with a localized title and an active color set built from the status color.
 */
using aux;
using ui.common;
using UnityEngine;

public class StatusElementView : BaseElementView<MarkersHelper.Status>
{
    [SerializeField]
    private ToggleStyleController styleController;

    public override void RefreshFromData(MarkersHelper.Status data)
    {
        RefreshLocale(data.text);
        RefreshStyleColors(data.color);
    }

    public void RefreshLocale(string localizationKey)
    {
        toggle.Title = UserText.GetLocalizedString(localizationKey);
    }

    private void RefreshStyleColors(Color color)
    {
        // The first two slots use the status color and the third is gray; the background set stays
        // at the ColorSet defaults.
        var active = new ColorSet(color, color, Color.gray);
        styleController.UpdateColors(DEFAULT_BG_COLOR_SET, active);
    }

    private readonly ColorSet DEFAULT_BG_COLOR_SET = new ColorSet();
}
