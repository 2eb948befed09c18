/*
 * Adds a list mode and stamp-tracker updates to the stamp filter. Each MissingStampTracker update
 * makes the core filter rebuild its stamp list, and the presenter is then redrawn from it.
 * Activate and Reset redraw the mode after the base work. A mode click updates the core, redraws
 * from its resulting Mode, notifies listeners, and logs usage only in a non-default state.
 */
using aux;
using services;

namespace ClashDetection.ResultsPanel
{
	public class StampFilterController
		: BaseClashResultListFilterController<
			StampCoreFilterData,
			StampCoreFilter,
			StampFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Stamp;
		
		public StampFilterController(StampCoreFilter coreFilter, StampFilterPresenter presenter)
			: base(coreFilter, presenter)
		{
			LSingleton<services.MissingStampTracker>.Instance.OnUpdated += StampsTracker_OnUpdated;

			presenter.OnModeClicked += Presenter_OnModeClicked;
		}

		private void StampsTracker_OnUpdated()
		{
			coreFilter.RefreshAllStamps();
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}

		public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
		{
			base.Activate(headerHolder, dropdownHolder);

			presenter.RefreshMode(coreFilter.Mode);
		}
		
		public override void Reset()
		{
			base.Reset();

			presenter.RefreshMode(coreFilter.Mode);
		}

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
	}
}
