/*
 * Reserves a 48-unit strip at the bottom of both layout roots while the panel is visible and
 * releases it when hidden.
 */
using iGUI;
using UnityEngine;

namespace ui.screens
{
	public sealed class BottomPanel : ChildHolderPanel
	{
		public static BottomPanel Instance => aux.Singleton<BottomPanel>.Instance;
		[SerializeField] iGUIElement ui3LayoutRoot;
		[SerializeField] RectTransform ui5LayoutRoot;

		const int bottomPanelHeight = 48;

		protected override void VisibilityChanged()
		{
			// Zero when hidden, so both layout roots reclaim the strip.
			var height = Visible ? bottomPanelHeight : 0;

			var ui3_fb_margin = ui3LayoutRoot.margin;
			ui3_fb_margin.bottom = height;
			ui3LayoutRoot.setMargin(ui3_fb_margin);
			ui5LayoutRoot.offsetMin = new Vector2(0, height);
		}
	}
}
