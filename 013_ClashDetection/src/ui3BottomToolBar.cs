/*
 * Applies Value as its iGUI element's height; Awake seeds the value from the current height,
 * truncated to int, without marking layout dirty.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
internal sealed class ui3BottomToolBar : LayoutChangable
{
	void Awake()
	{
		holder = GetComponent<iGUIElement>();
		_value = (int)holder.positionAndSize.height;
	}

	protected override void UpdateLayout()
	{
		var rect = holder.positionAndSize;
		rect.height = Value;
		holder.positionAndSize = rect;
		holder.refreshRect();
	}

	iGUIElement holder;
}
