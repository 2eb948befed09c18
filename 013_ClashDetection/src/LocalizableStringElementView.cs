/*
 * Filter row whose caption is either a localization key or literal text, chosen for each item by
 * shouldLocalize; the result becomes both the title and the tooltip.
 */
using aux;
using issue.filter;
using UnityEngine;

public class LocalizableStringElementView : BaseElementView<LocalizableData>
{
    public override void RefreshFromData(LocalizableData value)
    {
        RefreshLocale(value);
    }

    public void RefreshLocale(LocalizableData data)
    {
        var text = data.shouldLocalize ? UserText.GetLocalizedString(data.caption) : data.caption;
        toggle.Title = text;
        toggle.Tooltip = text;
    }
}
