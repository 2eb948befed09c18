/*
 * Splits presses into clicks and second clicks: a press within 0.35 s of the last one fires
 * OnSecondClick and closes the pair, so presses at 1.0, 1.2 and 1.4 s give a click, a second
 * click, then a click.
 */
using System;
using aux;
using UnityEngine;

public class XBoxClicks3D
{
	public const float doubleClickInterval = 0.35f;

	private Func<bool> detectXBoxInteractions;

	private float lastClickTime;

	private bool waitingForDoubleClick;

	public event Action OnClick;

	public event Action OnSecondClick;

	public XBoxClicks3D(Func<bool> detectXBoxInteractions)
	{
		this.detectXBoxInteractions = detectXBoxInteractions;
	}

	public void HandlePress()
	{
		if (waitingForDoubleClick && Time.time - lastClickTime < doubleClickInterval)
		{
			waitingForDoubleClick = false;
			if (this.OnSecondClick != null)
			{
				this.OnSecondClick();
			}
		}
		else
		{
			waitingForDoubleClick = true;
			if (this.OnClick != null)
			{
				this.OnClick();
			}
		}
		lastClickTime = Time.time;
	}
}
