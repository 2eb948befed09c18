/*
 * Watches the idle pointer. A left or right press is reported first, and left wins if both happen
 * in one frame. Otherwise it reports either a move beyond the threshold or how long the pointer
 * has stayed still.
 */
using System;
using UnityEngine;

public class MouseHoverMode : MouseClicks3D.IMode
{
	private readonly int leftMouseIndex;

	private readonly int rightMouseIndex;

	private readonly float sqrDragThreshold;

	private float timeWhenMouseStopped;

	private Vector2 positionWhenMouseStopped;

	public event Action<float> OnMouseStaticDuration;

	public event Action OnMouseMoved;

	public event Action OnLeftMouseDown;

	public event Action OnRightMouseDown;

	public MouseHoverMode(int leftMouseIndex, int rightMouseIndex, float sqrDragThreshold)
	{
		this.leftMouseIndex = leftMouseIndex;
		this.rightMouseIndex = rightMouseIndex;
		this.sqrDragThreshold = sqrDragThreshold;
	}

	public void Activate()
	{
		timeWhenMouseStopped = Time.time;
		positionWhenMouseStopped = MouseClicks3D.GetMousePosUI();
	}

	public void Tick()
	{
		if (MouseClicks3D.IsMouseDown(leftMouseIndex))
		{
			this.OnLeftMouseDown?.Invoke();
			return;
		}
		if (MouseClicks3D.IsMouseDown(rightMouseIndex))
		{
			this.OnRightMouseDown();
			return;
		}
		Vector2 mousePosUI = MouseClicks3D.GetMousePosUI();
		// Distance is measured from the stored anchor, not from the last frame, so slow creep adds
		// up. From anchor (0,0), a move to (1,1) gives 2 and stays static; a move to (2,1) gives
		// 5, exceeds the threshold of 4 and counts as moved.
		if (MouseClicks3D.DetectDrag(positionWhenMouseStopped, mousePosUI, sqrDragThreshold))
		{
			timeWhenMouseStopped = Time.time;
			positionWhenMouseStopped = mousePosUI;
			this.OnMouseMoved?.Invoke();
		}
		else
		{
			float obj = Time.time - timeWhenMouseStopped;
			this.OnMouseStaticDuration?.Invoke(obj);
		}
	}

	public void Close()
	{
	}

	public void HandleUserMovedCameraWithKeys()
	{
	}
}
