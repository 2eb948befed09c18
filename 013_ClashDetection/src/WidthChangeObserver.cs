/*
 * Tracks a RectTransform's width: each Tick compares the current width with the stored Value and
 * raises OnChanged only when it differs.
 */
using UnityEngine;

public class WidthChangeObserver : IChangeEventHolder
{
	public float Value { get; private set; }

	public event System.Action OnChanged;

	private RectTransform target;

	public WidthChangeObserver(RectTransform target)
	{
		this.target = target;
		Value = target.rect.width;
	}

	public void Tick()
	{
		float height = target.rect.width;
		if (Value != height)
		{
			Value = height;
			this.OnChanged?.Invoke();
		}
	}
}
