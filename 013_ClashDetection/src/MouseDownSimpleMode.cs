/*
 * Waits for the given button to be released and then fires OnMouseUp, ignoring movement and
 * keyboard camera moves; Activate checks straight away.
 */
using System;
using UnityEngine;

public class MouseDownSimpleMode : MouseClicks3D.IMode
{
	private readonly int mouseIndex;

	private Vector2 mouseDownPos;

	public event Action OnMouseUp;

	public MouseDownSimpleMode(int mouseIndex)
	{
		this.mouseIndex = mouseIndex;
	}

	public void Activate()
	{
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		if (MouseClicks3D.IsMouseUp(mouseIndex))
		{
			this.OnMouseUp?.Invoke();
		}
	}

	public void HandleUserMovedCameraWithKeys()
	{
	}
}
