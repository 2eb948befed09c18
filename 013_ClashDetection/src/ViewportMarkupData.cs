/*
 * A plain RECT rectangle markup at the given center and size that is never a text element and
 * ignores text extents.
 */
using aux;
using markup;
using UnityEngine;

public class ViewportMarkupData : RectMarkupData
{
	public ViewportMarkupData(Vector2 center, Vector2 size)
		: base(eRectType.RECT, center, size, 0f, null)
	{
	}

	public override bool IsTextElement()
	{
		return false;
	}

	public override void RefreshWithTextExtents(float tWidth, float tHeight)
	{
	}
}
