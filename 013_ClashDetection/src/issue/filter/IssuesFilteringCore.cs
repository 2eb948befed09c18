/*
 * Gathers all issue filters into one object that decides whether a marker passes and that saves
 * and restores filter settings as presets. CreateFilters builds each filter once and registers it
 * in a list that MatchFilter ANDs over and, for rule-driven filters, in a dictionary keyed by rule
 * type that ApplyPreset, GetCurrentRules, IsCurrentPreset and RefreshAllFilters walk. The search,
 * specific-issue and 3D-stamp filters sit only in the list, so presets never carry them and the
 * copy constructor moves them one by one. Filters are also handed out through provider and
 * accessor properties, and sheet selection changes are re-raised as this object's own event.
 */
using System;
using System.Collections.Generic;
using issue.filter.custom;
using issue.filter.date;
using issue.filter.procore;
using issue.filter.sheet;
using UnityEngine;
using static vim.Marker;

namespace issue.filter
{
	public class IssuesFilteringCore
	{
		public IssuesFilteringCore()
		{
			CreateFilters();
		}

		/// <summary>
		/// Builds a fresh, independent set of filters and copies the other instance's state into
		/// it; handlers subscribed to other.OnSelectedSheetsChanged are not carried over, because
		/// the event belongs to each instance.
		/// </summary>
		public IssuesFilteringCore(IssuesFilteringCore other)
		{
			CreateFilters();

			// We need to copy the preset first then set it, because the status filter requires the 
			// filter by sheet preset.
			var preset = other.GetCurrentRules();
			this.ApplyPreset(preset);

			// Done after ApplyPreset, which calls Reset on every rule-based filter including the
			// sheet filter; the three custom filters are outside ruleBasedFilters, so the preset
			// cannot carry them and they are copied here.
			this.sheetsFilter.SetCurrentSheet(other.sheetsFilter.currentSheet);
			this.stamps3DFilter.SetActive(other.stamps3DFilter.IsActive);
			this.searchFilter.GetSettingFromOther(other.searchFilter);
			this.specificIssueFilter.SetIssueGuids(other.specificIssueFilter.Guids);
		}

		/// <summary>
		/// The order of filters.Add is the order MatchFilter tests them in. Dictionary.Add throws
		/// on a repeated key, so each rule type can be registered only once; calling this twice on
		/// one instance would fail at the first rule-based filter.
		/// </summary>
		private void CreateFilters()
		{
			//SPECIAL
			searchFilter = new();
			filters.Add(searchFilter);

			specificIssueFilter = new();
			filters.Add(specificIssueFilter);

			stamps3DFilter = new();
			filters.Add(stamps3DFilter);

			//BY FILTER

			// By Type
			typeFilter = new();
			filters.Add(typeFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByType3, typeFilter);

			// By Created From
			createdFromFilter = new();
			filters.Add(createdFromFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedFrom, createdFromFilter);

			// By Assignee
			assigneeFilter = new();
			filters.Add(assigneeFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByAssigne, assigneeFilter);

			// By Company
			assigneeCompanyFilter = new();
			filters.Add(assigneeCompanyFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeCompany, assigneeCompanyFilter);

			// By Department
			assigneeDepartmentFilter = new();
			filters.Add(assigneeDepartmentFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeDepartment, assigneeDepartmentFilter);

			// By Location
			assigneeLocationFilter = new();
			filters.Add(assigneeLocationFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeLocation, assigneeLocationFilter);


			// By Priority
			priorityFilter = new();
			filters.Add(priorityFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByPriority, priorityFilter);

			// By Status
			statusFilter = new();
			filters.Add(statusFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByStatus, statusFilter);

			// By Reporter
			reporterFilter = new();
			filters.Add(reporterFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByReporter, reporterFilter);

			// By Watchers
			watcherFilter = new();
			filters.Add(watcherFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByWatchers, watcherFilter);

			// By Tags
			tagFilter = new();
			filters.Add(tagFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByTag, tagFilter);

			// By Privacy
			privacyFilter = new PrivacyCoreFilter();
			filters.Add(privacyFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByPrivacy, privacyFilter);

			// By Sheet
			sheetsFilter = new();
			filters.Add(sheetsFilter);
			// Subscribed here so that sheet selection changes reach OnSelectedSheetsChanged; it is
			// the only filter whose event this class forwards.
			sheetsFilter.OnSelectedSheetsChanged += SheetsFilter_OnSelectedSheetsChanged;
			ruleBasedFilters.Add(IssueFilterRuleType.BySheets, sheetsFilter);

			// By Sheet tag
			sheetTagsFilter = new();
			filters.Add(sheetTagsFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.BySheetTags, sheetTagsFilter);

			// By Stamp
			stampFilter = new StampCoreFilter();
			filters.Add(stampFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByStamp2, stampFilter);

			// By Stamp category
			stampCategoryFilter = new CategoryCoreFilter();
			filters.Add(stampCategoryFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByStampCategory, stampCategoryFilter);

			// By Stamp Color
			stampColorFilter = new ColorCoreFilter();
			filters.Add(stampColorFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByStampColor, stampColorFilter);

			// By Marker String Properties
			clashDisciplineFilter = CreatePropertyFilter(PropEnum.Discipline, IssueFilterRuleType.ByDiscipline);
			clashCategoryFilter = CreatePropertyFilter(PropEnum.Category, IssueFilterRuleType.ByCategory);
			levelFilter = CreatePropertyFilter(PropEnum.Level, IssueFilterRuleType.ByLevel);
			zoneFilter = CreatePropertyFilter(PropEnum.Zone, IssueFilterRuleType.ByZone);
			areaFilter = CreatePropertyFilter(PropEnum.Area, IssueFilterRuleType.ByArea);
			roomFilter = CreatePropertyFilter(PropEnum.Room, IssueFilterRuleType.ByRoom);
			spaceFilter = CreatePropertyFilter(PropEnum.Space, IssueFilterRuleType.BySpace);
			sourceFileFilter = CreatePropertyFilter(PropEnum.SourceFile, IssueFilterRuleType.BySourceFile);
			clashTestFilter = CreatePropertyFilter(PropEnum.Test, IssueFilterRuleType.ByTest);

			gridXFilter = CreatePropertyFilter(PropEnum.GridLine1, IssueFilterRuleType.ByGridX);
			gridYFilter = CreatePropertyFilter(PropEnum.GridLine2, IssueFilterRuleType.ByGridY);

			// By Procore RFI
			procoreRFIFilter = new ProcoreRFICoreFilter();
			filters.Add(procoreRFIFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIType, procoreRFIFilter);

			// By Procore RFI status
			procoreRFIStatusFilter = new ProcoreRFIStatusCoreFilter();
			filters.Add(procoreRFIStatusFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIStatus, procoreRFIStatusFilter);

			// By attached docs
			attachedDocsFilter = new();
			filters.Add(attachedDocsFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByAttachedDocs, attachedDocsFilter);

			// By deadline day
			deadlineFilter = new();
			filters.Add(deadlineFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByDeadline, deadlineFilter);

			// By created day
			createdDateFilter = new();
			filters.Add(createdDateFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedDate, createdDateFilter);

			// By closed day
			closedDateFilter = new();
			filters.Add(closedDateFilter);
			ruleBasedFilters.Add(IssueFilterRuleType.ByClosedDate, closedDateFilter);
		}

		/// <summary>
		/// Creates the filter, adds it to filters and under the given rule type to
		/// ruleBasedFilters, and returns it so the caller can keep a typed field.
		/// </summary>
		private PropertyCoreFilter CreatePropertyFilter(PropEnum prop, IssueFilterRuleType type)
		{
			var filter = new PropertyCoreFilter(prop);
			filters.Add(filter);
			ruleBasedFilters.Add(type, filter);
			return filter;
		}

		/// <summary>
		/// Walks the registered rule types, not the preset: a type the preset has a rule for must
		/// match the filter's original rule, and a type it lacks must have no original ids.
		/// Example: a preset with only a ByStatus rule matches only when the status filter reports
		/// that rule and every other filter reports no ids. Preset types with no registered filter
		/// are ignored, and the custom filters are never checked.
		/// </summary>
		public bool IsCurrentPreset(IFilteringPreset preset)
		{
			var rules = preset.GetRules();

			foreach (var entry in ruleBasedFilters)
			{
				if (rules.ContainsKey(entry.Key))
				{
					if (entry.Value.IsCurrentOriginalRule(rules[entry.Key]))
					{
						continue;
					}

					return false;
				}
				
				if (entry.Value.IsOriginalIdsAny())
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Resetting first means any rule type missing from the preset ends up cleared rather than
		/// keeping its old selection. A preset entry whose type has no registered filter makes the
		/// indexer throw KeyNotFoundException. The custom filters are not touched.
		/// </summary>
		public void ApplyPreset(IFilteringPreset preset)
		{
			foreach (var f in ruleBasedFilters.Values)
			{
				f.Reset();
			}

			foreach (var entry in preset.GetRules())
			{
				ruleBasedFilters[entry.Key].ApplyRule(entry.Value);
			}
		}

		/// <summary>
		/// Builds a new preset from each rule-based filter's current rule; filters returning null
		/// add no entry, which ApplyPreset and IsCurrentPreset then read as a reset filter.
		/// </summary>
		public IFilteringPreset GetCurrentRules()
		{
			FilteringPreset preset = new();

			foreach (var entry in ruleBasedFilters)
			{
				var rule = entry.Value.GetCurrentRule();
				if (rule != null)
				{
					preset.Add(entry.Key, rule);
				}
			}

			return preset;
		}

		/// <summary>
		/// Only the rule-based filters are refreshed; the three custom filters are skipped.
		/// </summary>
		public void RefreshAllFilters()
		{
			foreach (var filter in ruleBasedFilters.Values)
			{
				filter.Refresh();
			}
		}

		/// <summary>
		/// A null component or one with null data never matches. Otherwise every filter, custom
		/// ones included, must accept the marker; the loop stops at the first rejection, so later
		/// filters are not asked.
		/// </summary>
		public bool MatchFilter(MarkerComponent issue)
		{
			if (issue == null || issue.data is null)
			{
				return false;
			}

			vim.Marker marker = issue.data;

			foreach (var core in filters)
			{
				if (!core.MatchFilter(marker))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Only the missing ids from TestConvertIds are kept; the converted ids are discarded. An
		/// unregistered type makes the indexer throw KeyNotFoundException.
		/// </summary>
		public void CheckIfFilterIdsHasMissings(IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings)
		{
			ruleBasedFilters[type].TestConvertIds(ids, out _, out missings);
		}

		/// <summary>
		/// Sheet state is read straight from the sheet filter; nothing is cached here.
		/// </summary>
		public List<ralveto.Project.Sheet> currentSelectedSheets => sheetsFilter.selectedSheets;

		public ralveto.Project.Sheet currentSheet => sheetsFilter.currentSheet;

		public bool HasCurrentSheetFilter => sheetsFilter.HasCurrentSheetFilter;

		/// <summary>
		/// Resets only the sheet filter; the other filters keep their settings.
		/// </summary>
		public void ResetSheetFilter()
		{
			this.sheetsFilter.Reset();
		}

		public void SetCurrentSheet(ralveto.Project.Sheet sheet)
		{
			this.sheetsFilter.SetCurrentSheet(sheet);
		}

		public void SetFilterByCurrentSheet()
		{
			this.sheetsFilter.SetFilterByCurrentSheet();
		}

		/// <summary>
		/// Counts the search and specific-issue filters only; the 3D-stamps toggle is not treated
		/// as resettable here.
		/// </summary>
		public bool HasResetableCustomFilters()
		{
			return this.searchFilter.IsActive || this.specificIssueFilter.IsActive;
		}

		public bool HasSpecificIssueFilterActive()
		{
			return specificIssueFilter.IsActive;
		}

		/// <summary>
		/// These setters pass straight through to the custom filters and return whatever bool the
		/// filter's setter returns.
		/// </summary>
		public bool Toggle3dStampsOnlyFilter(bool state)
		{
			return this.stamps3DFilter.SetActive(state);
		}

		public bool SetCustomSearchString(string value)
		{
			return this.searchFilter.SetSearchString(value);
		}

		public bool SetCustomSelectedIssues(HashSet<Guid> issueGuids)
		{
			return this.specificIssueFilter.SetIssueGuids(issueGuids);
		}

		/// <summary>
		/// Every filter, in the order MatchFilter checks them.
		/// </summary>
		private List<ICoreFilter> filters = new();
		/// <summary>
		/// Rule type to filter, one entry per rule-driven filter; presets, refresh and id checks go
		/// through this map.
		/// </summary>
		private Dictionary<IssueFilterRuleType, IRuleBasedCoreFilter> ruleBasedFilters = new();

		#region Custom Filter Cores
		/// <summary>
		/// Kept as typed fields because the copy constructor and the custom setters need their
		/// specific members.
		/// </summary>
		private SearchCustomCoreFilter searchFilter;
		private SpecificIssuesCustomCoreFilter specificIssueFilter;
		private Stamps3DOnlyCustomCoreFilter stamps3DFilter;
		#endregion

		#region Rule Filter Cores
		/// <summary>
		/// Each field holds the same object that is stored in filters and ruleBasedFilters, so a
		/// change made through one reference is seen through all of them.
		/// </summary>
		private CreatedFromCoreFilter createdFromFilter;
		private TypeCoreFilter typeFilter;

		//Assignee
		private AssigneeCoreFilter assigneeFilter;
		private AssigneeCompanyCoreFilter assigneeCompanyFilter;
		private AssigneeDepartmentCoreFilter assigneeDepartmentFilter;
		private AssigneeLocationCoreFilter assigneeLocationFilter;

		//Sheets
		private SheetCoreFilter sheetsFilter;
		private SheetTagsCoreFilter sheetTagsFilter;

		private PriorityCoreFilter priorityFilter;
		private StatusCoreFilter statusFilter;

		//Participants
		private ReporterCoreFilter reporterFilter;
		private WatcherCoreFilter watcherFilter;

		private TagCoreFilter tagFilter;
		private PrivacyCoreFilter privacyFilter;

		//Stamps
		private ColorCoreFilter stampColorFilter;
		private CategoryCoreFilter stampCategoryFilter;
		private StampCoreFilter stampFilter;

		private PropertyCoreFilter clashDisciplineFilter;
		private PropertyCoreFilter clashCategoryFilter;
		private PropertyCoreFilter sourceFileFilter;
		private PropertyCoreFilter clashTestFilter;
		private PropertyCoreFilter levelFilter;
		private PropertyCoreFilter zoneFilter;
		private PropertyCoreFilter areaFilter;
		private PropertyCoreFilter roomFilter;
		private PropertyCoreFilter spaceFilter;
		private PropertyCoreFilter gridXFilter;
		private PropertyCoreFilter gridYFilter;
		private ProcoreRFICoreFilter procoreRFIFilter;
		private ProcoreRFIStatusCoreFilter procoreRFIStatusFilter;

		//Attachements
		private AttachedDocsCoreFilter attachedDocsFilter;

		//Date filters
		private DeadlineCoreFilter deadlineFilter;
		private CreatedDateCoreFilter createdDateFilter;
		private ClosedDateCoreFilter closedDateFilter;
		#endregion

		#region Data Provider
		/// <summary>
		/// Raised every time the sheet filter raises its own change event, through the handler
		/// subscribed in CreateFilters.
		/// </summary>
		public event Action OnSelectedSheetsChanged;

		/// <summary>
		/// Each provider and accessor pair returns the same filter object, viewed through two
		/// interfaces.
		/// </summary>
		public IListFilterDataProvider<string> IssuePrivacyDataProvider => privacyFilter;
		public IListFilterDataAccessor IssuePrivacyDataAccessor => privacyFilter;

		public IListFilterDataProvider<LocalizableData> IssueTypeDataProvider => typeFilter;
		public IListFilterDataAccessor IssueTypeDataAccessor => typeFilter;

		public IListFilterDataProvider<LocalizableData> IssueCreatedFromDataProvider => createdFromFilter;
		public IListFilterDataAccessor IssueCreatedFromDataAccessor => createdFromFilter;

		public IListFilterDataProvider<LocalizableData> IssueAssigneeDataProvider => assigneeFilter;
		public IListFilterDataAccessor IssueAssigneeDataAccessor => assigneeFilter;
		public IListFilterDataProvider<LocalizableData> IssueAssigneeCompanyDataProvider => assigneeCompanyFilter;
		public IListFilterDataAccessor IssueAssigneeCompanyAccessor => assigneeCompanyFilter;
		public IListFilterDataProvider<LocalizableData> IssueAssigneeDepartmentDataProvider => assigneeDepartmentFilter;
		public IListFilterDataAccessor IssueAssigneeDepartmentAccessor => assigneeDepartmentFilter;
		public IListFilterDataProvider<LocalizableData> IssueAssigneeLocaltionDataProvider => assigneeLocationFilter;
		public IListFilterDataAccessor IssueAssigneeLocationAccessor => assigneeLocationFilter;

		public IListFilterDataProvider<IssuePriorityData> IssuePriorityDataProvider => priorityFilter;
		public IListFilterDataAccessor IssuePriorityDataAccessor => priorityFilter;

		public IListFilterDataProvider<MarkersHelper.Status> IssueStatusDataProvider => statusFilter;
		public IListFilterDataAccessor IssueStatusDataAccessor => statusFilter;

		public IListFilterDataProvider<LocalizableData> IssueReporterDataProvider => reporterFilter;
		public IListFilterDataAccessor IssueReporterDataAccessor => reporterFilter;
		public IListFilterDataProvider<LocalizableData> IssueWatcherDataProvider => watcherFilter;
		public IListFilterDataAccessor IssueWatcherDataAccessor => watcherFilter;

		public IListFilterDataProvider<string> IssueTagDataProvider => tagFilter;
		public IListFilterDataAccessor IssueTagDataAccessor => tagFilter;

		//Stamps
		public IListFilterDataProvider<markup.ColorTypeEnum> StampColorDataProvider => stampColorFilter;
		public IListFilterDataAccessor StampColorDataAccessor => stampColorFilter;
		public IListFilterDataProvider<string> StampCategoryDataProvider => stampCategoryFilter;
		public IListFilterDataAccessor StampCategoryDataAccessor => stampCategoryFilter;
		public IListFilterDataProvider<StampData> StampDataProvider => stampFilter;
		public IListFilterDataAccessor StampDataAccessor => stampFilter;

		//Locations
		public ISheetFilterDataProvider IssueSheetDataProvider => sheetsFilter;
		public ISheetFilterDataAccessor IssueSheetDataAccessor => sheetsFilter;
		public ISheetTagsFilterDataProvider IssueSheetTagsDataProvider => sheetTagsFilter;
		public ISheetFilterDataAccessor IssueSheetTagsDataAccessor => sheetTagsFilter;

		public IListFilterDataProvider<string> ClashDisciplineDataProvider => clashDisciplineFilter;
		public IListFilterDataAccessor ClashDisciplineDataAccessor => clashDisciplineFilter;

		public IListFilterDataProvider<string> ClashCategoryDataProvider => clashCategoryFilter;
		public IListFilterDataAccessor ClashCategoryDataAccessor => clashCategoryFilter;

		public IListFilterDataProvider<string> LevelDataProvider => levelFilter;
		public IListFilterDataAccessor LevelDataAccessor => levelFilter;

		public IListFilterDataProvider<string> AreaDataProvider => areaFilter;
		public IListFilterDataAccessor AreaDataAccessor => areaFilter;

		public IListFilterDataProvider<string> RoomDataProvider => roomFilter;
		public IListFilterDataAccessor RoomDataAccessor => roomFilter;

		public IListFilterDataProvider<string> SpaceDataProvider => spaceFilter;
		public IListFilterDataAccessor SpaceDataAccessor => spaceFilter;

		public IListFilterDataProvider<string> ZoneDataProvider => zoneFilter;
		public IListFilterDataAccessor ZoneDataAccessor => zoneFilter;

		public IListFilterDataProvider<string> SourceFileDataProvider => sourceFileFilter;
		public IListFilterDataAccessor SourceFileDataAccessor => sourceFileFilter;

		public IListFilterDataProvider<string> ClashTestDataProvider => clashTestFilter;
		public IListFilterDataAccessor ClashTestDataAccessor => clashTestFilter;

		public IListFilterDataProvider<string> ClashGridXDataProvider => gridXFilter;
		public IListFilterDataAccessor ClashGridXDataAccessor => gridXFilter;

		public IListFilterDataProvider<string> ClashGridYDataProvider => gridYFilter;
		public IListFilterDataAccessor ClashGridYDataAccessor => gridYFilter;

		public IListFilterDataProvider<string> AttachedDocsDataProvider => attachedDocsFilter;
		public IListFilterDataAccessor AttachedDocsDataAccessor => attachedDocsFilter;

		public IListFilterDataProvider<LocalizableData> ProcoreRFIDataProvider => procoreRFIFilter;
		public IListFilterDataAccessor ProcoreRFIDataAccessor => procoreRFIFilter;
		public IListFilterDataProvider<LocalizableData> ProcoreRFIStatusDataProvider => procoreRFIStatusFilter;
		public IListFilterDataAccessor ProcoreRFIStatusDataAccessor => procoreRFIStatusFilter;

		/// <summary>
		/// The date filters are exposed through date-specific provider and accessor interfaces
		/// instead of the list ones.
		/// </summary>
		public IDateFilterDataProvider DeadlineDateDataProvider => deadlineFilter;
		public IDateFilterDataAccessor DeadlineDateDataAccessor => deadlineFilter;

		public IDateFilterDataProvider CreatedDateDataProvider => createdDateFilter;
		public IDateFilterDataAccessor CreatedDateDataAccessor => createdDateFilter;

		public IDateFilterDataProvider ClosedDateDataProvider => closedDateFilter;
		public IDateFilterDataAccessor ClosedDateDataAccessor => closedDateFilter;
		#endregion Data Provider
	
		/// <summary>
		/// Does nothing when no handler is subscribed, because of the null-conditional invoke.
		/// </summary>
		private void SheetsFilter_OnSelectedSheetsChanged()
		{
			OnSelectedSheetsChanged?.Invoke();
		}
	}
}
