/*
 * Level filter built on ClashPropCoreFilter. The offered levels come from SceneBuilder for one
 * levels model, and a clash matches when any selected level's name equals its LevelCaption.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;
using static SceneBuilder;
using vim;
using static ralveto.Project.Props5;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{

    public class LevelCoreFilter : ClashPropCoreFilter<LevelMem>
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private List<LevelMem> allLevels = new List<LevelMem>();


        public int AllLevelsCount => allLevels.Count;


        public override IEnumerable<LevelMem> GetAllDatas() => allLevels;


        public void RefreshAllDatas(EntityID levelsModelId)
        {
            if (SceneBuilder.Instance == null
                || levelsModelId.IsEmpty
                || !SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(levelsModelId, out var levels))
            {
                // No SceneBuilder, an empty model id or an unknown model leaves no levels and no
                // selection.
                allLevels = new List<LevelMem>();
                selectedDatas.Clear();
                return;
            }

            // The selection is carried across refreshes by level name, so a level that remains
            // after the refresh stays selected.
            var keepSelectionNames = new HashSet<string>(selectedDatas.Select(x => x.name));
            selectedDatas.Clear();

            allLevels = new List<LevelMem>(levels);
            // Sorted by elevation, highest first, because y is compared to x.
            allLevels.Sort((x, y) => y.elevation.CompareTo(x.elevation));

            foreach (var level in allLevels)
            {
                if (keepSelectionNames.Contains(level.name))
                {
                    selectedDatas.Add(level);
                }
            }
        }


        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            string levelName = singleClash.LevelCaption;
            var matchingLevel = selectedDatas.Any(x => x.name == levelName);
            return matchingLevel;
        }
    }
}
