/*
 * Paints a priority badge: icon texture, icon tint and frame colour, all looked up by priority in
 * MarkersHelper.priorities.
 */
using UnityEngine;
using UnityEngine.UI;
using ui;
using vim;

public class IssuePriorityView : MonoBehaviour
{

    [SerializeField]
    private Image Frame;
    [SerializeField]
    private RawImage Icon;

    public void Refresh(vim.Marker.PriorityEnum priority)
    {
        var data = MarkersHelper.priorities[priority];
        Icon.texture = data.texture;
        Icon.color = data.textureColor;
        Frame.color = data.backgroundColor;
    }
}
