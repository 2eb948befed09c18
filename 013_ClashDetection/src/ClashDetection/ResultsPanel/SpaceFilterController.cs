/*
 * Space filter over clash properties that shares RoomData items with the room filter.
 * TryRefreshSceneBasedData redraws the presenter from the core's lists only while isActive is set.
 */
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
	public class SpaceFilterController : ClashPropFilterController<RoomData, SpaceCoreFilter, SpaceFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Space;



		public SpaceFilterController(SpaceCoreFilter coreFilter, SpaceFilterPresenter presenter) : base(coreFilter, presenter)
		{
		}
		
		
		public void TryRefreshSceneBasedData()
		{
			//to save time (not worth processing if filter is not active)
			if (isActive)
			{
				presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
			}
		}
	}
}
