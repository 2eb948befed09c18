/*
 * Multi-select variant of the picker: the list uses a natural-order comparer and has multi
 * operations enabled. A toggle does not change any state here; it raises
 * OnChangeSelectItemsRequested with every affected item and one new state, true if any item was
 * toggled on. The owner then pushes the real selection back through RefreshSelection.
 */
using aux;
using ui.groups_list;
using ui6;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace info
{
	public abstract class ListInfoMultiPickerPresenter<VIEW, DATA, PRESENTER>
		: ListInfoPickerPresenter<VIEW, DATA, PRESENTER>
		where VIEW : class, IClickable, IViewPrefab, IHasHeight
		where PRESENTER : class, IListItemPresenter6<DATA>
	{
		public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;

		protected override GroupsListGeneric<PRESENTER> CreateItemsList()
		{
			var comparer = NaturalOrderComparer.Instance;
			var list = new GroupsListGeneric<PRESENTER>(dropdown.ListBuilder, null, comparer, comparer);
			list.ToggleMultiOpertaions(true);
			return list;
		}

		protected override void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledItems)
		{
			var newState = toggledItems.Any( x => x.IsToggled );
			OnChangeSelectItemsRequested?.Invoke(toggledItems.ConvertAll(x => x.data.data), newState);
		}

		public void RefreshSelection(IEnumerable<DATA> selectedItems)
		{
			foreach (var p in allPresenters)
			{
				// A null selection untoggles every presenter.
				bool isToggled = selectedItems != null && selectedItems.Contains(p.data);
				p.Toggle(isToggled);
			}
		}
	}
}
