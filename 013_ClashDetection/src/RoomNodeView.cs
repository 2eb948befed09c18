/*
 * Shows a room's name in a list row, looked up by node id in a RoomsController's model, with a
 * details area that reports the row's id on a left click.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ui.common;
using static SceneBuilder;

public sealed class RoomNodeView : ListNodeView
{
    [Header("Attributes")]
    [SerializeField]
    private Text titleElement;
    [SerializeField]
    private Area5 detailElement;

    public event Action<int> OnDetailsWasClicked;

    protected override void Awake()
    {
        base.Awake();
        // FocusCollection runs for any mouse button, but only a left click raises
        // OnDetailsWasClicked with the current NodeId.
        detailElement.onPointerClickWasOccurred += (eventData) =>
        {
            FocusCollection();
            if (eventData.button == PointerEventData.InputButton.Left)
                OnDetailsWasClicked?.Invoke(NodeId);
        };
    }

    /// <summary>
    /// Off-screen rows keep the new id but return false unpainted. A missing room or another
    /// controller type gives an empty title and object name.
    /// </summary>
    public override bool Refresh(int nodeId)
    {
        NodeId = nodeId;
        if (!UIHelper.IsVisible(rect))
            return false;
        var room = (Controller as RoomsController)?.Model.GetRoom(NodeId);
        var title = room != null ? room.Name : string.Empty;
        titleElement.text = title;
        UnityObjectName = title;
        return true;
    }
}
