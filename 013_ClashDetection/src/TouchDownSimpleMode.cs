/*
 * Waits until every touch has lifted, checking on Activate and on each Tick, and then raises
 * OnTouchUp.
 */
using System;

public class TouchDownSimpleMode : TouchClicks3D.IMode
{
	public event Action OnTouchUp;

	public void Activate()
	{
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		if (!TouchClicks3D.TouchPosUI().HasValue && this.OnTouchUp != null)
		{
			this.OnTouchUp();
		}
	}
}
