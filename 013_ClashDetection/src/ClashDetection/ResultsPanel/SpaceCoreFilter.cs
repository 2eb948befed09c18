/*
 * Filters clashes by space, listing the scene's spaces as room data and matching a clash when a
 * selected entry's name equals its space caption; without a scene builder the list is empty.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class SpaceCoreFilter : ClashPropCoreFilter<SceneBuilder.RoomData>
    {
        public override IEnumerable<SceneBuilder.RoomData> GetAllDatas()
        {
            return SceneBuilder.Instance != null ? SceneBuilder.Instance.Spaces : new List<SceneBuilder.RoomData>();
        }

        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            string spaceName = singleClash.SpaceCaption;
            return selectedDatas.Any(x => x.Name == spaceName);
        }
    }
}
