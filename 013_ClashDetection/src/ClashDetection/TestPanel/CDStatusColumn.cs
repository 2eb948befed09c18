/*
 * Table cell that shows or hides a status icon from isEnabled and sets its tooltip text in the
 * same call.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection.TestPanel
{
    public class CDStatusColumn : ColumnElement
    {
        [SerializeField] private GameObject IconObj;
        [SerializeField] private StaticTooltip tooltip;

        public void Refresh(bool isEnabled, string tooltipCaption)
        {
            IconObj.SetActive(isEnabled);
            tooltip.SetText(tooltipCaption);
        }
    }
}
