/*
 * Fits as many layout elements into the holder's width as the minimum element width allows,
 * stretches them to share that width equally and disables the rest. Update lays the elements out
 * again when the holder width changes or when an element's ignore flag flips. Elements are taken
 * in ascending order of their order field, skipping ignored ones. The component also runs in edit
 * mode.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(iGUIElement))]
public class HorisontalLayout : MonoBehaviour
{
	[Serializable]
	public class Element2Disable
	{
		public int threshold;

		public iGUIElement elem;
	}

	[SerializeField]
	private float minElementWidth = 110f;

	[SerializeField]
	private List<MyLayoutElement> contrallableContainers = new List<MyLayoutElement>();

	private iGUIElement _holder;

	private float lastWidth;

	[SerializeField]
	private bool forceRefresh;

	private iGUIElement holder
	{
		get
		{
			if (this._holder == null)
			{
				this._holder = base.GetComponent<iGUIElement>();
			}
			return this._holder;
		}
	}

	private void Awake()
	{
		for (int i = 0; i < this.contrallableContainers.Count; i++)
		{
			this.contrallableContainers[i].OnIgnoreLayoutChanged += delegate
			{
				this.forceRefresh = true;
			};
		}
		this.contrallableContainers.Sort((MyLayoutElement x, MyLayoutElement y) => x.order.CompareTo(y.order));
	}

	private void Update()
	{
		if (this.forceRefresh || this.holder.rect.width != this.lastWidth)
		{
			this.lastWidth = this.holder.rect.width;
			this.forceRefresh = false;
			this.Refresh();
		}
	}

	private void Refresh()
	{
		List<MyLayoutElement> list = this.contrallableContainers.FindAll((MyLayoutElement e) => !e.IgnoreLayout);
		int count = list.Count;
		if (count == 0)
		{
			return;
		}
		// E.g. a width of 350 and a minimum of 110 give floor(3.18) = 3 visible elements out of 5,
		// each 350 / 3 ≈ 116.7 wide. A width below 110 shows none.
		int visibleCount = Mathf.Min(Mathf.FloorToInt(this.holder.rect.width / this.minElementWidth), count);
		float elementWidth;
		if (visibleCount > 0)
		{
			elementWidth = this.holder.rect.width / (float)visibleCount;
		}
		else
		{
			elementWidth = 0f;
		}
		for (int i = 0; i < list.Count; i++)
		{
			bool isVisible = i < visibleCount;
			iGUIElement element = list[i].element;
			element.enabled = isVisible;
			if (isVisible)
			{
				element.positionAndSize.width = elementWidth;
			}
		}
		this.holder.refreshRect();
	}
}
