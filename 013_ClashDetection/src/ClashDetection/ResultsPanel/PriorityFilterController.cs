/*
 * Adds a list mode switch to the priority filter. Activate and Reset redraw the mode after the
 * base work. A mode click sets the mode on the core filter, redraws the presenter from the core's
 * resulting Mode and notifies listeners. It logs usage only when the core is not in its default
 * state.
 */
using vim;

namespace ClashDetection.ResultsPanel
{
	public class PriorityFilterController : BaseClashResultListFilterController<vim.Marker.PriorityEnum, PriorityCoreFilter, PriorityFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Priority;



		public PriorityFilterController(PriorityCoreFilter coreFilter, PriorityFilterPresenter presenter)
			: base(coreFilter, presenter)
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
