/*
 * Adds scope handling to the boolean is-new list filter. Activate and Reset redraw the scope after
 * the base work. A scope click updates the core filter, redraws from its resulting Scope and
 * notifies listeners. It logs usage only when the core is not in its default state.
 */
namespace ClashDetection.ResultsPanel
{
	public class IsNewFilterController : BaseClashResultListFilterController<bool, IsNewCoreFilter, IsNewFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.New;



		public IsNewFilterController(IsNewCoreFilter coreFilter, IsNewFilterPresenter presenter) : base(coreFilter, presenter)
		{
			presenter.OnScopeClicked += Presenter_OnScopeClicked;
		}
		
		public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
		{
			base.Activate(headerHolder, dropdownHolder);

			presenter.RefreshScope(coreFilter.Scope);
		}
		
		public override void Reset()
		{
			base.Reset();

			presenter.RefreshScope(coreFilter.Scope);
		}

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
