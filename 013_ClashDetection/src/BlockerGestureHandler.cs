/*
 * Stops every gesture that reaches it by reporting click, press, hover, drag-start, wheel and zoom
 * as handled. It does not claim mouse-down, and hovering resets the cursor.
 */
using UnityEngine;
using markup;
using aux;

public class BlockerGestureHandler : IGestureHandler 
{
	public bool BlockMouseDown(Vector2 mouse)
	{
		// Returning false leaves mouse-down unclaimed, while the gestures that follow it are
		// consumed below.
		return false;
	}

	public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return true;
	}

	public bool Press(Vector2 mouse)
	{
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
		// Clears any cursor a handler underneath may have set, because hover stops here.
		CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}

	public bool Wheel(Vector2 center, float value)
	{
		return true;
	}
	
	public bool ZoomGesture (Vector2 center, float value)
	{
		return true;
	}
}
