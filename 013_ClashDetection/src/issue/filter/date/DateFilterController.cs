/*
 * Sits between a date filter's UI model and its rule store. User selections and clear requests are
 * written to the IDateFilterDataAccessor, the model refreshes its view from the store, and
 * OnFilterChanged is raised with the model. A preset resets the store and then applies only the
 * rule for this filter's type, without raising OnFilterChanged.
 */
using System;
using Date.Filter;

namespace issue.filter.date
{
    public class DateFilterController : IFilterController
    {
        public event Action<IFilter> OnFilterChanged;
        public IFilterHeader FilterHeader => filterModel.FilterHeader;
        public bool IsAvailable => filterModel.IsAvailable;
        public event Action<IFilter> OnFilterHeaderClicked;

        IDateFilter filterModel;
        IDateFilterDataAccessor dataAccessor;

        public DateFilterController(IDateFilter model, IDateFilterDataAccessor accessor)
        {
            filterModel = model;
            dataAccessor = accessor;
            filterModel.OnUserSelectedRule += HandleUserSelectedRule;
            filterModel.OnUserRequestedClear += HandleUserRequestedClear;
            filterModel.OnUserClickedHeader += HandleUserClickedHeader;
        }

        public void ApplyPreset(IFilteringPreset preset)
        {
            var rulesByType = preset.GetRules();

            // Resetting first means a preset without this type leaves the filter empty instead of
            // keeping the old rule.
            dataAccessor.Reset();
            if (rulesByType.TryGetValue(filterModel.RuleType, out var rule))
                dataAccessor.ApplyRule(rule);

            filterModel.RefreshSelection();
        }

        private void HandleUserRequestedClear()
        {
            dataAccessor.Clear();
            filterModel.RefreshSelection();
            DispatchFilterChanged();
        }

        private void HandleUserSelectedRule(IDateFilterRule rule)
        {
            dataAccessor.ApplyRule(rule);
            // A null rule still replaces the stored one, but the view is not refreshed for it.
            if (rule != null)
                filterModel.RefreshSelection();
            DispatchFilterChanged();
        }

        private void HandleUserClickedHeader()
        {
            OnFilterHeaderClicked?.Invoke(filterModel);
        }

        protected void DispatchFilterChanged()
        {
            OnFilterChanged?.Invoke(filterModel);
        }
    }
}
