/*
 * Keeps the labels presenter in step with LabelsCoreFilter. It pushes the full and selected label
 * lists on refresh, and the current mode after activation, after a reset and after a mode click.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection.TestPanel
{
    public class LabelsFilterController : BaseListFilterController<string, LabelsCoreFilter, LabelsFilterPresenter>
    {
        public LabelsFilterController(LabelsCoreFilter coreFilter, LabelsFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnModeClicked += Presenter_OnModeClicked;
        }

        public void RefreshLabelsData()
        {
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }

        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            presenter.RefreshMode(coreFilter.Mode);
        }

        public override void Reset()
        {
            base.Reset();
            presenter.RefreshMode(coreFilter.Mode);
        }

        /// <summary>
        /// Dispatching the change makes FiltersController queue a filter pass. Usage is logged only
        /// while labels are selected, because the mode has no effect otherwise.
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

        protected override void LogUsageStat()
        {
            FilterStatUtil.LogClashTestUsageStat(FilterClashTestStatType.Labels);
        }
    }
}
