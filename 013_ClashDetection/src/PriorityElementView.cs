/*
 * Priority filter row: the background, icon texture and icon tint come straight from the data, and
 * the label shows the localized text of its key. RefreshLocale can be called on its own to
 * translate the label again.
 */
using aux;
using UnityEngine;
using ui.common;

public class PriorityElementView : BaseElementView<IssuePriorityData>
{
    [SerializeField]
    private Element label;
    [SerializeField]
    private Element icon;
    [SerializeField]
    private Element back;

    public override void RefreshFromData(IssuePriorityData data)
    {
        back.backgroundColor = data.backgroundColor;
        icon.Style.normal.background = data.texture;
        icon.backgroundColor = data.textureColor;
        RefreshLocale(data.localizationKey);
    }

    public void RefreshLocale(string localizationKey)
    {
        label.Title = UserText.GetLocalizedString(localizationKey);
    }
}
