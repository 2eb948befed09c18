/*
 * Contracts of the issue filter system. IFilter is the per-rule element: it subscribes to an
 * IFilterEventDispatcher, shows itself in FilterEditViews, refreshes its selection and raises
 * clear and header-click events, while IFilterController applies a preset and reports filter
 * changes. ICoreFilter matches a single vim.Marker, and its rule-based form applies, reads, resets
 * and refreshes an IFilteringRule. The enums name the rule kinds and the AND, OR and NOT modes.
 */
using System;
using System.Collections.Generic;

namespace issue.filter {
    public interface IFilter {
        event Action OnUserRequestedClear;
        event Action OnUserClickedHeader;

        IFilterHeader FilterHeader { get; }
        IssueFilterRuleType RuleType { get; }

        bool IsShown { get; }
        bool IsAvailable { get; }

        void SubscribeToEvents(IFilterEventDispatcher eventDispatcher);
        void Show(FilterEditViews views);
        void RefreshSelection();
        void ClearView();
    }

    public interface IFilterController {
        event Action<IFilter> OnFilterChanged;
        event Action<IFilter> OnFilterHeaderClicked;

        bool IsAvailable { get; }

        IFilterHeader FilterHeader { get; }

        void ApplyPreset(IFilteringPreset preset);
    }

    public interface ICoreFilter {
        bool MatchFilter(vim.Marker marker);
    }

    public interface IRuleBasedCoreFilter : ICoreFilter {
        void ApplyRule(IFilteringRule rule);
        IFilteringRule GetCurrentRule();
        bool IsCurrentOriginalRule(IFilteringRule rule);
        bool IsOriginalIdsAny();
        bool Reset();
        void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings);
        void Refresh();
    }

    /// <summary>
    /// Drawable list entry that decides from a wildcard Regex whether it passes.
    /// </summary>
    public interface IFilterElement : ui6.IDrawableCustomHeight {
        bool PassFilter(System.Text.RegularExpressions.Regex wildcardRegex);
    }

    /// <summary>
    /// Read side of filter change notifications: fourteen parameterless events.
    /// </summary>
    public interface IFilterEventDispatcher {
        event Action OnPropertiesChanged;
        event Action OnSheetsChanged;
        event Action OnTagsChanged;
        event Action OnLanguageChanged;
        event Action OnCurrentSheetChanged;
        event Action OnCurrentSheetFilterChanged;
        event Action OnProcoreChanged;
        event Action OnAssigneeTrackerUpdated;
        event Action OnStampTrackerUpdated;
        event Action OnDocIssuesTrackerUpdated;
        event Action OnCompaniesTrackerUpdated;
        event Action OnDepartmentsTrackerUpdated;
        event Action OnLocationsTrackerUpdated;
        event Action OnSheetTagsChanged;
    }

    /// <summary>
    /// Write side: one Dispatch method for each IFilterEventDispatcher event, listed in the same
    /// order.
    /// </summary>
    public interface IFilterEventAccessor {
        void DispatchPropertiesChanged();
        void DispatchSheetsChanged();
        void DispatchTagsChanged();
        void DispatchLanguageChanged();
        void DispatchCurrentSheetChanged();
        void DispatchCurrentSheetFilterChanged();
        void DispatchProcoreChanged();
        void DispatchAssigneeTrackerUpdated();
        void DispatchStampTrackerUpdated();
        void DispatchDocIssuesTrackerUpdated();
        void DispatchCompaniesTrackerUpdated();
        void DispatchDepartmentsTrackerUpdated();
        void DispatchLocaltionsTrackerUpdated();
        void DispatchSheetTagsChanged();
    }

    public enum IssueFilterRuleType {
        /// <summary>
        /// Unknown sits at int.MinValue; ByType is 0, so ByAssigne is 1 and BySheetTags is 38, and
        /// default(IssueFilterRuleType) is ByType, not Unknown. These values key IFilteringPreset
        /// rules, so inserting a member shifts every later value.
        /// </summary>
        Unknown = int.MinValue,
        ByType = 0,
        ByAssigne,
        ByPriority,
        ByStatus,
        ByReporter,
        ByWatchers,
        ByTag,
        BySheets,
        ByDiscipline,
        ByCategory,
        ByLevel,
        BySourceFile,
        ByTest,
        ByGridX,
        ByGridY,
        ByType2,
        ByCreatedFrom,
        ByStampAbbrr,
        ByStampCategory,
        ByStampColor,
        ByPrivacy,
        ByProcoreCoordinationIssueType,
        ByProcoreCoordinationIssueStatus,
        ByAttachedDocs,
        ByProcoreRFIType,
        ByProcoreRFIStatus,
        ByDeadline,
        ByCreatedDate,
        ByClosedDate,
        ByType3,
        ByStamp2,
        ByZone,
        ByArea,
        ByRoom,
        BySpace,
        ByAssigneeCompany,
        ByAssigneeLocation,
        ByAssigneeDepartment,
        BySheetTags
    }

    /// <summary>
    /// Member names combine the IssueFilterMode names; AND_OR_NOT is 0 and the default.
    /// </summary>
    public enum IssueFilterSet {
        AND_OR_NOT,
        OR_NOT,
        OR
    }

    /// <summary>
    /// Mode applied to a rule's ids, as in IFilteringRule.filterMode; AND is 0 and the default.
    /// </summary>
    public enum IssueFilterMode {
        AND,
        OR,
        NOT
    }
}
