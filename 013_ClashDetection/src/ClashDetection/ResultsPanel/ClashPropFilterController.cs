/*
 * Generic base for list filters whose core has both a list mode and a scope. It routes the
 * presenter's mode and scope clicks into the core and redraws both controls from the core after
 * Activate and Reset.
 */
namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// CORE must support both mode and scope, and PRESENTER must display both; the handlers below
    /// rely on each of these members.
    /// </summary>
    public abstract class ClashPropFilterController<DATA, CORE, PRESENTER> : BaseClashResultListFilterController<DATA, CORE, PRESENTER> where CORE : IListModedCoreFilter<DATA>, IScopedCoreFilter where PRESENTER : IClashPropFilterPresenter<DATA>
    {
        public ClashPropFilterController(CORE coreFilter, PRESENTER presenter) : base(
            coreFilter, presenter)
        {
            presenter.OnModeClicked += Presenter_OnModeClicked;
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            presenter.RefreshScope(coreFilter.Scope);
            // Scope and mode are redrawn after the base activation, so the visible presenter
            // matches the core.
            presenter.RefreshMode(coreFilter.Mode);
        }

        public override void Reset()
        {
            base.Reset();
            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMode(coreFilter.Mode);
        }

        /// <summary>
        /// The core is updated first and the presenter is redrawn from the core's value, so both
        /// always show the same mode.
        /// </summary>
        private void Presenter_OnModeClicked(ListFilterMode mode)
        {
            coreFilter.SetMode(mode);
            presenter.RefreshMode(coreFilter.Mode);

            DispatchSelectionChanged();
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        /// <summary>
        /// Same flow as the mode handler: the core is updated, the presenter redrawn and filtering
        /// rerun. Usage is logged only when the core is not in its default state.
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
