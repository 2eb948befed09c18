/*
 * Room filter over clash properties. TryRefreshSceneBasedData redraws the presenter from the core
 * filter's lists only while isActive is set, and an inactive filter's list is left as it was.
 */
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
	public class RoomFilterController : ClashPropFilterController<RoomData, RoomCoreFilter, RoomFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Room;



		public RoomFilterController(RoomCoreFilter coreFilter, RoomFilterPresenter presenter) : base(coreFilter, presenter)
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
