/*
 * Owns every clash result filter controller. It builds each one from a part of FiltersCore and the
 * FiltersPanel prefabs, and runs FiltersCore.ProcessFilter over the shared clashDatas list again
 * whenever any filter's selection changes. Basic filters are activated in the banner at
 * construction. Extra filters are handed to MoreFiltersController. Project, scene, link, language
 * and clash-test notifications are sent to the filters that depend on them. Filtering is queued as
 * an async operation: areFiltersRunningProp is true while it runs and OnEndFiltering fires when it
 * finishes. Hotkeys from filter presenters pass through one shared queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Daltalia.Localization;
using ralveto;
using Date;
using input2;
using aux;
using input2.tools;
using static SceneBuilder;
using services;
using Date.Filter;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.TestPanel;

namespace ClashDetection.ResultsPanel
{
    public class FiltersController : IToggleConsumer
    {
        public bool HasAnyFilterActive => core.HasAnyFilterActive;
        public bool HasAnySubclashFilterActive => core.HasAnySubclashFilterActive;

        public event Action OnEndFiltering;


        private FiltersCore core;
        private FiltersPanel view;
        /// <summary>
        /// Held by reference and passed to every ProcessFilter run. ProcessClashDatasChanged must
        /// be called after its contents change.
        /// </summary>
        private List<ClashBase> clashDatas;

        private DynamicGesturesHandler5 dynamicGestureBlockers = new DynamicGesturesHandler5();

        /// <summary>
        /// True only while ProcessFilter is being awaited. The selection filter reads it through
        /// AnyTrueProps.
        /// </summary>
        private EventedProperty<bool> areFiltersRunningProp = new EventedProperty<bool>();

        /// <summary>
        /// Filled once in InitFilters, basic filters first and extra filters after them. Locale
        /// refresh, ResetAll and gesture-blocker collection all walk this list.
        /// </summary>
        private List<IFilterController> allFilters = new List<IFilterController>();

        /// <summary>
        /// Passed to every ProcessFilter run. It is reset when the clash data changes and in
        /// ResetAll, before filtering reruns.
        /// </summary>
        private AsyncFiltersCache cache = new AsyncFiltersCache();

        // hotkey handlers
        private ConsumersQueueOrederedByInteractions hotkeysQueue = new ConsumersQueueOrederedByInteractions("Results: Filters Controller");

        // filter controllers
        private IgnoredByFilterController ignoredByFilter;
        private LevelFilterController levelFilter;
        private GridFilterController gridFilter;
        private AreaFilterController areaFilter;
        private RoomFilterController roomFilter;
        private SpaceFilterController spaceFilter;
        private ZoneFilterController zoneFilter;
        private SelectionFilterController selectionFilter;
        private MoreFiltersController moreFiltersController;
        private AdvancedAutomationFilterController advancedAutomationFilter;

        public FiltersController(FiltersCore core, FiltersPanel view, List<ClashBase> clashDatas)
        {
            this.core = core;
            this.view = view;
            this.clashDatas = clashDatas;

            // The reset button stays disabled until a selection change or a reset finds an active
            // filter in the core.
            view.SetResetAvailable(false);
            view.OnResetRequested += ResetAll;
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
            SceneLoader.Instance.SceneClosed += HandleSceneClosed;
            Scene3DHelper.OnLoadedLinksChanged += Scene3DHelper_OnLoadedLinksChanged;


            // Must run before dynamicGestureBlockers.Init, because the blocker callback reads
            // moreFiltersController and allFilters.
            InitFilters();
            dynamicGestureBlockers.Init(GetActiveGesturesBlockers);
            dynamicGestureBlockers.SetActive(true);
        }

        public IGestureHandler GetGesturesBlockers()
        {
            return dynamicGestureBlockers;
        }

        /// <summary>
        /// The more-filters dropdown adds its blockers every time; filters add theirs only while
        /// active.
        /// </summary>
        private void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            moreFiltersController.GetActiveGesturesBlockers(list);

            foreach (var filter in allFilters)
            {
                if (!filter.IsActive)
                {
                    continue;
                }

                filter.GetActiveGesturesBlockers(list);
            }
        }

        private void InitFilters()
        {
            // set up of all filters

            List<IFilterController> basicFilters = new List<IFilterController>();
            basicFilters.Add(CreateSearchFilter());
            basicFilters.Add(CreateClashingStateFilter());
            basicFilters.Add(CreateIsNewFilter());
            basicFilters.Add(CreateStatusFilter());
            // Filters that other handlers call directly are also kept in fields as their concrete
            // types.
            selectionFilter = CreateSelectionFilter();
            basicFilters.Add(selectionFilter);
            basicFilters.Add(CreateSearchSetFilter());
            gridFilter = CreateGridFilter();
            basicFilters.Add(gridFilter);
            levelFilter = CreateLevelFilter();
            basicFilters.Add(levelFilter);
            

            List<IFilterController> extraFilters = new List<IFilterController>();
            extraFilters.Add(CreateGroupingFilter());
            extraFilters.Add(CreateLinkedToIssueFilter());
            extraFilters.Add(CreatePriorityFilter());
            extraFilters.Add(CreateAssigneeFilter());
            extraFilters.Add(CreateTagsFilter());
            ignoredByFilter = CreateIgnoredByFilter();
            extraFilters.Add(ignoredByFilter);
            extraFilters.Add(CreateStampsFilter());
            extraFilters.Add(CreateDeadlineFilter());
            roomFilter = CreateRoomFilter();
            extraFilters.Add(roomFilter);
            areaFilter = CreateAreaFilter();
            extraFilters.Add(areaFilter);
            spaceFilter = CreateSpaceFilter();
            extraFilters.Add(spaceFilter);
            zoneFilter = CreateZoneFilter();
            extraFilters.Add(zoneFilter);
            advancedAutomationFilter = CreateAARuleFilter();
            extraFilters.Add(advancedAutomationFilter);

            // The extra filters are handed to MoreFiltersController and are not activated here.
            moreFiltersController = new MoreFiltersController(extraFilters, view.moreFiltersDropdown,
                view.prefabs.listFilterItems.simpleItem, view.prefabs.listFilterCommon.delimiter, view.extraFiltersArea,
                view.overlaysArea);

            allFilters.AddRange(basicFilters);
            allFilters.AddRange(extraFilters);

            foreach (var filter in allFilters)
            {
                // Every filter's selection change reruns filtering. Filters without a hotkey
                // consumer are not registered.
                filter.OnSelectionChanged += Filter_OnSelectionChanged;
                if (filter.HotkeysConsumer != null)
                {
                    hotkeysQueue.Register(filter.HotkeysConsumer);
                }
            }

            // activate filters at banner by default
            foreach (var filter in basicFilters)
            {
                // Only basic filters are activated at startup, all in the banner area.
                filter.Activate(view.basicFiltersArea, view.overlaysArea);
            }
        }

        public void ProcessWindowActivated()
        {
            selectionFilter.ProcessWindowActivated();
        }

        public void ProcessSceneVisualStateChange(ChangedVisualState visualStateChanged, bool isWindowActive)
        {
            selectionFilter.ProcessSceneVisualStateChange(visualStateChanged, isWindowActive);
        }

        /// <summary>
        /// Levels and grids are refreshed only when the test does not use custom models for them.
        /// For example, with a custom level model and standard grid models only the grid filter is
        /// refreshed.
        /// </summary>
        public void ProcessVisualTabModelChanged(ClashTestDataWrapper currentTest)
        {
            bool refreshLevels = !ClashTestHelper.IsCustomLevelModel(currentTest);
            bool refreshGrids = !ClashTestHelper.IsCustomGridModels(currentTest);
            RefreshClashTestDependantFields(currentTest, refreshLevels, refreshGrids);
        }

        public void ProcessClashTestChanged(ClashTestDataWrapper currentTest)
        {
            // A new test refreshes both levels and grids, then lets the automation filter decide
            // whether to reset.
            RefreshClashTestDependantFields(currentTest, true, true);
            advancedAutomationFilter.CurrentTestsChanged(currentTest);
        }

        public void ProcessClashTestFieldsChanged(ClashTestDataWrapper currentTest,
            ClashTestsManager.eClashTestChangedField changedFields)
        {
            // changedFields is a bit mask. For example, LevelModel combined with IssueAutomation
            // refreshes levels and automation but not grids.
            bool refreshLevels =
                (changedFields & ClashTestsManager.eClashTestChangedField.LevelModel) != 0;
            bool refreshGrids =
                (changedFields & ClashTestsManager.eClashTestChangedField.GridModels) != 0;
            bool refreshAutomation =
                (changedFields & ClashTestsManager.eClashTestChangedField.IssueAutomation) != 0;

            RefreshClashTestDependantFields(currentTest, refreshLevels, refreshGrids);
            if (refreshAutomation)
            {
                advancedAutomationFilter.CurrentTestIssueAutomationFieldChanged(currentTest);
            }
        }

        public void ProcessClashDatasChanged()
        {
            selectionFilter.ProcessClashDatasChanged();
            // The ignored-by and zone filters take their items from the clashes. The cache is
            // cleared because the data behind it changed.
            ignoredByFilter.RefreshDataFromClashes(clashDatas);
            zoneFilter.RefreshDataFromClashes(clashDatas);
            cache.Reset();
		  RunFiltersWithCurrentCache();
		}


        private void RefreshClashTestDependantFields(ClashTestDataWrapper currentTest, bool refreshLevels, bool refreshGrids)
        {
            // Filtering reruns only if at least one of the level or grid filters was refreshed.
            bool refreshFilters = refreshLevels || refreshGrids;
            
            if (refreshGrids)
            {
                gridFilter.RefreshDataByCurrentTest(currentTest);
            }
            if (refreshLevels)
            {
                levelFilter.RefreshDataByCurrentTest(currentTest);
            }

            if (refreshFilters)
            {
		        RunFiltersWithCurrentCache();
            }
        }

        private void RefreshLocale()
        {
            foreach (var filter in allFilters)
            {
                filter.RefreshLocale();
            }
        }

        /// <summary>
        /// Filters are always reset. Grid, level and ignored-by data are also cleared when no
        /// project is loaded afterwards.
        /// </summary>
        private void HandleLoadedProjectChanged(Project from, Project to)
        {
            ResetAll();

            if (to == null)
            {
                gridFilter.ResetData();
		        levelFilter.ResetData();
		        ignoredByFilter.ResetData();
	      }
        }

        /// <summary>
        /// Links changing, a scene loading and a scene closing all trigger the same refresh of the
        /// area, room and space filters; each refreshes only while active.
        /// </summary>
        private void Scene3DHelper_OnLoadedLinksChanged()
        {
	      areaFilter.TryRefreshSceneBasedData();
	      roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        private void HandleSceneLoaded()
	  {
		  areaFilter.TryRefreshSceneBasedData();
            roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        private void HandleSceneClosed()
        {
            areaFilter.TryRefreshSceneBasedData();
            roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        /// <summary>
        /// Only active filters are reset. Their Reset methods shown here raise no selection event,
        /// so filtering reruns once at the end instead of once per filter.
        /// </summary>
        private void ResetAll()
        {
            cache.Reset();
            foreach (var filter in allFilters)
            {
                if (filter.IsActive)
                {
                    filter.Reset();
                }
            }

            // The reset button is enabled again only if the core still reports an active filter.
            view.SetResetAvailable(core.HasAnyFilterActive);

            RunFiltersWithCurrentCache();
        }

        private IFilterController CreateSearchFilter()
        {
            return new SearchFilterController(core.SearchFilter, view.filterView);
        }

        private IFilterController CreateClashingStateFilter()
        {
            ClashingStateFilterPresenter presenter =
                new ClashingStateFilterPresenter(view.prefabs.listFilterItems.clashingStateItem, view.prefabs);
            ClashingStateFilterController controller = new ClashingStateFilterController(core.ClashingStateFilter, presenter);
            return controller;
        }

        private IFilterController CreateIsNewFilter()
        {
            IsNewFilterPresenter presenter =
                new IsNewFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            IsNewFilterController controller = new IsNewFilterController(core.IsNewFilter, presenter);
            return controller;
        }
        private IFilterController CreateStatusFilter()
        {
            StatusFilterPresenter presenter =
                new StatusFilterPresenter(view.prefabs.listFilterItems.statusItem, view.prefabs);
            StatusFilterController controller = new StatusFilterController(core.StatusFilter, presenter);
            return controller;
        }
        
        private IFilterController CreateGroupingFilter()
        {
            GroupingFilterPresenter presenter =
                new GroupingFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            GroupingFilterController controller = new GroupingFilterController(core.GroupingFilter, presenter);
            return controller;
        }
        
        private IFilterController CreateLinkedToIssueFilter()
        {
            LinkedToIssueFilterPresenter presenter =
                new LinkedToIssueFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            LinkedToIssueFilterController controller = new LinkedToIssueFilterController(core.LinkedToIssueFilter, presenter);
            return controller;
        }
        
        private IFilterController CreatePriorityFilter()
        {
            PriorityFilterPresenter presenter =
                new PriorityFilterPresenter(view.prefabs.listFilterItems.priorityItem, view.prefabs);
            PriorityFilterController controller = new PriorityFilterController(core.PriorityFilter, presenter);
            return controller;
        }
        
        private IFilterController CreateAssigneeFilter()
        {
            AssigneeFilterPresenter presenter =
                new AssigneeFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            AssigneeFilterController controller = new AssigneeFilterController(core.AssigneeFilter, presenter);
            return controller;
        }
        
        private IFilterController CreateTagsFilter()
        {
            TagsFilterPresenter presenter =
                new TagsFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            TagsFilterController controller = new TagsFilterController(core.TagsFilter, presenter);
            return controller;
        }
        
        private IgnoredByFilterController CreateIgnoredByFilter()
        {
            IgnoredByFilterPresenter presenter =
                new IgnoredByFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            IgnoredByFilterController controller = new IgnoredByFilterController(core.IgnoredByFilter, presenter);
            return controller;
        }

        private IFilterController CreateStampsFilter()
        {
            StampFilterPresenter presenter =
                new StampFilterPresenter(view.prefabs.listFilterItems.stampItem, view.prefabs);
            StampFilterController controller = new StampFilterController(core.StampFilter, presenter);
            return controller;
        }

        private IFilterController CreateDeadlineFilter()
        {
            DeadlineFilterPresenter presenter =
                new DeadlineFilterPresenter(view.prefabs.header, view.prefabs.dateDropdown);
            DeadlineFilterController controller = new DeadlineFilterController(core.DeadlineFilter, presenter);
            return controller;
        }
        
        private SelectionFilterController CreateSelectionFilter()
        {
            SelectionFilterPresenter presenter =
                new SelectionFilterPresenter(view.prefabs);
            // The selection filter receives a combined property that is true while selection is
            // changing or filters are running.
            AnyTrueProps props = new AnyTrueProps(new IGetEventedProperty<bool>[] {
                ClashHelper.IsChangingSelectionProp,
                areFiltersRunningProp
            });
            SelectionFilterController controller = new SelectionFilterController(core.SelectionFilter, presenter, props);
            return controller;
        }
	  
	  private IFilterController CreateSearchSetFilter()
	  {
		  SearchSetFilterPresenter presenter = new SearchSetFilterPresenter(view.prefabs);
		  SearchSetFilterController controller = new SearchSetFilterController(core.SearchSetFilter, presenter);
		  return controller;
	  }
	  
        private GridFilterController CreateGridFilter()
        {
            GridFilterPresenter presenter =
                new GridFilterPresenter(view.prefabs);
            GridFilterController controller = new GridFilterController(core.GridFilter, presenter);
            return controller;
        }

        private LevelFilterController CreateLevelFilter()
        {
            LevelFilterPresenter presenter =
                new LevelFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            LevelFilterController controller = new LevelFilterController(core.LevelFilter, presenter);
            return controller;
        }

        private RoomFilterController CreateRoomFilter()
        {
            RoomFilterPresenter presenter =
                new RoomFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            RoomFilterController controller = new RoomFilterController(core.RoomFilter, presenter);
            return controller;
        }

        private AreaFilterController CreateAreaFilter()
        {
            AreaFilterPresenter presenter =
                new AreaFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            AreaFilterController controller = new AreaFilterController(core.AreaFilter, presenter);
            return controller;
        }
        
        private SpaceFilterController CreateSpaceFilter()
        {
            SpaceFilterPresenter presenter =
                new SpaceFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            SpaceFilterController controller = new SpaceFilterController(core.SpaceFilter, presenter);
            return controller;
        }
        
        private ZoneFilterController CreateZoneFilter()
        {
            ZoneFilterPresenter presenter =
                new ZoneFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            ZoneFilterController controller = new ZoneFilterController(core.ZoneFilter, presenter);
            return controller;
        }

        private AdvancedAutomationFilterController CreateAARuleFilter()
        {
            AdvancedAutomationFilterPresenter presenter = new AdvancedAutomationFilterPresenter(view.prefabs);
            AdvancedAutomationFilterController controller = new AdvancedAutomationFilterController(core.RuleFilter, presenter);
            return controller;
        }

        /// <summary>
        /// Filtering is queued before the reset button state is updated.
        /// </summary>
        private void Filter_OnSelectionChanged()
        {
		  RunFiltersWithCurrentCache();

            view.SetResetAvailable(core.HasAnyFilterActive);
        }

	  /// <summary>
	  /// The synchronous overload only queues the async overload below as a named operation in
	  /// WindowWaitingForOperationsEnd.
	  /// </summary>
	  private void RunFiltersWithCurrentCache()
	  {
		WindowWaitingForOperationsEnd.EnqueueThreadingOperation("CD Results - RunFiltersWithCurrentCache", RunFiltersWithCurrentCache);
	  }

        /// <summary>
        /// The running flag brackets the awaited ProcessFilter call. OnEndFiltering fires after the
        /// flag is cleared.
        /// </summary>
        private async Task RunFiltersWithCurrentCache(CancellationToken cancelToken)
        {
            areFiltersRunningProp.Value = true;
            await core.ProcessFilter(cancelToken, clashDatas, cache);
            areFiltersRunningProp.Value = false;

            OnEndFiltering?.Invoke();
        }

        /// <summary>
        /// As a toggle consumer this controller always reports itself active, so hotkey input
        /// always reaches the queue.
        /// </summary>
        bool IToggleConsumer.IsActive => true;

        /// <summary>
        /// Hotkey input is handed to the queue of registered filter presenters.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }
    }
}
