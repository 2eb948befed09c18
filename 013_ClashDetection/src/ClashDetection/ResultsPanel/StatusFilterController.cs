/*
 * Adds a list mode switch to the status filter. Activate and Reset redraw the mode after the base
 * work. A mode click sets the mode on the core filter, redraws the presenter from the core's
 * resulting Mode and notifies listeners. It logs usage only when the core is not in its default
 * state.
 */
namespace ClashDetection.ResultsPanel
{
	public class StatusFilterController : BaseClashResultListFilterController<eAggregateStatus, StatusCoreFilter, StatusFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Status;



		public StatusFilterController(StatusCoreFilter coreFilter, StatusFilterPresenter presenter) : base(coreFilter, presenter)
		{
			presenter.OnModeClicked += Presenter_OnModeClicked;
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
