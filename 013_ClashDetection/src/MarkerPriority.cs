/*
 * Shows a priority badge. Refresh applies the priority data's colours, icon and localized label,
 * then sizes the container to the text. The last data is kept so a language change can reapply it
 * with the new translation.
 */
using iGUI;
using Daltalia.Localization;
using UnityEngine;

[ExecuteInEditMode]
public class MarkerPriority : MonoBehaviour
{
    [SerializeField] public iGUILabel label;
    [SerializeField] public iGUIPanel stroke;
    [SerializeField] public iGUIElement container;

    [SerializeField] private ui.common.Element priorityIcon;
    [SerializeField] private ui.common.Element priorityBack;


    GUIContent content;

    [SerializeField] private bool update = false;

    /// <summary>
    /// This is the horizontal padding on each side of the label text.
    /// </summary>
    private float border = 9;

    public IssuePriorityData priorityData { get; private set; }

    void Awake()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        content = new GUIContent();
    }

    public void Refresh(IssuePriorityData data)
    {
        priorityData = data;
        label.labelColor = priorityData.color;
        stroke.backgroundColor = priorityData.color;
        priorityBack.backgroundColor = priorityData.backgroundColor;
        priorityIcon.Style.normal.background = priorityData.texture;
        priorityIcon.backgroundColor = priorityData.textureColor;
        SetText(LocalizationImpl.Instance.Localize(data.localizationKey));
    }

    /// <summary>
    /// Nothing is refreshed until Refresh has supplied data at least once.
    /// </summary>
    private void HandleOnLanguageWasChanged()
    {
        if (priorityData != null)
        {
            Refresh(priorityData);
        }
    }

    private void SetText(string str)
    {
        label.label.text = str;
        RefreshWidth();
    }

    /// <summary>
    /// The width is the measured text width plus the padding on both sides. For example, a 60 px
    /// label gives a 78 px container.
    /// </summary>
    private void RefreshWidth()
    {
        content.text = label.label.text;
        Vector2 textSize = label.style.CalcSize(content);
        container.setWidth(textSize.x + border * 2);
    }
}
