/*
 * Connects the filter UI to FiltersCore for the clash test list and defers the actual filtering to
 * a tick. Filter selection changes, resets, project switches and clash test load, add or change
 * notices only set isNeedRunFilters. ProcessTick then runs FiltersCore.ProcessFilter over the list
 * once and raises OnEndFiltering, so several changes between ticks cost a single pass.
 * Label-related notices also refresh the label choices, and hotkeys and gesture blockers are
 * gathered from the sub-controllers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;
using UnityEngine;
using ui6;
using Daltalia.Localization;
using ClashDetection.TestPanel;
using input2;
using input2.tools;
using aux;
using ralveto;
using ClashDetection;
using vim;

namespace ClashDetection.TestPanel
{
    public class FiltersController : IToggleConsumer
    {
        private FiltersCore core;
        private FiltersPanel view;
        private LabelsFilterController labelsFilter;

        private List<ClashTestDataWrapper> clashTests;

        private DynamicGesturesHandler5 dynamicGestureBlockers = new DynamicGesturesHandler5();
        private List<IFilterController> allFilters = new List<IFilterController>();
        /// <summary>
        /// Receives the hotkey consumers of those filters that expose one; Consume and Fill forward
        /// to it.
        /// </summary>
        private ConsumersQueueOrederedByInteractions hotkeysQueue = new ConsumersQueueOrederedByInteractions("Tests: Filters Controller");

        /// <summary>
        /// Set by every event that can change the result, and cleared by ProcessTick after
        /// filtering.
        /// </summary>
        private bool isNeedRunFilters;

        bool IToggleConsumer.IsActive => true;

        public bool HasAnyFilterActive => core.HasAnyFilterActive;

        public event Action OnEndFiltering;

        public FiltersController(FiltersCore core, FiltersPanel view, List<ClashTestDataWrapper> clashTests)
        {
            this.core = core;
            this.view = view;
            // This is the same list instance the caller owns. RunFilters therefore sees tests that
            // are added to it later.
            this.clashTests = clashTests;
            this.view.SetResetAvailable(false);
            this.view.OnResetRequested += ResetAll;

            LSingleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;

            InitFilters();
            // The callback is stored and queried later, so the blockers reflect whichever filters
            // are active at that moment.
            dynamicGestureBlockers.Init(GetActiveGesturesBlockers);
            dynamicGestureBlockers.SetActive(true);
        }

        public IGestureHandler GetGesturesBlockers()
        {
            return dynamicGestureBlockers;
        }

        /// <summary>
        /// Only active filters contribute their blocker rects.
        /// </summary>
        private void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            foreach (var item in allFilters)
            {
                if (!item.IsActive)
                    continue;
                item.GetActiveGesturesBlockers(list);
            }
        }

        #region Filters
        private void InitFilters()
        {
            // Search is registered first and labels second; labelsFilter is also kept in its own
            // field for the label refresh calls.
            allFilters.Add(new SearchFilterController(core.SearchFilter, view.filterView));
            labelsFilter = CreateLabelsFilter();
            allFilters.Add(labelsFilter);

            foreach (var filter in allFilters)
            {
                filter.OnSelectionChanged += Filter_OnSelectionChanged;

                // SearchFilterController returns null here, so it adds no hotkeys.
                if (filter.HotkeysConsumer != null)
                {
                    hotkeysQueue.Register(filter.HotkeysConsumer);
                }

                filter.Activate(view.basicFiltersArea, view.overlaysArea);
            }

            view.moreFiltersDropdown.gameObject.SetActive(false);
        }

        /// <summary>
        /// Filtering runs only when something outside calls this. With no tick, changes are never
        /// applied.
        /// </summary>
        public void ProcessTick()
        {
            if (isNeedRunFilters)
            {
                RunFilters();
                isNeedRunFilters = false;
            }
        }

        public void ProcessClashTestsLoaded()
        {
            labelsFilter.RefreshLabelsData();
            isNeedRunFilters = true;
        }

        public void ProcessClashTestAdded(ClashTestDataWrapper clashTest)
        {
            labelsFilter.RefreshLabelsData();
            isNeedRunFilters = true;
        }

        /// <summary>
        /// Labels are refreshed only when the Labels flag is set, but any field change reruns the
        /// filters.
        /// </summary>
        public void ProcessClashTestChanged(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field)
        {
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Labels))
            {
                labelsFilter.RefreshLabelsData();
            }

            isNeedRunFilters = true;
        }

        /// <summary>
        /// A new project refreshes the label choices and clears all active filters.
        /// </summary>
        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            labelsFilter.RefreshLabelsData();
            ResetAll();
        }

        private LabelsFilterController CreateLabelsFilter()
        {
            var presenter = new LabelsFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            var controller = new LabelsFilterController(core.LabelsFilter, presenter);
            return controller;
        }

        private void RefreshLocale()
        {
            foreach (var item in allFilters)
            {
                item.RefreshLocale();
            }
        }

        /// <summary>
        /// Only active filters are reset. The reset button is then enabled or disabled from the
        /// core state, and a filter pass is queued.
        /// </summary>
        private void ResetAll()
        {
            foreach (var filter in allFilters)
            {
                if (filter.IsActive)
                {
                    filter.Reset();
                }
            }

            view.SetResetAvailable(core.HasAnyFilterActive);

            isNeedRunFilters = true;
        }

        #endregion

        private void Filter_OnSelectionChanged()
        {
            isNeedRunFilters = true;

            view.SetResetAvailable(core.HasAnyFilterActive);
        }

        /// <summary>
        /// OnEndFiltering fires after the isFiltered flags are updated, so listeners can rebuild
        /// from them.
        /// </summary>
        private void RunFilters()
        {
            core.ProcessFilter(clashTests);
            OnEndFiltering?.Invoke();
        }

        #region Hotkeys

        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }
        #endregion
    }
}
