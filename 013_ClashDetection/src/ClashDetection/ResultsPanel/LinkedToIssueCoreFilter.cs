/*
 * Filters clash results by whether they have a marker: a MarkerState other than NotExist counts as
 * linked, and the result is kept only when that value is selected. There is no scope. A failing
 * group is marked filtered along with all of its children.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;

namespace ClashDetection.ResultsPanel
{
    public class LinkedToIssueCoreFilter : IListCoreFilter<bool>, ISimpleCoreFilter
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
            bool byIsPushpinAvailable = clashData.MarkerState != eMarkerState.NotExist;

            // An empty selection makes every result fail and be marked filtered.
            if (!selectedStates.Contains(byIsPushpinAvailable))
            {
                clashData.SetIsFiltered(true);

                //if a group has been filtered, filter the subclashes
                if (clashData is IClashGroupData clashGroupData)
                {
                    // Children are marked straight from Children, so each subclash of a dropped
                    // group is hidden whatever its own marker state.
                    foreach (var subclash in clashGroupData.Children)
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
            // There is no scope, so clearing the selection is the whole reset.
            return ClearSelection();
        }
    }
}
