/*
 * Holds one instance of each results-panel filter and applies them all to a clash list. The
 * constructor sorts the filters into simple filters, which decide per clash, and async filters,
 * which process the whole list with a shared cache. Scoped filters are those among both that
 * implement IScopedCoreFilter. ProcessFilter clears every filtered flag, runs the active simple
 * filters, then the active async ones, and finally hides groups whose children were all hidden.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace ClashDetection.ResultsPanel
{
	public class FiltersCore
	{
		public bool HasAnyFilterActive => 
			allFilters.Any(x => !x.IsDefaultState);
		/// <summary>
		/// An active text search always counts as affecting subclashes; otherwise a scoped filter
		/// must be active and set to Subclashes scope.
		/// </summary>
		public bool HasAnySubclashFilterActive =>
            SearchFilter.IsDefaultState ? scopedFilters.Any(x => x.Scope == ClashResultFilterScope.Subclashes && !x.IsDefaultState) : true;

		public SearchCoreFilter				SearchFilter		= new SearchCoreFilter();
		public ClashingStateCoreFilter		ClashingStateFilter = new ClashingStateCoreFilter();
		public IsNewCoreFilter				IsNewFilter			= new IsNewCoreFilter();
		public StatusCoreFilter				StatusFilter		= new StatusCoreFilter();
		public GroupingCoreFilter 			GroupingFilter 		= new GroupingCoreFilter();
		public LinkedToIssueCoreFilter		LinkedToIssueFilter	= new LinkedToIssueCoreFilter();
		public PriorityCoreFilter			PriorityFilter		= new PriorityCoreFilter();		
		public AssigneeCoreFilter			AssigneeFilter		= new AssigneeCoreFilter();
		public TagsCoreFilter				TagsFilter			= new TagsCoreFilter();
		public IgnoredByCoreFilter			IgnoredByFilter		= new IgnoredByCoreFilter();
		public StampCoreFilter				StampFilter			= new StampCoreFilter();
		public DeadlineCoreFilter			DeadlineFilter		= new DeadlineCoreFilter();
		public SelectionCoreFilter			SelectionFilter		= new SelectionCoreFilter();
		public SearchSetCoreFilter			SearchSetFilter		= new SearchSetCoreFilter();
		public GridCoreFilter				GridFilter			= new GridCoreFilter();
		public LevelCoreFilter				LevelFilter			= new LevelCoreFilter();
		public RoomCoreFilter				RoomFilter			= new RoomCoreFilter();
		public AreaCoreFilter				AreaFilter			= new AreaCoreFilter();
		public SpaceCoreFilter				SpaceFilter			= new SpaceCoreFilter();
		public ZoneCoreFilter				ZoneFilter			= new ZoneCoreFilter();
		public AdvancedAutomationCoreFilter	RuleFilter			= new AdvancedAutomationCoreFilter();

		private List<ICoreFilter> allFilters = new List<ICoreFilter>();
		private List<ISimpleCoreFilter> simpleFilters = new List<ISimpleCoreFilter>();
		private List<IAsyncCoreFilter> asyncFilters = new List<IAsyncCoreFilter>();
		private List<IScopedCoreFilter> scopedFilters = new List<IScopedCoreFilter>();

		public FiltersCore()
		{
			simpleFilters.Add(SearchFilter);
			simpleFilters.Add(ClashingStateFilter);
			simpleFilters.Add(IsNewFilter);
			simpleFilters.Add(StatusFilter);
			simpleFilters.Add(GroupingFilter);
			simpleFilters.Add(LinkedToIssueFilter);
			simpleFilters.Add(PriorityFilter);
			simpleFilters.Add(AssigneeFilter);
			simpleFilters.Add(TagsFilter);
			simpleFilters.Add(IgnoredByFilter);
			simpleFilters.Add(StampFilter);
			simpleFilters.Add(DeadlineFilter);
			simpleFilters.Add(GridFilter);
			simpleFilters.Add(LevelFilter);
			simpleFilters.Add(RoomFilter);
			simpleFilters.Add(AreaFilter);
			simpleFilters.Add(SpaceFilter);
			simpleFilters.Add(ZoneFilter);
			simpleFilters.Add(RuleFilter);
			allFilters.AddRange(simpleFilters);

			asyncFilters.Add(SelectionFilter);
			asyncFilters.Add(SearchSetFilter);
			allFilters.AddRange(asyncFilters);

			foreach (var filter in allFilters)
			{
				if (filter is IScopedCoreFilter scopedFilter)
					scopedFilters.Add(scopedFilter);
			}
		}

		public async Task ProcessFilter(CancellationToken cancelToken, List<ClashBase> clashDatas, AsyncFiltersCache cache = null)
		{
			// Most filters only ever set the flag to true, so everything is made visible first;
			// otherwise hidden state from an earlier run would persist.
			ClearFilteredState(clashDatas);

			// process simple filters first
			foreach (var clashData in clashDatas)
			{
				// Simple filters run in the order they were added in the constructor; once a clash
				// is hidden, the remaining simple filters are skipped for it.
				foreach (var filter in simpleFilters)
				{
					if (!filter.IsDefaultState)
					{
						filter.ProcessFilter(clashData);

						if (clashData.IsFiltered)
							break;
					}
				}
			}

			// process async filters after that
			foreach (var filter in asyncFilters)
			{
				// Cancellation is checked only between async filters, so results already applied
				// by the simple filters stay in place.
				if (cancelToken.IsCancellationRequested)
					return;

				if (!filter.IsDefaultState)
				{
					await filter.ProcessFilter(cancelToken, clashDatas, cache);
				}
			}

			// process group states at the end
			if (this.HasAnyFilterActive)
			{
				foreach (var clashData in clashDatas)
				{
					// The Count check matters because All returns true on an empty list, which
					// would hide every empty group; groups that are already hidden are skipped.
					if (clashData is IClashGroupData clashGroup && !clashGroup.IsFiltered && clashGroup.Children.Count > 0)
					{
						if (clashGroup.Children.All(x => x.IsFiltered))
							clashGroup.SetIsFiltered(true);
					}
				}
			}
		}

		private void ClearFilteredState(List<ClashBase> clashDatas)
		{
			foreach (var clashData in clashDatas)
			{
				clashData.SetIsFiltered(false);

				// Subclashes are cleared too, because filters hide children separately from their
				// groups.
				var subclashes = ClashDetectionDataHelper.TryGetSubclashes(clashData);
				if (subclashes != null)
				{
					foreach (var subClash in subclashes)
					{
						subClash.SetIsFiltered(false);
					}
				}
			}
		}

		/// <summary>
		/// The value each Reset returns, which reports whether anything changed, is discarded here.
		/// </summary>
		public void ResetAllFilters()
		{
			foreach (var filter in allFilters)
			{
				filter.Reset();
			}
		}
	}
}
