/*
 * Builds the complete, ordered set of issue filter controllers from one filtering core. Each
 * filter model is created through its parameterless constructor, initialized with its data
 * provider and the shared prefabs, subscribed to the shared event dispatcher, and wrapped in a
 * controller that holds the matching data accessor. The sheet and sheet-tag filters take an extra
 * initialization step between Init and subscription. The order of the returned list is the order
 * of the initializer.
 */
using System;
using System.Collections.Generic;
using issue.filter.date;
using issue.filter.procore;
using issue.filter.property;
using issue.filter.sheet;
using issue.filter.stamp;

namespace issue.filter
{
    public class FilterFactory : IDisposable
    {
        private IssuesFilteringCore core; 
        private FilterElementPrefabs prefabs;
        private IFilterEventDispatcher eventDispatcher;

        public FilterFactory(IssuesFilteringCore core, FilterElementPrefabs prefabs, IFilterEventDispatcher eventDispatcher)
        {
            this.core = core;
            this.prefabs = prefabs;
            this.eventDispatcher = eventDispatcher;
        }
        
        /// <summary>
        /// Each call builds new models and controllers, and each new model subscribes to the
        /// dispatcher again, so two calls yield two independent sets.
        /// </summary>
        public List<IFilterController> CreateFilters()
        {
            // In every row the accessor goes to the controller, which changes the selection, and
            // the provider goes to the model, which reads entries for display.
            // stamp.CategoryFilter and property.CategoryFilter are distinct types with the same
            // simple name, so the namespace prefix selects each one.
            return new List<IFilterController>()
                   {
#region Basic filters
                       CreateListFilter<TypeFilter, LocalizableData>(core.IssueTypeDataAccessor, core.IssueTypeDataProvider),
                       CreateListFilter<StampFilter, StampData>(core.StampDataAccessor, core.StampDataProvider),
                       CreateListFilter<CreatedFromFilter, LocalizableData>(core.IssueCreatedFromDataAccessor, core.IssueCreatedFromDataProvider),
                       CreateListFilter<AssigneeFilter, LocalizableData>(core.IssueAssigneeDataAccessor, core.IssueAssigneeDataProvider),
                       CreateListFilter<AssigneeCompanyFilter, LocalizableData>(core.IssueAssigneeCompanyAccessor, core.IssueAssigneeCompanyDataProvider),
                       CreateListFilter<AssigneeDepartmentFilter, LocalizableData>(core.IssueAssigneeDepartmentAccessor, core.IssueAssigneeDepartmentDataProvider),
                       CreateListFilter<AssigneeLocationFilter, LocalizableData>(core.IssueAssigneeLocationAccessor, core.IssueAssigneeLocaltionDataProvider),
                       CreateListFilter<PriorityFilter, IssuePriorityData>(core.IssuePriorityDataAccessor, core.IssuePriorityDataProvider),
                       CreateListFilter<StatusFilter, MarkersHelper.Status>(core.IssueStatusDataAccessor, core.IssueStatusDataProvider),
#endregion
                       
#region Date filters                       
                       CreateDateFilter<DeadlineFilter>(core.DeadlineDateDataAccessor, core.DeadlineDateDataProvider),
                       CreateDateFilter<CreatedDateFilter>(core.CreatedDateDataAccessor, core.CreatedDateDataProvider),
                       CreateDateFilter<ClosedDateFilter>(core.ClosedDateDataAccessor, core.ClosedDateDataProvider),
#endregion

#region Tracking filters
                       CreateListFilter<ReporterFilter, LocalizableData>(core.IssueReporterDataAccessor, core.IssueReporterDataProvider),
                       CreateListFilter<WatcherFilter, LocalizableData>(core.IssueWatcherDataAccessor, core.IssueWatcherDataProvider),
#endregion
                       
#region Tag filters
                       CreateListFilter<TagFilter, string>(core.IssueTagDataAccessor, core.IssueTagDataProvider),
                       CreateListFilter<stamp.CategoryFilter, string>(core.StampCategoryDataAccessor, core.StampCategoryDataProvider),
                       CreateListFilter<ColorFilter, markup.ColorTypeEnum>(core.StampColorDataAccessor, core.StampColorDataProvider),
#endregion

#region Location filters
                       CreateListFilter<PrivacyFilter, string>(core.IssuePrivacyDataAccessor, core.IssuePrivacyDataProvider),
                       CreateSheetFilter(core.IssueSheetDataAccessor, core.IssueSheetDataProvider),
                       CreateSheetTagsFilter(core.IssueSheetTagsDataAccessor, core.IssueSheetTagsDataProvider),
#endregion

#region Property filters
                       CreateListFilter<DisciplineFilter, string>(core.ClashDisciplineDataAccessor, core.ClashDisciplineDataProvider),
                       CreateListFilter<property.CategoryFilter, string>(core.ClashCategoryDataAccessor, core.ClashCategoryDataProvider),
                       CreateListFilter<LevelFilter, string>(core.LevelDataAccessor, core.LevelDataProvider),
                       CreateListFilter<AreaFilter, string>(core.AreaDataAccessor, core.AreaDataProvider),
                       CreateListFilter<RoomFilter, string>(core.RoomDataAccessor, core.RoomDataProvider),
                       CreateListFilter<SpaceFilter, string>(core.SpaceDataAccessor, core.SpaceDataProvider),
                       CreateListFilter<ZoneFilter, string>(core.ZoneDataAccessor, core.ZoneDataProvider),
                       CreateListFilter<SourceFileFilter, string>(core.SourceFileDataAccessor, core.SourceFileDataProvider),
                       CreateListFilter<ClashTestFilter, string>(core.ClashTestDataAccessor, core.ClashTestDataProvider),
                       CreateListFilter<GridXFilter, string>(core.ClashGridXDataAccessor, core.ClashGridXDataProvider),
                       CreateListFilter<GridYFilter, string>(core.ClashGridYDataAccessor, core.ClashGridYDataProvider),
#endregion

#region Procore filters
                       CreateListFilter<ProcoreRFIFilter, LocalizableData>(core.ProcoreRFIDataAccessor, core.ProcoreRFIDataProvider),
                       CreateListFilter<ProcoreRFIStatusFilter, LocalizableData>(core.ProcoreRFIStatusDataAccessor, core.ProcoreRFIStatusDataProvider),
#endregion
                       
                       CreateListFilter<AttachedDocsFilter, string>(core.AttachedDocsDataAccessor, core.AttachedDocsDataProvider),
                   };
        }

        /// <summary>
        /// Init and SubscribeToEvents run before the controller wraps the model. Any mode event the
        /// model raises during Init therefore reaches no controller, because ListFilterController
        /// subscribes to the model's events in its constructor.
        /// </summary>
        private IFilterController CreateListFilter<FILTER_MODEL, SPECIFIC_DATA>(IListFilterDataAccessor dataAccessor, IListFilterDataProvider<SPECIFIC_DATA> dataProvider)
                           where FILTER_MODEL : IListFilter<SPECIFIC_DATA>, new()
        {
            FILTER_MODEL filter = new FILTER_MODEL();
            filter.Init(dataProvider, prefabs);
            filter.SubscribeToEvents(eventDispatcher);
            return new ListFilterController<SPECIFIC_DATA>(filter, dataAccessor);
        }
        
        /// <summary>
        /// InitSheetSpecifics runs after Init, so the base provider and prefabs are already set,
        /// and before the model subscribes to dispatcher events.
        /// </summary>
        private IFilterController CreateSheetFilter(ISheetFilterDataAccessor dataAccessor, ISheetFilterDataProvider dataProvider)
        {
            SheetFilter filter = new SheetFilter();
            filter.Init(dataProvider, prefabs);
            filter.InitSheetSpecifics(dataProvider);
            filter.SubscribeToEvents(eventDispatcher);
            return new SheetFilterController(filter, dataAccessor);
        }
        
        /// <summary>
        /// Same sequence as the sheet filter, with the sheet-tag provider passed to both Init and
        /// InitSheetTagsSpecifics.
        /// </summary>
        private IFilterController CreateSheetTagsFilter(ISheetFilterDataAccessor dataAccessor, ISheetTagsFilterDataProvider dataProvider)
        {
            SheetTagsFilter filter = new SheetTagsFilter();
            filter.Init(dataProvider, prefabs);
            filter.InitSheetTagsSpecifics(dataProvider);
            filter.SubscribeToEvents(eventDispatcher);
            return new SheetTagsFilterController(filter, dataAccessor);
        }
        
        /// <summary>
        /// Date filters take a date accessor and provider and are wrapped in a DateFilterController
        /// instead of a list controller.
        /// </summary>
        private IFilterController CreateDateFilter<FILTER_MODEL>(IDateFilterDataAccessor dataAccessor, IDateFilterDataProvider dataProvider)
                           where FILTER_MODEL : IDateFilter, new()
        {
            FILTER_MODEL filter = new FILTER_MODEL();
            filter.Init(dataProvider, prefabs);
            filter.SubscribeToEvents(eventDispatcher);
            return new DateFilterController(filter, dataAccessor);
        }

        /// <summary>
        /// Only drops the references. Filters already created stay subscribed to the dispatcher,
        /// and a later CreateFilters call would dereference a null core.
        /// </summary>
        public void Dispose()
        {
            core = null;
            prefabs = null;
            eventDispatcher = null;
        }
    }
}
