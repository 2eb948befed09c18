/*
 * Area filter over RoomData, with scope, mode and usage statistics handled by
 * ClashPropFilterController, plus a reload for when scene-based data changes.
 */
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
    public class AreaFilterController : ClashPropFilterController<RoomData, AreaCoreFilter, AreaFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Area;

        public AreaFilterController(AreaCoreFilter coreFilter, AreaFilterPresenter presenter) : base(
            coreFilter, presenter)
        {
        }

        public void TryRefreshSceneBasedData()
        {
            // Only an active filter pushes the core's current items and selection to its
            // presenter; an inactive one is left untouched.
            if (isActive)
            {
                presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
            }
        }
    }
}
