/*
 * List filter presenter that receives item and selection refreshes and requests selection changes
 * through an event carrying the items and the bool state to apply.
 */
using System.Collections.Generic;
using UnityEngine;
using input2;

namespace ClashDetection
{
	public interface IListFilterPresenter<T>: IFilterPresenter
	{
		event System.Action<IEnumerable<T>, bool>					OnChangeSelectItemsRequested;
		event System.Action															OnSelectionCompleted;

		void RefreshItems ( IEnumerable<T> allItems, IEnumerable<T> selectedItems );
		void RefreshSelection ( IEnumerable<T> selectedItems, bool reGroup );
	}
}
