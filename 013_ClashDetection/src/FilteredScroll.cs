/*
 * Scroll list that filters its view-model items. Init must run first: it links the item list to
 * the list builder and subscribes to filter changes. After that, each filter change re-marks every
 * item, marks the builder dirty and updates the matched count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FilteredScroll<B, M, V> : MonoBehaviour
	where B : ReusableItemControllerBase<M> where M : IViewModel5<V> where V : Component, IView5
{
	private int _filterMatchedItemsCount;
	public int FilterMatchedItemsCount
	{
		get { return _filterMatchedItemsCount; }
		private set
		{
			// The change event fires only when the count actually differs. For example, if 3 of 5
			// items match after a filter change, the event is raised only when the count was not
			// already 3.
			if (_filterMatchedItemsCount != value)
			{
				_filterMatchedItemsCount = value;
				if (OnFilterMatchedItemsCountWasChanged != null)
				{
					OnFilterMatchedItemsCountWasChanged();
				}
			}
		}
	}
	public event Action OnFilterMatchedItemsCountWasChanged;

	[NonSerialized] public FilterImpl<M> filter = new FilterImpl<M> ();
	[NonSerialized] public List<M> items = new List<M>();
	public B listBuilder;
	public SimpleFilterViewImpl5 filterInput;


	public virtual void Init ()
	{
		listBuilder.LinkList (items);

		if (filter != null)
		{
		   filter.OnFilterChanged += HandleOnFilterChanged;	
		}
	}


	public void ConnectRequest(SearchRequest5<M> request)
	{
		if (filter != null && request != null)
		{
			filter.ConnectRequest (request);
		}
	}

	protected virtual void HandleOnFilterChanged()
	{
		var matchedItemsCount = 0;
		for (int i = 0; i < items.Count; i++)
		{
			var item = items[i];
			item.isFiltered = ! filter.PassFilter(items[i]);

			if (!items[i].isFiltered)
			{
				matchedItemsCount++;
			}
		}

		listBuilder.SetDirty();

		FilterMatchedItemsCount = matchedItemsCount;
	}

	public bool IsActive
	{
		get
		{
			return listBuilder.IsActive;
		}
		set
		{
			listBuilder.IsActive = value;
		}
	}
}
