/*
 * Tracks one touch after its press. While it is held, the touch is latched as a drag once movement
 * passes the threshold; otherwise OnLongPress is raised after longPress seconds. On release it
 * raises OnTouchUpAfterDrag, or OnTouchUpStatic with the original press position.
 */
using System;
using UnityEngine;

public class TouchDownMode : TouchClicks3D.IMode
{
	private readonly float longPress;

	private readonly float dragThresholdSqr;

	private bool dragDetected;

	private Vector2 touchDownPosUI;

	private float timeTouchStarted;

	public event Action<Vector2> OnTouchUpStatic;

	public event Action OnTouchUpAfterDrag;

	public event Action<Vector2> OnLongPress;

	public TouchDownMode(float longPress, float dragThresholdSqr)
	{
		this.longPress = longPress;
		this.dragThresholdSqr = dragThresholdSqr;
	}

	public void Activate(Vector2 posUI)
	{
		timeTouchStarted = Time.time;
		dragDetected = false;
		touchDownPosUI = posUI;
		// Ticking at once lets a touch that was already released in the activating frame resolve
		// immediately.
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		Vector2? vector = TouchClicks3D.TouchPosUI();
		if (vector.HasValue)
		{
			if (!dragDetected)
			{
				dragDetected = MouseClicks3D.DetectDrag(touchDownPosUI, vector.Value, dragThresholdSqr);
			}
			// Nothing here stops repeats: OnLongPress fires on each later Tick unless a listener
			// switches modes, as TouchClicks3D does.
			if (!dragDetected && Time.time - timeTouchStarted > longPress)
			{
				if (this.OnLongPress != null)
				{
					this.OnLongPress(vector.Value);
				}
				return;
			}
		}
		else
		{
			if (dragDetected)
			{
				if (this.OnTouchUpAfterDrag != null)
				{
					this.OnTouchUpAfterDrag();
				}
				return;
			}
			if (this.OnTouchUpStatic != null)
			{
				this.OnTouchUpStatic(touchDownPosUI);
			}
		}
	}
}
