/*
 * Filters clash results by clashing state, keeping only those whose eClashState is in the selected
 * set. In Groups scope a group is judged by its own ClashingState. In Subclashes scope each child
 * is judged, and the group is marked filtered once none of its children survives. An unexpected
 * scope, or a result that is neither a group nor a ClashDetectionDataWrapper, only logs an error
 * and leaves the data unmarked.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;

namespace ClashDetection.ResultsPanel
{
    public class ClashingStateCoreFilter : IListCoreFilter<eClashState>, IScopedCoreFilter, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;

		
        public ClashResultFilterScope Scope { get; private set; } = defaultScope;


        /// <summary>
        /// Empty by default, in which case CheckIsNeedFilterOut is true for every state and every
        /// processed result is marked filtered.
        /// </summary>
        private HashSet<eClashState> selectedStates = new HashSet<eClashState>();


        public bool IsDefaultState => !selectedStates.Any();


        /// <summary>
        /// Every value of the enum is offered, so the list of choices never needs refreshing.
        /// </summary>
        public IEnumerable<eClashState> GetAllDatas()
        {
            var allSelectedStates = aux.EnumUtil.GetValues<eClashState>();
            return allSelectedStates;
        }


        public IEnumerable<eClashState> GetSelectedDatas() => selectedStates;


        public void SetScope(ClashResultFilterScope scope) => Scope = scope;


        public void SetSelection(IEnumerable<eClashState> items, bool state)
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
            if (clashData is IClashGroupData clashGroupData)
            {
                // Groups scope leaves the children's flags untouched and marks only the group.
                if (Scope == ClashResultFilterScope.Groups)
                {
                    var isNeedFilterOut = CheckIsNeedFilterOut(clashGroupData);

                    if (isNeedFilterOut)
                    {
                        clashGroupData.SetIsFiltered(true);   
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    //filter sub clashes first
                    var singleClasses = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);

                    bool hasNonFilteredData = false;
                    foreach (var singleClass in singleClasses)
                    {
                        var isNeedFilterOut = CheckIsNeedFilterOut(singleClass);

                        if (isNeedFilterOut)
                        {
                            singleClass.SetIsFiltered(true);
                        }
                        else
                        {
                            hasNonFilteredData = true;
                        }
                    }

                    // Stays false when the group has no children, so an empty group is marked
                    // filtered too.
                    if (hasNonFilteredData == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogErrorFormat("Cannot process Clashing core filter - weird scope {0}", Scope);
                }
            }
            else if (clashData is ClashDetectionDataWrapper singleClash)
            {
                var isNeedFilterOut = CheckIsNeedFilterOut(singleClash);

                if (isNeedFilterOut)
                {
                    singleClash.SetIsFiltered(true);   
                }
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Cannot process Clashing core filter - weird clash data {0}", clashData.Name);
            }
        }


        private bool CheckIsNeedFilterOut(IClashData clashData)
        {
            // Serves both groups and single clashes because it only reads ClashingState from
            // IClashData.
            return !selectedStates.Contains(clashData.ClashingState);
        }


        public bool ClearSelection()
        {
            var hasChanged = selectedStates.Any();
            selectedStates.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // The | operator, not ||, always evaluates ClearSelection, so the selection is emptied
            // even when the scope alone already differs from the default.
            var hasChanged = ClearSelection()
                             | (Scope != defaultScope);

            Scope = defaultScope;
            return hasChanged;
        }
    }
}
