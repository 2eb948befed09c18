/*
 * Clashing-state list filter that adds a scope choice to the shared list-filter behaviour, keeping
 * the presenter's scope in step with the core after activation, reset and each scope click.
 */
namespace ClashDetection.ResultsPanel
{
    public class ClashingStateFilterController : BaseClashResultListFilterController<eClashState, ClashingStateCoreFilter, ClashingStateFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Clashing;

        public ClashingStateFilterController(ClashingStateCoreFilter coreFilter,
            ClashingStateFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            // Scope is redrawn after the base activation so the visible presenter shows the core's
            // scope.
            presenter.RefreshScope(coreFilter.Scope);
        }

        public override void Reset()
        {
            base.Reset();
            presenter.RefreshScope(coreFilter.Scope);
        }

        /// <summary>
        /// Filtering reruns on every scope click, but usage is logged only when the result is not
        /// the default state.
        /// </summary>
        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);

            DispatchSelectionChanged();
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
