/*
 * Filters clash results by search sets loaded through Marker.api. The controller refreshes the
 * available-set list on project changes and on sync, add, change and delete events. It translates
 * between the core's selection, which is a token expression, and the presenter's flat list of
 * SetRef values. User actions (scope, match, applied selection) update the core first, redraw the
 * presenter from the core's resulting values and notify OnSelectionChanged. Usage is logged only
 * in a non-default state. Deactivate resets the core and notifies listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection.ResultsPanel
{
	using Marker = vim.Marker;
	public class SearchSetFilterController : IFilterController
	{
		/// <summary>
		/// Set by Activate and cleared by Deactivate. It is exposed only through the explicit
		/// IFilterController.IsActive.
		/// </summary>
		private bool isActive;
		protected SearchSetCoreFilter coreFilter;
		protected SearchSetFilterPresenter presenter;
		


		public event Action OnSelectionChanged;
		

		public input2.IInteractableConsumer HotkeysConsumer => presenter;
		public string Title => presenter.Title;
		
		bool IFilterController.IsActive => isActive;


		public SearchSetFilterController(SearchSetCoreFilter coreFilter, SearchSetFilterPresenter presenter)
		{
			this.coreFilter = coreFilter;
			this.presenter = presenter;

			LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
			
			Marker.api.SearchSets.OnSynced += SearchSets_OnSynced;
			Marker.api.SearchSets.OnAdded += SearchSets_OnAdded;
			Marker.api.SearchSets.OnChanged += SearchSets_OnChanged;
			Marker.api.SearchSets.OnDeleted += SearchSets_OnDeleted;

			presenter.OnMatchClicked += Presenter_OnMatchClicked;
			presenter.OnScopeClicked += Presenter_OnScopeClicked;
			presenter.OnApplySelectionRequested += Presenter_OnApplySelectionRequested;

			// The presenter can close the filter itself. This runs the full Deactivate, which also
			// resets the core and notifies listeners.
			presenter.OnDeactivateRequested += Deactivate;
		}
		
		
		public void RefreshLocale() => presenter.RefreshLocale();


		/// <summary>
		/// Available sets and the presenter's selection are refreshed before presenter.Activate, so
		/// the presenter opens with current data.
		/// </summary>
		public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
		{
			isActive = true;
			
			RefreshAvailableSets();
			RefreshPresenterSelectionByCoreSelection();
			presenter.RefreshScope(coreFilter.Scope);
			presenter.RefreshMatch(coreFilter.Match);
			presenter.Activate(headerHolder, dropdownHolder);
		}

		public virtual void Reset()
		{
			coreFilter.Reset();
			RefreshPresenterSelectionByCoreSelection();
			presenter.RefreshScope(coreFilter.Scope);
			presenter.RefreshMatch(coreFilter.Match);
		}
		
		public void Deactivate()
		{
			isActive = false;

			presenter.Deactivate();
			
			coreFilter.Reset();

			DispatchSelectionChanged();
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			presenter.GetActiveGesturesBlockers(list);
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

		
		private void Presenter_OnApplySelectionRequested(List<SetRef> setRefs)
		{
			coreFilter.RefreshSelection(setRefs);
			RefreshPresenterSelectionByCoreSelection();

			DispatchSelectionChanged();
			
			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}


		private void LogUsageStat()
		{
			FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.SearchSets, coreFilter.Scope);
		}


		private void SearchSets_OnSynced()
		{
			RefreshAvailableSets();
		}

		private void SearchSets_OnAdded(List<MarkerSearchSet> sets)
		{
			RefreshAvailableSets();
		}
		
		private void SearchSets_OnChanged(List<MarkerSearchSet> sets)
		{
			// Unlike sync and add, a change also redraws the presenter's selection from the core.
			RefreshAvailableSets();
			RefreshPresenterSelectionByCoreSelection();
		}
		
		private void SearchSets_OnDeleted(List<MarkerSearchSet> sets)
		{
			RefreshAvailableSets();
			
			// The selection is cleared if any condition token's reference now reports NotFound or
			// SharedToPersonal, and the loop stops at the first such token. For example, a
			// selection of sets A and B with only B deleted clears both. Listeners are notified
			// only when a clear happened, and a null selection needs no check.
			var selection = coreFilter.Selection;
			
			bool isDeletedSelection = false;

			if (selection != null)
			{
				foreach (var token in selection.set.Expression)
				{
					if (token.Type == Set.TokenEnum.Condition)
					{
						if (token.condition is SetCondition condition)
						{
							var linkFoundStatus = Marker.api.SearchSets.GetLinkFoundStatus(condition.Ref);
							isDeletedSelection |= linkFoundStatus == LinkFoundStatusEnum.NotFound;
							isDeletedSelection |= linkFoundStatus == LinkFoundStatusEnum.SharedToPersonal;
						}
					}

					if (isDeletedSelection)
					{
						break;
					}
				}
			
				if (isDeletedSelection)
				{
					coreFilter.ClearSelection();
					RefreshPresenterSelectionByCoreSelection();
					DispatchSelectionChanged();
				}
			}
		}

		private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
		{
			RefreshAvailableSets();
		}

		private void RefreshAvailableSets()
		{
			Marker.api.SearchSets.GetAllLoaded(out List<MarkerSearchSet> sets);
		
			presenter.RefreshAvailableSets(sets);
		}

		private void RefreshPresenterSelectionByCoreSelection()
		{
			var presenterSelection = GetCoreSelectionAsPresenterSelection();
			presenter.RefreshSelection(presenterSelection);
		}

		/// <summary>
		/// Returns null when nothing is selected. Otherwise it returns the Ref of each SetCondition
		/// token in expression order and skips non-condition tokens, so tokens [Condition A, other,
		/// Condition B] give [A, B].
		/// </summary>
		private List<SetRef> GetCoreSelectionAsPresenterSelection()
		{
			var selection = coreFilter.Selection;
			
			if (selection == null)
			{
				return null;
			}
			
			var converted = new List<SetRef>();

			foreach (var token in selection.set.Expression)
			{
				if (token.Type == Set.TokenEnum.Condition)
				{
					if (token.condition is SetCondition condition)
					{
						converted.Add(condition.Ref);
					}
				}
			}

			return converted;
		}

		private void DispatchSelectionChanged()
		{
			OnSelectionChanged?.Invoke();
		}
	}
}
