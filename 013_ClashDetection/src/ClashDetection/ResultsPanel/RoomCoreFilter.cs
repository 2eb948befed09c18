/*
 * Filters clashes by room, listing the scene's rooms and matching a clash when any selected room's
 * name equals its room caption; with no scene builder the list is empty.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class RoomCoreFilter : ClashPropCoreFilter<SceneBuilder.RoomData>
    {
        public override IEnumerable<SceneBuilder.RoomData> GetAllDatas()
        {
            return SceneBuilder.Instance != null ? SceneBuilder.Instance.Rooms : new List<SceneBuilder.RoomData>();
        }

        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            string spaceName = singleClash.RoomCaption;
            return selectedDatas.Any(x => x.Name == spaceName);
        }
    }
}
