/*
 * Shows or hides the viewpoint icon in a cell. When the icon is visible, the tooltip names a group
 * or clash viewpoint; otherwise it is cleared.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class ViewpointColumnElement : ColumnElement
	{
		[SerializeField]
		private UnityEngine.UI.Image icon;
		[SerializeField]
		private StaticTooltip tooltip;
		public void Refresh(bool isIconVisible, bool isGroup)
		{
			icon.gameObject.SetActive(isIconVisible);
			
			string tooltipCaption = null;
			if(isIconVisible)
			{
				tooltipCaption = isGroup
					? aux.UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Group_Tip
					: aux.UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Clash_Tip;
			}
			tooltip.SetText(tooltipCaption);
		}
	}
}
