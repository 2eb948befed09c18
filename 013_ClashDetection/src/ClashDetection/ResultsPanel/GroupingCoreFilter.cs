/*
 * Filters clash results by whether they are groups: selecting true keeps groups, selecting false
 * keeps single clashes, and selecting both keeps everything. There is no scope, so the test runs
 * on whatever result is passed. A result whose IsGroup value is not selected is marked filtered
 * together with its subclashes.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;

namespace ClashDetection.ResultsPanel
{
    public class GroupingCoreFilter : IListCoreFilter<bool>, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private HashSet<bool> selectedStates = new HashSet<bool>();

		
        public bool IsDefaultState => !selectedStates.Any();


        public IEnumerable<bool> GetAllDatas()
        {
            yield return true;
            yield return false;
        }


        public IEnumerable<bool> GetSelectedDatas() => selectedStates;


        public void SetSelection(IEnumerable<bool> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedStates.Add(item);
                }
                else
                {
                    selectedStates.Remove(item);
                }
            }
        }


        public void ProcessFilter(IClashData clashData)
        {
            bool byIsGroup = clashData.IsGroup;

            // With an empty selection every result fails this test and is marked filtered.
            if (!selectedStates.Contains(byIsGroup))
            {
                clashData.SetIsFiltered(true);

                //if a group has been filtered, filter the subclashes
                var subclashes = ClashDetectionDataHelper.TryGetSubclashes(clashData);

                if (subclashes != null)
                {
                    foreach (var subclash in subclashes)
                    {
                        subclash.SetIsFiltered(true);
                    }
                }
            }
        }


        public bool ClearSelection()
        {
            var hasChanged = selectedStates.Any();
            selectedStates.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // There is no scope or mode to restore, so clearing the selection is the whole reset.
            return ClearSelection();
        }
    }
}
