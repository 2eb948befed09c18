/*
 * Accepts every hover and sets the cursor to eNONE, so no later handler sees the hover.
 */
using UnityEngine;

public class HoverNoneHandler : EmptyGestureHandler
{
	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		return true;
	}
}
