/*
 * Applies Value as the RectTransform's bottom offset, offsetMin.y, seeded in Awake so setting the
 * same value causes no relayout.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
internal sealed class ui5RestingOnTheBottomPanelElement : LayoutChangable
{
	void Awake()
	{
		holder = GetComponent<RectTransform>();
		_value = (int)holder.offsetMin.y;
	}

	protected override void UpdateLayout()
	{
		var offset = holder.offsetMin;
		offset.y = Value;
		holder.offsetMin = offset;
	}

	RectTransform holder;
}
