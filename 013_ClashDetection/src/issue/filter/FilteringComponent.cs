/*
 * Ties the issue filter UI to an IssuesFilteringCore that holds the filter rules and does the
 * matching. The constructor wires everything in order. It first sets up the search field wrapper
 * and the event dispatcher, then builds every filter controller through a FilterFactory that
 * shares that core and dispatcher. Filter changes, presets and sheet filter changes all end in a
 * single FiltersChanged event. Search edits recompute which filter headers are hidden, and
 * FiltersListDirty is raised only when that set changes. Language changes from the localization
 * service are forwarded to the filters through the dispatcher.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using Daltalia.Localization;
using static ralveto.Project;

namespace issue.filter
{
	public class FilteringComponent
	{
		#region Events

		/// <summary>
		/// Raised once for each logical change, whether it comes from one filter, a preset or a
		/// sheet filter action.
		/// </summary>
		public event Action FiltersChanged;
		/// <summary>
		/// Signals that the set of hidden headers changed and the header list needs redrawing.
		/// </summary>
		public event Action FiltersListDirty;
		public event Action<List<Sheet>> SelectedSheetsChanged;
		public event Action<IFilter> FilterHeaderClicked;
		#endregion

		#region Properties

		public List<Sheet> currentSelectedSheets => this.core.currentSelectedSheets;
		public Sheet currentSheet => this.core.currentSheet;

		public IFilterEventAccessor EventApi => this.eventDispatcher;
		#endregion

		#region Variables

		private IssuesFilteringCore core;
		private FilterEventDispatcher eventDispatcher;
		private List<IFilterController> filters;
		private SearchComponent searchComponent;
		#endregion


		public FilteringComponent(IssuesFilteringCore core, FilterElementPrefabs prefabs, SimpleFilterViewImpl searchField)
		{
			this.core = core;
			// The search component must exist before any availability update, because
			// UpdateFiltersAvailability queries it.
			this.searchComponent = new SearchComponent(searchField);
			this.searchComponent.OnValueChanged += () => this.UpdateFiltersAvailability();
			// Created before CreateFilters because the factory hands this dispatcher to each
			// filter it builds.
			this.eventDispatcher = new FilterEventDispatcher();

			this.CreateFilters(prefabs);
			this.core.OnSelectedSheetsChanged += this.Core_OnSelectedSheetsChanged;

			LocalizationImpl.Instance.OnLanguageWasChanged += this.eventDispatcher.DispatchLanguageChanged;
		}

		public bool HasResetableCustomFilters()
		{
			return this.core.HasResetableCustomFilters();
		}

		public bool HasSpecificIssueFilterActive()
		{
			return this.core.HasSpecificIssueFilterActive();
		}

		public bool SetCustomSearchFilter(string filterString)
		{
			return this.core.SetCustomSearchString(filterString);
		}

		public bool SetCustomSelectedIssues(HashSet<Guid> issueGuids)
		{
			return this.core.SetCustomSelectedIssues(issueGuids);
		}

		public bool Toggle3dStampsOnlyFilter(bool state)
		{
			return this.core.Toggle3dStampsOnlyFilter(state);
		}

		public bool MatchFilter(MarkerElement2 item)
		{
			return this.core.MatchFilter(item.markerComponent);
		}

		/// <summary>
		/// Every controller applies the preset first and one FiltersChanged follows, instead of one
		/// per filter.
		/// </summary>
		public void ApplyPreset(IFilteringPreset preset)
		{
			foreach (IFilterController item in this.filters)
			{
				item.ApplyPreset(preset);
			}

			this.HandleFiltersChanged();
		}

		public IFilteringPreset GetCurrentRules()
		{
			return this.core.GetCurrentRules();
		}

		public bool IsCurrentPreset(IFilteringPreset preset)
		{
			return this.core.IsCurrentPreset(preset);
		}

		/// <summary>
		/// The core records the new sheet before the dispatch, so listeners see the updated sheet.
		/// If the current-sheet filter is active, it is re-applied so the selection follows the new
		/// sheet.
		/// </summary>
		public void HandleCurrentSheetChanged(Sheet sheet)
		{
			this.core.SetCurrentSheet(sheet);
			this.eventDispatcher.DispatchCurrentSheetChanged();

			if (this.core.HasCurrentSheetFilter)
			{
				this.SetFilterByCurrentSheet();
			}
		}

		public void SetFilterByCurrentSheet()
		{
			this.core.SetFilterByCurrentSheet();
			this.eventDispatcher.DispatchCurrentSheetFilterChanged();
			this.HandleFiltersChanged();
		}

		public void ResetSheetFilter()
		{
			this.core.ResetSheetFilter();
			this.eventDispatcher.DispatchCurrentSheetFilterChanged();
			this.HandleFiltersChanged();
		}

		public void CheckIfFilterIdsHasMissings(IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings)
		{
			this.core.CheckIfFilterIdsHasMissings(type, ids, out missings);
		}


		private void Core_OnSelectedSheetsChanged()
		{
			this.SelectedSheetsChanged?.Invoke(this.currentSelectedSheets);
		}

		private void CreateFilters(FilterElementPrefabs prefabs)
		{
			// The factory is disposed as soon as the list is built; the controllers outlive it.
			using (FilterFactory factory = new FilterFactory(this.core, prefabs, this.eventDispatcher))
			{
				this.filters = factory.CreateFilters();
			}

			foreach (IFilterController controller in this.filters)
			{
				controller.OnFilterChanged += this.HandleFilterChanged;
				controller.OnFilterHeaderClicked += this.HandleFilterHeaderClicked;
			}
		}

		/// <summary>
		/// Collects the headers in filter creation order and wraps them for the header list.
		/// </summary>
		public IElementsHolderCustom GetFilterHeadersHolder()
		{
			List<IFilterHeader> list=new List<IFilterHeader>();
			foreach (var item  in this.filters)
			{
				var header=item.FilterHeader;
				list.Add(header);
			}

			return new ElementsHolderCustom<IFilterHeader>(list);
		}

		/// <summary>
		/// Hides a header when its filter is unavailable or its caption fails the search. For
		/// example, with the search "as", "Assignee" stays visible if available, while "Tag" is
		/// hidden. The flags are ORed into hasChanged so that an unchanged pass raises no event.
		/// </summary>
		public void UpdateFiltersAvailability()
		{
			bool hasChanged = false;

			foreach (IFilterController filter in this.filters)
			{
				IFilterHeader header = filter.FilterHeader;
				bool prev = header.isFiltered;
				header.isFiltered = !filter.IsAvailable || !this.searchComponent.HasMatch(filter);
				hasChanged |= header.isFiltered != prev;
			}

			if (hasChanged)
			{
				this.FiltersListDirty?.Invoke();
			}
		}

		private void HandleFilterHeaderClicked(IFilter filter)
		{
			this.FilterHeaderClicked?.Invoke(filter);
		}

		private void HandleFilterChanged(IFilter filter)
		{
			this.HandleFiltersChanged();
		}

		private void HandleFiltersChanged()
		{
			this.FiltersChanged?.Invoke();
		}

		/// <summary>
		/// Returns a new core constructed from the current one, for use apart from this component.
		/// </summary>
		public IssuesFilteringCore GetCoreClone()
		{
			return new IssuesFilteringCore(this.core);
		}
	}
}
