/*
 * Date filter contract: initialized with a provider of the selected rule and element prefabs, it
 * reports rules the user selects.
 */
using System;
using Date.Filter;

namespace issue.filter.date {
    public interface IDateFilter : IFilter, IFilterDateViewSupport, IFilterViewSupport {
        event Action<IDateFilterRule> OnUserSelectedRule;

        void Init(IDateFilterDataProvider dataProvider, FilterElementPrefabs prefabs);
    }

    public interface IDateFilterDataProvider {
        IDateFilterRule SelectedRule { get; }
    }
}
