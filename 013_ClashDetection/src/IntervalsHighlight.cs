/*
 * Draws pooled highlight bands in a container, mapping element positions within a content of
 * totalHeight onto the container's pixel height. Call Prepare, then AddElement once per element,
 * then Finish. An element that starts inside the open interval extends it; otherwise the open
 * interval is spawned and a new one begins, so only overlapping elements added one after another
 * are merged.
 */
using System.Collections.Generic;
using UnityEngine;

public class IntervalsHighlight : MonoBehaviour
{
	private class Interval
	{
		public int start;

		public int end;

		public int elementsCount;

		public Interval(int start, int end)
		{
			this.start = start;
			this.end = end;
			elementsCount = 1;
		}
	}

	[SerializeField]
	public RectTransform container;

	[SerializeField]
	private RectTransform intervalPrefab;

	[SerializeField]
	private int minIntervalSize = 3;

	private List<RectTransform> currentIntervals = new List<RectTransform>();

	private Interval currentInterval;

	private int totalHeight = 1;

	private int scrollSize = 1;

	private void Awake()
	{
		intervalPrefab.CreatePool(1);
	}

	public float GetContainerSize()
	{
		return container.rect.height;
	}

	public void Clear()
	{
		currentIntervals.ForEach(delegate(RectTransform p)
		{
			p.Recycle(false);
		});
		currentIntervals.Clear();
	}

	public void Prepare(float totalHeight)
	{
		Clear();
		this.totalHeight = Mathf.RoundToInt(totalHeight);
		scrollSize = Mathf.RoundToInt(GetContainerSize());
		currentInterval = null;
	}

	public void AddElement(float elemY, float elemHeight)
	{
		CalculatePixelInterval(elemY, elemHeight, out var start, out var end);
		bool extended = false;
		if (currentInterval != null && currentInterval.start <= start && currentInterval.end >= start)
		{
			if (currentInterval.end < end)
			{
				currentInterval.end = end;
			}
			currentInterval.elementsCount++;
			extended = true;
		}
		if (!extended)
		{
			if (currentInterval != null)
			{
				Create(currentInterval);
			}
			// New intervals are widened to minIntervalSize pixels; with the default of 3, a band
			// of 100..101 becomes 100..103.
			if (end - start < minIntervalSize)
			{
				end = start + minIntervalSize;
			}
			currentInterval = new Interval(start, end);
		}
	}

	public void Finish()
	{
		if (currentInterval != null)
		{
			Create(currentInterval);
		}
	}

	private void Create(Interval interval)
	{
		if (interval != null)
		{
			int height = interval.end - interval.start;
			// Band height is capped at minIntervalSize per merged element: with the default of 3,
			// one element spanning 100..120 draws 3 pixels tall, and five merged elements draw at
			// most 15.
			height = Mathf.Min(height, interval.elementsCount * minIntervalSize);
			RectTransform rectTransform = intervalPrefab.Spawn(container);
			rectTransform.anchoredPosition = new Vector2(0f, -interval.start);
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
			currentIntervals.Add(rectTransform);
		}
	}

	private void CalculatePixelInterval(float elemBottom, float elemHeight, out int start, out int end)
	{
		// Example: with totalHeight 1000, a container 200 tall, and an element at 990 with height
		// 30, start is 198 and end is 204; the overflow of 4 shifts both to 194..200, so the band
		// stays inside the container.
		start = Mathf.FloorToInt(elemBottom / (float)totalHeight * (float)scrollSize);
		end = start + Mathf.CeilToInt(elemHeight / (float)totalHeight * (float)scrollSize);
		if (end > scrollSize)
		{
			int overflow = end - scrollSize;
			end -= overflow;
			start -= overflow;
		}
	}
}
