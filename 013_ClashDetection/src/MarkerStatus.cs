/*
 * Shows a status badge with an optional automatic/manual icon. Refresh stores the status data and
 * the nullable isAuto flag, applies the colour and the localized text, then resizes the container.
 * When isAuto has a value, the icon is shown, the label is shifted right and the width grows by
 * the icon space. A language change reapplies the last data.
 */
using iGUI;
using Daltalia.Localization;
using UnityEngine;

[ExecuteInEditMode]
public class MarkerStatus : MonoBehaviour
{
    [SerializeField]
    public iGUILabel label;
    [SerializeField]
    public iGUIPanel stroke;

    [Header("optional")]
    [SerializeField]
    private iGUIPanel autoIcon;

    [SerializeField]
    public iGUIElement container;

    GUIContent content;

    public MarkersHelper.Status statusData { get; private set; }
    /// <summary>
    /// Null means no automatic/manual icon. True or false selects which sprite is shown.
    /// </summary>
    public bool? isAuto { get; private set; }

    /// <summary>
    /// border is the padding on each side, iconSpace is the extra width taken by the icon, and
    /// textOffset is the label's left margin when the icon is shown.
    /// </summary>
    float border = 9;
    float iconSpace = 14;
    int textOffset = 16;

    [SerializeField] private int autoTestX = 0;
    [SerializeField] private bool update;

    void Awake()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        content = new GUIContent();
    }

    public void Refresh(MarkersHelper.Status data, bool? isAuto)
    {
        statusData = data;

        this.isAuto = isAuto;

        SetColor(statusData.color);
        RefreshTextAndIcon(LocalizationImpl.Instance.Localize(data.text), isAuto);
    }

    private void HandleOnLanguageWasChanged()
    {
        // Nothing is refreshed until Refresh has supplied data at least once.
        if (statusData != null)
        {
            Refresh(statusData, isAuto);
        }
    }

    private void RefreshTextAndIcon(string str, bool? isAuto)
    {
        label.label.text = str;
        RefresIconAndWidth(isAuto);
    }

    private void SetColor(Color color)
    {
        label.labelColor = color;
        stroke.backgroundColor = color;
    }

    private void RefresIconAndWidth(bool? isAuto)
    {
        content.text = label.label.text;
        Vector2 textSize = label.style.CalcSize(content);
        // autoIcon is optional. Without it, only the width and margin change.
        if (autoIcon != null)
        {
            autoIcon.setEnabled(isAuto.HasValue);
            if (isAuto.HasValue)
            {
                var serializedData = aux.Singleton<SerializedDataHolder>.Instance;
                autoIcon.style.normal.background = isAuto.Value ? serializedData.CDAutomaticGroupSprite.texture : serializedData.CDManualGroupSprite.texture;
            }
        }

        var margin = label.margin;
        float width;
        // For example, 50 px of text gives 68 px with margin 0 when isAuto is null. With a value,
        // it gives 82 px and a left margin of 16.
        if (!isAuto.HasValue)
        {
            width = textSize.x + border * 2;
            margin.left = 0;
        }
        else
        {
            width = textSize.x + border * 2 + iconSpace;
            margin.left = textOffset;
        }
        container.setWidth(width);
        label.setMargin(margin);
    }
}
