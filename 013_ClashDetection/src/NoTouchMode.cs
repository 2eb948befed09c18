/*
 * The idle touch state. Each Tick polls isTouchDown and raises OnTouchDown with the returned
 * position when it has a value; Activate polls at once.
 */
using System;
using UnityEngine;

public class NoTouchMode : TouchClicks3D.IMode
{
	private readonly Func<Vector2?> isTouchDown;

	public event Action<Vector2> OnTouchDown;

	public NoTouchMode(Func<Vector2?> isTouchDown)
	{
		this.isTouchDown = isTouchDown;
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
		Vector2? vector = isTouchDown();
		if (vector.HasValue)
		{
			this.OnTouchDown(vector.Value);
		}
	}
}
