/*
 * Fills a list row with a level's name and its elevation to two decimals, looking the level up by
 * node id in a RoomsController's model.
 */
using System.Globalization;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ui.common;
using aux;

//This class does not represent a view for a vim.Measurement but for a level.
public sealed class LevelNodeView : ListNodeView
{
    [SerializeField]
    private Text titleElement;
    [SerializeField]
    private Text heightElement;

    /// <summary>
    /// The id is stored even for off-screen rows, which return false unpainted; another controller
    /// type gives a null level.
    /// </summary>
    public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;
        if (!UIHelper.IsVisible(rect))
            return false;
        var level = (Controller as RoomsController)?.Model.GetLevel(NodeId);
        Repaint(level);
        UnityObjectName = titleElement.text;
        return true;
    }

    public void Repaint(vim.LevelDef level)
    {
        var name = UIHelper.GetName(level);
        titleElement.text = name;
        // For example, an elevation of 3.456 shows "3.46" whatever the culture; a null level shows
        // no height.
        heightElement.text = level != null ? string.Format(CultureInfo.InvariantCulture, "{0:F2}", level.elevation) : string.Empty;
    }
}
