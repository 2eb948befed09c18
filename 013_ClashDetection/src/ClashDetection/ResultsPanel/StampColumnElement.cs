/*
 * Shows a coloured stamp caption in a table cell and hides the stamp when the caption is null or
 * empty. The tooltip text is replaced on every call.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class StampColumnElement : ColumnElement
	{
		[SerializeField]
		private StampView StampView;
		[SerializeField]
		private StaticTooltip tooltip;
		

		public void Refresh(string caption, Color color, string tooltipCaption)
		{
			if (string.IsNullOrEmpty(caption))
			{
				StampView.gameObject.SetActive(false);
			}
			else
			{
				StampView.gameObject.SetActive(true);
				StampView.Refresh(caption, color);
			}
			tooltip.SetText(tooltipCaption);
		}
	}
}
