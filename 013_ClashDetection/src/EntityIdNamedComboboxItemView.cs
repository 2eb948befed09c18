/*
 * Draws one EntityIdNamed entry of a radio-group list. Repaint shows the name and, when the linked
 * model is not loaded, a warning icon with a localized tooltip. It also renames the GameObject by
 * sibling index. EstimateWidth predicts the entry's width without laying it out, so the group can
 * size its holder, and Release clears the entry for reuse.
 */
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using aux;

public sealed class EntityIdNamedComboboxItemView : ui5.BaseRadioGroupItem5<EntityIdNamed>
{
    #region Vars Common

    [Header("Common")]
    [SerializeField]
    private Text titleElement;

    #endregion

    #region Vars Warning

    [Header("Warning")]
    [SerializeField]
    private StaticTooltip warningElement;

    #endregion

    #region Repaint

    protected override void Repaint(EntityIdNamed model)
    {
        var title = model.Name ?? string.Empty;
        titleElement.text = title;

        var isLinkedModelLoaded = aux.ProjectHelper.IsLinkedModelLoaded(model);
        // The warning's parent is toggled so the whole warning container hides, not just the
        // tooltip.
        warningElement.transform.parent.gameObject.SetActive(!isLinkedModelLoaded);
        if (!isLinkedModelLoaded) RepaintTooltip(title);

        // Example: sibling index 7 and title "Level A" give "0007.Level A", so hierarchy names
        // sort in list order.
        gameObject.name = string.Format("{0:0000}.{1}", SiblingIndex.Value, title);
    }

    private void RepaintTooltip(string title)
    {
        var infoMsg = UserText.GetLocalizedString("The model is currently unloaded");
        var tooltipText = title + "\n" + infoMsg;
        warningElement.SetText(tooltipText);
    }

    public float EstimateWidth(EntityIdNamed model)
    {
        // An empty name gives 0 even when the warning would show.
        if (string.IsNullOrEmpty(model.Name)) return 0.0f;

        var settings = titleElement.GetGenerationSettings(Vector2.zero);
        var titleW = titleElement.cachedTextGeneratorForLayout.GetPreferredWidth(model.Name, settings);
        var warningW = aux.ProjectHelper.IsLinkedModelLoaded(model) ? 0.0f : 24.0f;

        // Generator width is divided by pixelsPerUnit to get layout units. Example: 240 px at 2
        // pixels per unit on an unloaded model gives 120 + 24 + 24 = 168.
        return titleW / titleElement.pixelsPerUnit + 24.0f /*prefix*/ + warningW;
    }

    public override void Release()
    {
        base.Release();
        // Hides the warning container so a reused entry doesn't keep the previous model's warning.
        warningElement.transform.parent.gameObject.SetActive(false);

        titleElement.text = string.Empty;
    }

    #endregion
}
