/*
 * Decides whether a pointer gesture lands on one of a set of iGUI elements, so that those elements
 * can block it. Every gesture query (wheel, zoom, click, double click, press, hover and drag
 * start) runs the same hit test, IsMouseOver, against runtimeblockContainers. Awake seeds that
 * list from the serialized containers. Drag and FinishDrag do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;

[ExecuteInEditMode]
public class GUIGesturesHandler : MonoBehaviour, IGestureHandler
{
	/// <summary>
	/// Public and not serialized, so other code can add blockers at runtime without them being
	/// saved with the scene.
	/// </summary>
	[NonSerialized]
	public List<iGUIElement> runtimeblockContainers = new List<iGUIElement>();
	[SerializeField]
	protected List<iGUIElement> blockContainers;

	[SerializeField]
	private List<string> savedNames;

	[NonSerialized]
	public bool IsEnabled = true;

	protected virtual void Awake()
	{
		if (blockContainers == null)
		{
			blockContainers = new List<iGUIElement>();
		}
		if (savedNames == null)
		{
			savedNames = new List<string>();
		}
		runtimeblockContainers.AddRange(blockContainers);
	}

	private void Update()
	{
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsMouseOver(center);
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return IsMouseOver(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return IsMouseOver(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsMouseOver(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return IsMouseOver(mouse);
	}

	/// <summary>
	/// Over a blocker, hover also sets the cursor to eNONE before reporting the hit.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		if (IsMouseOver(mouse))
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			return true;
		}
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsMouseOver(mouseFrom);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}

	/// <summary>
	/// Returns false whenever IsEnabled is off. Otherwise it returns true if any visible
	/// container's unscaled absolute rect contains the point after the y flip.
	/// </summary>
	private bool IsMouseOver(Vector2 mouse)
	{
		if (!IsEnabled)
		{
			return false;
		}

		mouse = Screen2Gui(mouse);
		return runtimeblockContainers.Exists(c =>
		{
			return iGUIHelper.IsVisible(c) &&
			       c.getAbsoluteRectNonScaled().Contains(mouse);
		});
	}

	/// <summary>
	/// Flips y against ui3ScreenHeight: with a height of 1080, a mouse y of 100 becomes 980. The
	/// Vector2 argument widens to a Vector3 and narrows back, so z is dropped.
	/// </summary>
	private Vector2 Screen2Gui(Vector3 mousePos)
	{
		mousePos.y = UnityHelpers.ui3ScreenHeight - mousePos.y;
		return mousePos;
	}
}
