/*
 * Column cell that shows an icon with an optional frame and a tooltip, all set by one Refresh
 * call.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class IconColumnElement : ColumnElement
    {
        [SerializeField] private GameObject BackgrounObj;
        [SerializeField] private Image Frame;
        [SerializeField] private Image Icon;
        [SerializeField] private StaticTooltip tooltip;

        public void Refresh(bool isEnabled, Sprite frame, Sprite icon, Color iconColor, string tooltipCaption = null)
        {
            // isEnabled only toggles the background object; the frame, icon and tooltip are
            // updated either way.
            BackgrounObj.SetActive(isEnabled);
            
            Frame.sprite = frame;
            // A null frame sprite disables the frame Image.
            Frame.enabled = frame != null;

            Icon.sprite = icon;
            Icon.color = iconColor;
            
            tooltip.SetText(tooltipCaption);
        }
    }
}
