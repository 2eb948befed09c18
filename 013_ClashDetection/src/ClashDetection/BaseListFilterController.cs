/*
 * Connects a list filter's core selection model to its presenter. The controller subscribes to
 * presenter events when it is constructed. On activation it pushes the core's full and selected
 * data to the presenter. When the user changes the selection, it applies the change to the core,
 * shows the result back in the presenter and raises OnSelectionChanged. Deactivation, whether
 * called directly or requested by the presenter, tears down the views and clears the core
 * selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;

namespace ClashDetection
{
	public abstract class BaseListFilterController<DATA, CORE, PRESENTER> : IFilterController
		where CORE : IListCoreFilter<DATA>
		where PRESENTER : IListFilterPresenter<DATA>
	{
		public IInteractableConsumer HotkeysConsumer => presenter;
		public event Action OnSelectionChanged;

		public string Title => presenter.Title;

		protected bool isActive;
		bool IFilterController.IsActive => isActive;

		protected CORE coreFilter;
		protected PRESENTER presenter;

		public BaseListFilterController(CORE coreFilter, PRESENTER presenter)
		{
			this.coreFilter = coreFilter;
			this.presenter = presenter;

			// Presenter->Controller
			presenter.OnSelectionCompleted += Presenter_OnSelectionCompleted;

			// Presenter->Controller->Filter
			presenter.OnChangeSelectItemsRequested += Presenter_OnChangeSelectItemsRequested;

			// Presenter->Controller
			presenter.OnDeactivateRequested += Deactivate;
		}

		public void RefreshLocale()
		{
			presenter.RefreshLocale();
		}

		public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
			isActive = true;
			// CoreFilter->Controller->Presenter
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());

			presenter.Activate(headerHolder, dropdownHolder);
		}

		public virtual void Reset()
		{
			coreFilter.Reset();
			presenter.RefreshSelection(coreFilter.GetSelectedDatas(), reGroup: true);
		}

		public void Deactivate()
		{
			isActive = false;

			presenter.Deactivate();
			coreFilter.Reset();
			// Listeners are notified even if the selection was already in its default state before
			// the reset.
			DispatchSelectionChanged();
		}

		private void Presenter_OnChangeSelectItemsRequested(IEnumerable<DATA> items, bool state)
		{
			// Presenter->Controller->Filter
			coreFilter.SetSelection(items, state);
			// Filter->Controller->Presenter
			presenter.RefreshSelection(coreFilter.GetSelectedDatas(), reGroup: false);

			DispatchSelectionChanged();
			// Usage is logged only when the change leaves a non-default selection, so clearing
			// back to default records nothing.
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}

		private void Presenter_OnSelectionCompleted()
		{
			// Presenter->Controller->Presenter
			presenter.RefreshSelection(coreFilter.GetSelectedDatas(), reGroup: true);
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			presenter.GetActiveGesturesBlockers(list);
		}

		protected void DispatchSelectionChanged()
		{
			OnSelectionChanged?.Invoke();
		}

		protected abstract void LogUsageStat();
	}
}
