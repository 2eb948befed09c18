/*
 * Polls a RectTransform's height on each Tick and raises OnChanged whenever it differs from the
 * last seen value; the starting height, read in the constructor, never fires.
 */
using System;
using UnityEngine;

public class HeightChangeObserver : IChangeEventHolder
{
	private RectTransform target;

	private float lastValue;

	public event Action OnChanged;

	public HeightChangeObserver(RectTransform target)
	{
		this.target = target;
		lastValue = target.rect.height;
	}

	public void Tick()
	{
		float height = target.rect.height;
		if (lastValue != height)
		{
			lastValue = height;
			if (this.OnChanged != null)
			{
				this.OnChanged();
			}
		}
	}
}
