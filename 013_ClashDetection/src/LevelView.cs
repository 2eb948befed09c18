/*
 * A level row in a list: Refresh records which node it shows and reports whether its rect is
 * visible, and Repaint fills in the name and elevation.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class LevelView : ListNodeView
{
    [SerializeField]
    private Text titleElement;

    [SerializeField]
    private Text heightElement;

    public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;

        return UIHelper.IsVisible(rect);
    }

    public void Repaint(vim.LevelDef model, float offset = 0.0f)
    {
        titleElement.text = UIHelper.GetName(model);
        // Height is elevation plus offset plus the project origin's y, e.g. 3 + 0 + 1.5 formats
        // 4.5; "--" without a model or loaded project.
        heightElement.text = (model != null) && (LoadedProject.Instance != null)
            ? UnitsConverter.FormatLengthToString(model.elevation + offset + LoadedProject.Instance.bind3D.projectOffset.Orig.y, true)
            : "--";
        UnityObjectName = titleElement.text;
    }
}
