/*
 * Filters clash results by the elements selected in the scene, with an optional auto-update mode.
 * Clicking update snapshots the scene selection into the core filter and sets isFilterActive.
 * After that, while auto-update is on and not blocked, scene selection changes, clash data changes
 * and window activation each take a new snapshot and notify listeners. Selection changes that
 * arrive while the window is inactive only mark the filter dirty, and the snapshot waits for the
 * next window activation. The presenter shows the core's stored count while the filter is active,
 * and the live scene count otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class SelectionFilterController : IFilterController
	{
		private bool isActive;
		protected SelectionCoreFilter coreFilter;
		protected SelectionFilterPresenter presenter;
		/// <summary>
		/// While its Value is true, TryAutoUpdateSelection takes no snapshot.
		/// </summary>
		IGetEventedProperty<bool> autoUpdateBlockerProp;
		bool isFilterActive;
		/// <summary>
		/// Set when a selection change arrives with the window inactive and auto-update on. Only a
		/// successful auto-update clears it.
		/// </summary>
		bool isAutoUpdateDirty;


		public event Action OnSelectionChanged;
		

		public input2.IInteractableConsumer HotkeysConsumer => presenter;
		public string Title => presenter.Title;
		
		bool IFilterController.IsActive => isActive;

		/// <summary>
		/// Zero when the scene builder or its tree model is absent.
		/// </summary>
		private int SelectionCountInModel => SceneBuilder.Instance?.TreeModel?.CountSelected ?? 0;


		public SelectionFilterController(SelectionCoreFilter coreFilter, SelectionFilterPresenter presenter, IGetEventedProperty<bool> autoUpdateBlockerProp)
		{
			this.coreFilter = coreFilter;
			this.presenter = presenter;
			this.autoUpdateBlockerProp = autoUpdateBlockerProp;

			presenter.OnMatchClicked += Presenter_OnMatchClicked;
			presenter.OnScopeClicked += Presenter_OnScopeClicked;
			presenter.OnUpdateSelectionClicked += Presenter_OnUpdateSelectionClicked;
			presenter.OnClearSelectionRequested += Presenter_OnClearSelectionRequested;
			presenter.OnToggleAutoUpdateModeClicked += Presenter_OnToggleAutoUpdateModeClicked;

			presenter.OnDeactivateRequested += Deactivate;
		}


		public void ProcessWindowActivated()
		{
			// A dirty flag means an auto-update was missed while inactive. The retry still obeys
			// every auto-update condition.
			if (isAutoUpdateDirty)
			{
				TryAutoUpdateSelection();
			}
			RefreshPresenterSelection();
		}
		
		public void ProcessClashDatasChanged()
		{
			TryAutoUpdateSelection();
			RefreshPresenterSelection();
		}

		public void ProcessSceneVisualStateChange(SceneBuilder.ChangedVisualState visualStateChanged, bool isWindowActive)
		{
			if (visualStateChanged.Selection)
			{
				if (isWindowActive)
				{
					TryAutoUpdateSelection();
					RefreshPresenterSelection();
				}
				else if (isAutoUpdateMode)
				{
					isAutoUpdateDirty = true;
				}
			}
		}

		/// <summary>
		/// Scene selection count at the last snapshot. It starts at -1 so the first check never
		/// sees zero on both sides.
		/// </summary>
		private int lastAutoUpdateSelectionCountInModel = -1;
		private bool isAutoUpdateMode = true;

		public void RefreshLocale() => presenter.RefreshLocale();


		public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
			isActive = true;
			// Activate clears isFilterActive without resetting the core, so the presenter shows
			// the live scene count until update is clicked.
			isFilterActive = false;
			
			RefreshPresenterSelection();
			presenter.RefreshScope(coreFilter.Scope);
			presenter.RefreshMatch(coreFilter.Match);
			presenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
			presenter.Activate(headerHolder, dropdownHolder);
		}

		public virtual void Reset()
		{
			isFilterActive = false;
			
			coreFilter.Reset();
			RefreshPresenterSelection();
			presenter.RefreshScope(coreFilter.Scope);
			presenter.RefreshMatch(coreFilter.Match);
		}
		
		public void Deactivate()
		{
			isActive = false;
			isFilterActive = false;

			presenter.Deactivate();
			
			coreFilter.Reset();

			DispatchSelectionChanged();
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			presenter.GetActiveGesturesBlockers(list);
		}


		private void RefreshPresenterSelection()
		{
			var selectionCount = isFilterActive ? coreFilter.SelectionCount : SelectionCountInModel;
			presenter.RefreshIsFilterActive(isFilterActive);
			presenter.RefreshSelection(selectionCount);
		}
		
		private void Presenter_OnUpdateSelectionClicked()
		{
			isFilterActive = true;
			// The count is recorded before the snapshot so later auto-updates can tell whether the
			// scene selection was already empty.
			lastAutoUpdateSelectionCountInModel = SelectionCountInModel;
			
			coreFilter.UpdateSelectionToCurrentInScene();

			RefreshPresenterSelection();
			
			DispatchSelectionChanged();
			
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}

		
		private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
		{
			coreFilter.SetScope(scope);
			presenter.RefreshScope(coreFilter.Scope);
			
			DispatchSelectionChanged();
			
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}
		
		private void Presenter_OnMatchClicked(ClashResultEntitiesMatch match)
		{
			coreFilter.SetMatch(match);
			presenter.RefreshMatch(coreFilter.Match);
			
			DispatchSelectionChanged();
			
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}

		private void Presenter_OnClearSelectionRequested()
		{
			isFilterActive = false;

			coreFilter.ClearSelection();
			RefreshPresenterSelection();

			DispatchSelectionChanged();
		}
		
		private void Presenter_OnToggleAutoUpdateModeClicked()
		{
			// Turning auto-update on takes a snapshot at once if the filter is active. Turning it
			// off leaves the stored selection as is, because TryAutoUpdateSelection checks the new
			// mode.
			isAutoUpdateMode = !isAutoUpdateMode;
			
			TryAutoUpdateSelection();
			
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
			
			RefreshPresenterSelection();
			presenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
		}

		private void LogUsageStat()
		{
			FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.Selection, coreFilter.Scope);
		}
		
		private void TryAutoUpdateSelection()
		{
			// The count check skips a snapshot only when the scene selection is empty now and was
			// empty at the last snapshot. For example, 0 then 0 skips, but 3 then 0 still updates,
			// so a selection that has just been emptied is picked up.
			if (isFilterActive &&
			    isAutoUpdateMode &&
			    !autoUpdateBlockerProp.Value &&
			    (SelectionCountInModel != 0
				 || lastAutoUpdateSelectionCountInModel != 0))
			{
				coreFilter.UpdateSelectionToCurrentInScene();
				lastAutoUpdateSelectionCountInModel = SelectionCountInModel;
				DispatchSelectionChanged();
				isAutoUpdateDirty = false;
			}
		}

		private void DispatchSelectionChanged()
		{
			OnSelectionChanged?.Invoke();
		}
	}
}
