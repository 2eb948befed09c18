/*
 * Applies Value as its RectTransform height through sizeDelta.y, seeded in Awake from the current
 * height truncated to int.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
internal sealed class ui5BottomToolBar : LayoutChangable
{
	void Awake()
	{
		holder = GetComponent<RectTransform>();
		_value = (int)holder.sizeDelta.y;
	}

	protected override void UpdateLayout()
	{
		var rect = holder.sizeDelta;
		rect.y = Value;
		holder.sizeDelta = rect;
	}

	RectTransform holder;
}
