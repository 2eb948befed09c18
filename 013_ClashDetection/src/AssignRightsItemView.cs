/*
 * One row of the rights drop-down: it shows a rights level's name and names its GameObject after
 * its sibling position for easier ordering in the hierarchy.
 */
using aux;
using project.settings;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public sealed class AssignRightsItemView : BaseRadioGroupItem5<IRightLevelDescriptor>
{
    [Header("Common")]
    [SerializeField]
    Text titleElement;

    protected override void Repaint(IRightLevelDescriptor model)
    {
        var title = model.Name ?? string.Empty;
        titleElement.text = title;
        // For example sibling index 3 and title "Viewer" give "0003.Viewer"; a null name leaves
        // only the index and dot.
        name = string.Format("{0:0000}.{1}", SiblingIndex.Value, title);
    }

    public override void Release()
    {
        base.Release();

        // Cleared so a released row shows no stale name before its next model.
        titleElement.text = string.Empty;
    }
}
