/*
 * Feeds the level filter a single level-model entity taken from the current clash test and keeps
 * the presenter's level count and item lists in step with the core filter. A test with a custom
 * level model supplies its own entity. Otherwise the visual-tab model's level is used, falling
 * back to the default EntityID when that model instance is absent. ResetData refreshes with
 * EntityID.Empty, and every refresh redraws the count before the items.
 */
using ClashDetection.TestPanel;
using project.settings;
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
	public class LevelFilterController : ClashPropFilterController<LevelMem, LevelCoreFilter, LevelFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Level;


		public LevelFilterController(LevelCoreFilter coreFilter, LevelFilterPresenter presenter) : base(coreFilter, presenter)
		{
		}
		
		public void RefreshDataByCurrentTest(ClashTestDataWrapper clashTest)
		{
			ralveto.Project.Props5.EntityID levelEntityId;
			if (ClashTestHelper.IsCustomLevelModel(clashTest))
			{
				levelEntityId = clashTest.Data.Revision.Customization.LevelModel.LinkIdNamed.Value.EntityId;
			}
			else
			{
				var visualTabModelImpl = project.settings.VisualTabModelImpl.Instance;
				levelEntityId = visualTabModelImpl?.Level.LinkIdNamed.EntityId ?? default;
			}
			
			coreFilter.RefreshAllDatas(levelEntityId);
			presenter.RefreshAllLevelsCount(coreFilter.AllLevelsCount);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
		
		public void ResetData()
		{
			coreFilter.RefreshAllDatas(ralveto.Project.Props5.EntityID.Empty);
			presenter.RefreshAllLevelsCount(coreFilter.AllLevelsCount);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
	}
}
