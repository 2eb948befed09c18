/*
 * Follows one mouse button from press to release. It classifies the release as static or after a
 * drag, and passes on whether the camera was moved with keys in between.
 */
using System;
using UnityEngine;

public class MouseDownMode : MouseClicks3D.IMode
{
	private readonly int mouseIndex;

	private readonly float sqrDragThreshold;

	private bool userMovedCameraWithKeys;

	private bool dragDetected;

	private Vector2 mouseDownPos;

	public event Action<bool> OnMouseUpStatic;

	public event Action<bool> OnMouseUpAfterDrag;

	public MouseDownMode(int mouseIndex, float sqrDragThreshold)
	{
		this.sqrDragThreshold = sqrDragThreshold;
		this.mouseIndex = mouseIndex;
	}

	/// <summary>
	/// Records where the press happened and ticks at once, so a release in the same frame is not
	/// missed.
	/// </summary>
	public void Activate()
	{
		userMovedCameraWithKeys = false;
		dragDetected = false;
		mouseDownPos = MouseClicks3D.GetMousePosUI();
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		Vector2 mousePosUI = MouseClicks3D.GetMousePosUI();
		// Drag detection is sticky: once the pointer has left the threshold, coming back to the
		// start still counts as a drag.
		if (!dragDetected)
		{
			dragDetected = MouseClicks3D.DetectDrag(mouseDownPos, mousePosUI, sqrDragThreshold);
		}
		if (MouseClicks3D.IsMouseUp(mouseIndex))
		{
			if (dragDetected)
			{
				this.OnMouseUpAfterDrag?.Invoke(userMovedCameraWithKeys);
			}
			else
			{
				this.OnMouseUpStatic?.Invoke(userMovedCameraWithKeys);
			}
		}
	}

	public void HandleUserMovedCameraWithKeys()
	{
		userMovedCameraWithKeys = true;
	}
}
