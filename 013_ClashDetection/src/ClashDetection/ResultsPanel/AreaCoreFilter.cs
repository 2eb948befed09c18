/*
 * Filters clashes by area: the selectable items are the scene's areas, or an empty list when no
 * scene builder exists, and a clash matches when its area caption equals the name of a selected
 * area.
 */
using System.Collections.Generic;
using System.Linq;


namespace ClashDetection.ResultsPanel
{
	public class AreaCoreFilter : ClashPropCoreFilter<SceneBuilder.RoomData>
	{
		public override IEnumerable<SceneBuilder.RoomData> GetAllDatas()
		{
			if (SceneBuilder.Instance == null)
				return new List<SceneBuilder.RoomData>();

			return SceneBuilder.Instance.Areas;
		}

		protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
		{
			string spaceName = singleClash.AreaCaption;
			return selectedDatas.Any(x => x.Name == spaceName);
		}
	}
}
