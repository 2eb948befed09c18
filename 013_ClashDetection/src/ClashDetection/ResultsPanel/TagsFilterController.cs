/*
 * Adds a list mode and tag-change redraws to the tags filter. When Markers2 reports a tag change,
 * the presenter is redrawn from the core's current lists without first asking the core to rebuild
 * them. Activate and Reset redraw the mode after the base work. A mode click updates the core,
 * redraws, notifies listeners, and logs usage only outside the default state.
 */
namespace ClashDetection.ResultsPanel
{
	public class TagsFilterController : BaseClashResultListFilterController<string, TagsCoreFilter, TagsFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Tags;

		
		
		public TagsFilterController(TagsCoreFilter coreFilter, TagsFilterPresenter presenter) : base(coreFilter, presenter)
		{
			aux.Singleton<Markers2>.Instance.OnTagsChanged += Markers_OnTagsChanged;

			presenter.OnModeClicked += Presenter_OnModeClicked;
		}
		
		private void Markers_OnTagsChanged()
		{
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
