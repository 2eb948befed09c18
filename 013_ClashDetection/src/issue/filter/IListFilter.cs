using System;

namespace issue.filter {

    /// <summary>
    /// Allows usage of _Filter_FilterElementPrefabs_ presets of prefabs for visual representation of elements
    /// </summary>
    public interface IListFilter<SPECIFIC_DATA> : IFilter, IFilterModeSupport, IFilterListViewSupport, IFilterViewSupport {
        /// <summary>
        /// Id of the element the user toggled.
        /// </summary>
        event System.Action<string> OnUserToggledSingleElement;
        /// <summary>
        /// Ids changed together, with the new selected state for all of them.
        /// </summary>
        event System.Action<System.Collections.Generic.IEnumerable<string>, bool> OnUserToggledMultipleElements;

        /// <summary>
        /// Call this before the filter is shown. Prefabs supply the element visuals.
        /// </summary>
        void Init(IListFilterDataProvider<SPECIFIC_DATA> provider, FilterElementPrefabs prefabs);
        void RefreshFromData();
    }

    /// <summary>
    /// Provides data for <see cref="IListFilter{SPECIFIC_DATA}"/>
    /// </summary>
    public interface IListFilterDataProvider<T> {
        /// <summary>
        /// Number of selected elements.
        /// </summary>
        int GetSelectedCount();
        /// <summary>
        /// Ids that are present in the current data.
        /// </summary>
        System.Collections.Generic.HashSet<string> GetFoundIds();
        System.Collections.Generic.IEnumerable<ListFilterData<T>> GetDatas();

        IssueFilterMode filterMode { get; }
    }

    /// <summary>
    /// To be used to operate IListFilter's data from controllers.
    /// </summary>
    public interface IListFilterDataAccessor {

        void ApplyRule(IFilteringRule rule);
        void SetFilterMode(IssueFilterMode mode);
        void Toggle(string id);
        void MultiToggle(System.Collections.Generic.HashSet<string> ids, bool state);
        /// <summary>
        /// Reset returns to the original rule and Clear removes the selection. Both return a bool,
        /// which likely reports whether anything changed.
        /// </summary>
        bool Reset();
        bool Clear();
    }

    public interface IFilterViewSupport {
        void ClearView();
    }

    public interface IFilterListViewSupport : IFilterViewSupport {
        void SetView(ListFilterView view);
    }

    public interface IFilterDateViewSupport : IFilterViewSupport {
        void SetView(DateFilterView view);
    }

    public interface IFilterModeSupport {
        event System.Action<IssueFilterMode> OnUserChangedFilterMode;
        void RefreshMode();
    }

    /// <summary>
    /// One list row. orderString is the sort key, and specificData holds extra type-specific
    /// display data.
    /// </summary>
    public struct ListFilterData<T> {
        public string id;
        public string orderString;
        public bool isSelected;
        public T specificData;
    }

    public struct StampData {
        public string abbr;
        public string text;
        /// <summary>
        /// Null when the stamp has no color.
        /// </summary>
        public System.Nullable<markup.ColorTypeEnum> color;
    }

    public struct SheetData {
        public string caption;
        public string tooltip;
    }

    public struct LocalizableData {
        public string caption;
        /// <summary>
        /// When true, caption is a localization key rather than display text.
        /// </summary>
        public bool shouldLocalize;
    }

    /// <summary>
    /// Represents a rule of filtering.
    /// </summary>
    public interface IFilteringRule {
        /// <summary>
        /// Mode that should be applied to the ids
        /// </summary>
        IssueFilterMode filterMode { get; }
        /// <summary>
        /// ids of existing elements of a filter
        /// </summary>
        System.Collections.Generic.HashSet<string> ids { get; }
    }

    /// <summary>
    /// A dictionary of rules per <see cref="IssueFilterRuleType"/>
    /// </summary>
    public interface IFilteringPreset {
        /// <summary>
        /// Empties the preset before new rules are added.
        /// </summary>
        void ClearRules();
        /// <summary>
        /// One rule per rule type. Adding the same type twice is left to the implementation.
        /// </summary>
        void Add(IssueFilterRuleType filter, IFilteringRule rule);

        System.Collections.Generic.Dictionary<IssueFilterRuleType, IFilteringRule> GetRules();
    }
}
