/*
 * Applies Value as its iGUI element's bottom margin, seeded from the current margin in Awake so
 * only real changes relayout.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
internal sealed class ui3RestingOnTheBottomPanelElement : LayoutChangable
{
	void Awake()
	{
		holder = GetComponent<iGUIElement>();
		_value = holder.margin.bottom;
	}

	protected override void UpdateLayout()
	{
		var margin = holder.margin;
		margin.bottom = Value;
		holder.margin = margin;
		holder.refreshRect();
	}

	iGUIElement holder;
}
