/*
 * Limits a hover check to at most one run every 0.2 seconds and returns the last result in
 * between. Press always runs the check at once but leaves the timer unchanged.
 */
using System;
using UnityEngine;

public class HoverBuffer
{
	private bool lastCursor;

	private float time2UpdateCursor = 0.2f;

	private float timeLeft2UpdateCursor = 0.2f;

	private Func<Vector2, bool> updateCursor;

	public HoverBuffer(Func<Vector2, bool> updateCursor)
	{
		this.updateCursor = updateCursor;
	}

	public bool Hover(Vector2 mouse)
	{
		timeLeft2UpdateCursor -= Time.deltaTime;
		if (timeLeft2UpdateCursor <= 0f)
		{
			lastCursor = updateCursor(mouse);
			timeLeft2UpdateCursor = time2UpdateCursor;
		}
		return lastCursor;
	}

	public bool Press(Vector2 mouse)
	{
		lastCursor = updateCursor(mouse);
		return lastCursor;
	}
}
