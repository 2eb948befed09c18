/*
 * Assignee list filter that adds a list mode to the shared list-filter behaviour and reloads its
 * user list whenever MissingAssigneeTracker reports that emails changed.
 */
using services;

namespace ClashDetection.ResultsPanel
{
    public class AssigneeFilterController : BaseClashResultListFilterController<UserCoreFilterData, AssigneeCoreFilter, AssigneeFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Assignee;

        public AssigneeFilterController(AssigneeCoreFilter coreFilter, AssigneeFilterPresenter presenter) :
            base(coreFilter, presenter)
        {
            MissingAssigneeTracker.Instance.OnEmailsChanged += AssigneeTracker_OnChanged;
            presenter.OnModeClicked += Presenter_OnModeClicked;
        }

        /// <summary>
        /// Rebuilds the user list in the core, then redraws the presenter with all users and the
        /// current selection. No selection event is raised, so filtering does not rerun here.
        /// </summary>
        private void AssigneeTracker_OnChanged()
        {
            coreFilter.RefreshAllUsers();
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            // The mode is pushed after the base activation so the presenter shows the core's mode
            // once it is visible.
            presenter.RefreshMode(coreFilter.Mode);
        }

        public override void Reset()
        {
            base.Reset();
            presenter.RefreshMode(coreFilter.Mode);
        }

        /// <summary>
        /// The presenter is redrawn from coreFilter.Mode rather than the clicked value, so it shows
        /// whatever the core settled on.
        /// </summary>
        private void Presenter_OnModeClicked(ListFilterMode mode)
        {
            coreFilter.SetMode(mode);
            presenter.RefreshMode(coreFilter.Mode);

            DispatchSelectionChanged();
            // Filtering always reruns, but usage is logged only when the filter is not in its
            // default state.
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
