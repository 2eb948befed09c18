/*
 * Links one list filter model to its data accessor. User actions raised by the model are applied
 * to the accessor, the model then re-reads the selection or mode, and OnFilterChanged is raised
 * with the model. Presets take the same path but reset the accessor first and do not raise
 * OnFilterChanged. The controller subscribes to the model in its constructor and never
 * unsubscribes.
 */
using System;
using System.Collections.Generic;

namespace issue.filter
{
    public class ListFilterController<SPECIFIC_DATA> : IFilterController
    {
        public event Action<IFilter> OnFilterChanged;
        public event Action<IFilter> OnFilterHeaderClicked;
        
        public bool IsAvailable => filterModel.IsAvailable;
        public IFilterHeader FilterHeader => filterModel.FilterHeader;

        private IListFilter<SPECIFIC_DATA> filterModel;
        private IListFilterDataAccessor dataAccessor;
        
        public ListFilterController(IListFilter<SPECIFIC_DATA> model, IListFilterDataAccessor accessor)
        {
            filterModel = model;
            dataAccessor = accessor;
            
            filterModel.OnUserToggledSingleElement += HandleUserToggledSingleElement;
            filterModel.OnUserToggledMultipleElements += HandleUserToggledMultipleElements;
            filterModel.OnUserChangedFilterMode += HandleUserChangedFilterMode;
            filterModel.OnUserRequestedClear += HandleUserRequestedClear;
            filterModel.OnUserClickedHeader += HandleUserClickedHeader;
        }
        /// <summary>
        /// The reset always runs, even when the preset has no rule for this filter's type, so a
        /// missing rule leaves the filter in its reset state.
        /// </summary>
        public virtual void ApplyPreset(IFilteringPreset preset)
        {
            Dictionary<IssueFilterRuleType, IFilteringRule> rules = preset.GetRules();

            dataAccessor.Reset();
            if (rules.TryGetValue(filterModel.RuleType, out var rule))
            {
                dataAccessor.ApplyRule(rule);
            }
            
            filterModel.RefreshSelection();
            filterModel.RefreshMode();
        }
        /// <summary>
        /// The accessor is changed first, so RefreshSelection sees the new found ids before
        /// listeners are told.
        /// </summary>
        private void HandleUserToggledSingleElement(string id)
        {
            dataAccessor.Toggle(id);
            filterModel.RefreshSelection();
            DispatchFilterChanged();
        }
        /// <summary>
        /// The ids are copied into a set, so any duplicates coming from the model collapse into
        /// one.
        /// </summary>
        private void HandleUserToggledMultipleElements(IEnumerable<string> ids, bool state)
        {
            HashSet<string> set = new HashSet<string>(ids);
            dataAccessor.MultiToggle(set, state);
            filterModel.RefreshSelection();
            DispatchFilterChanged();
        }
        
        private void HandleUserRequestedClear()
        {
            dataAccessor.Clear();
            filterModel.RefreshSelection();
            DispatchFilterChanged();
        }
        /// <summary>
        /// RefreshMode reads the mode back from the provider, so the model's view and switch show
        /// whatever the accessor actually stored.
        /// </summary>
        private void HandleUserChangedFilterMode(IssueFilterMode mode)
        {
            dataAccessor.SetFilterMode(mode);
            filterModel.RefreshMode();
            DispatchFilterChanged();
        }
        /// <summary>
        /// Only forwards the model; opening or closing its view is left to the listener.
        /// </summary>
        private void HandleUserClickedHeader()
        {
            if (OnFilterHeaderClicked != null)
                OnFilterHeaderClicked(filterModel);
        }

        protected void DispatchFilterChanged()
        {
            if (OnFilterChanged != null)
                OnFilterChanged(filterModel);
        }
    }
}
