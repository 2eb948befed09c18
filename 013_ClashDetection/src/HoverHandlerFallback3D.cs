/*
 * Accepts every hover and sets the cursor to the one stored in Clicks3D.cursor.
 */
using UnityEngine;

public class HoverHandlerFallback3D : EmptyGestureHandler
{
	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(Clicks3D.cursor);
		return true;
	}
}
