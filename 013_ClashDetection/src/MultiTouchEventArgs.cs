using System;


using System.Collections.Generic;

using UnityEngine;
/// <summary>
/// Carries a batch of touches passed to multi-touch event handlers.
/// </summary>
public class MultiTouchEventArgs : EventArgs
{
	public List<TouchInput.Touch> TouchPoints;

	/// <summary>
	/// Initializes a new instance of the <see cref="MultiTouchEventArgs"/> class.
	/// </summary>
	/// <param name="touchPoints">Touch points.</param>
	public MultiTouchEventArgs(List<TouchInput.Touch> touchPoints)
	{
		TouchPoints = touchPoints;
	}
}
