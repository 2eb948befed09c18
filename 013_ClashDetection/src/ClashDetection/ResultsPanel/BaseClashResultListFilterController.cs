/*
 * Shared base for clash-result list filter controllers: it passes the core filter and presenter to
 * BaseListFilterController and logs usage statistics tagged with the StatType each subclass
 * returns.
 */
using Daltalia.Localization;

namespace ClashDetection.ResultsPanel
{
    public abstract class BaseClashResultListFilterController<DATA, CORE, PRESENTER> : BaseListFilterController<DATA, CORE, PRESENTER>
         where CORE : IListCoreFilter<DATA>
        where PRESENTER : IListFilterPresenter<DATA>
    {
        protected abstract FilterClashResultStatType StatType { get; }
        protected BaseClashResultListFilterController(CORE coreFilter, PRESENTER presenter) : base(coreFilter, presenter)
        {
        }

        protected override void LogUsageStat()
        {
            // Filters that have no scope of their own are always logged under the Groups scope.
            if (coreFilter is IScopedCoreFilter scopedFilter)
            {
                FilterStatUtil.LogClashResultUsageStat(StatType, scopedFilter.Scope);
            }
            else
            {
                FilterStatUtil.LogClashResultUsageStat(StatType, ClashResultFilterScope.Groups);
            }
        }
    }
}
