/*
 * Shows an issue priority icon with a localized tooltip. When isActive is false, the icon is
 * hidden and the tooltip is cleared.
 */
using UnityEngine;
using vim;

namespace ClashDetection.ResultsPanel
{
	public class StampPriorityColumnElement : ColumnElement
	{
		[SerializeField]
		private IssuePriorityView priorityView;
		[SerializeField]
		private StaticTooltip tooltip;

		public void Refresh(vim.Marker.PriorityEnum priority, bool isActive = true)
		{
			priorityView.Refresh(priority);
			priorityView.gameObject.SetActive(isActive);

			if (isActive)
			{
				// This lookup throws if the priority has no entry in MarkersHelper.priorities.
				IssuePriorityData p = MarkersHelper.priorities[priority];
				tooltip.SetText(aux.UserText.GetLocalizedString(p.localizationKey));
			}
			else
			{
				tooltip.SetText(null);
			}
		}
	}
}
