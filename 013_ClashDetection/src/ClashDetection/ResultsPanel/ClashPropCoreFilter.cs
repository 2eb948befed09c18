/*
 * Base for list filters whose selection is a set of values and whose per-clash match test each
 * subclass supplies. ProcessFilter marks clash results as filtered according to Scope and Mode. In
 * Groups scope a whole group is judged by whether any child matches. In Subclashes scope each
 * child is judged, and the group is marked once no child survives. The selection, scope and mode
 * are shared state read by ProcessFilter and restored by Reset.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;

namespace ClashDetection.ResultsPanel
{
    public abstract class ClashPropCoreFilter<T> : IListModedCoreFilter<T>, IScopedCoreFilter, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;


        private const ListFilterMode defaultMode = ListFilterMode.Any;


        public ClashResultFilterScope Scope { get; private set; } = defaultScope;


        public ListFilterMode Mode { get; private set; } = defaultMode;


        /// <summary>
        /// Empty by default. With an empty selection nothing matches, so Any-type modes filter
        /// every clash out while NoneOf keeps them all.
        /// </summary>
        protected HashSet<T> selectedDatas = new HashSet<T>();


        public abstract IEnumerable<T> GetAllDatas();


        public bool IsDefaultState => !selectedDatas.Any();


        public IEnumerable<T> GetSelectedDatas() => selectedDatas;


        public void SetScope(ClashResultFilterScope scope) => Scope = scope;


        public void SetMode(ListFilterMode mode) => Mode = mode;


        public void SetSelection(IEnumerable<T> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedDatas.Add(item);
                }
                else
                {
                    selectedDatas.Remove(item);
                }
            }
        }


        /// <summary>
        /// Only ever sets the filtered flag to true, never back to false, so it can only narrow
        /// what earlier filters left visible.
        /// </summary>
        public void ProcessFilter(IClashData clashData)
        {
            if (clashData is IClashGroupData clashGroupData)
            {
                var singleClasses = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);

                //filter sub clashes first
                if (Scope == ClashResultFilterScope.Groups)
                {
                    // A group with no children matches nothing here, so it is filtered out in
                    // every mode except NoneOf.
                    bool isMatchSelection = singleClasses.Any(x => CheckIsMatchSelection(x));

                    bool isNeedFilterOut = CheckIsNeedFilterOut(isMatchSelection);
                    if (isNeedFilterOut)
                    {
                        clashGroupData.SetIsFiltered(true);   
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    bool hasNonFilteredData = false;
                    foreach (var singleClass in singleClasses)
                    {
                        var isMatchSelection = CheckIsMatchSelection(singleClass);

                        var isNeedFilterOut = CheckIsNeedFilterOut(isMatchSelection);

                        if (isNeedFilterOut)
                        {
                            singleClass.SetIsFiltered(true);
                        }
                        else
                        {
                            hasNonFilteredData = true;
                        }
                    }

                    // Also holds for a group with no children, so such a group is filtered even
                    // though no subclash was tested.
                    if (hasNonFilteredData == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
            }
            else if (clashData is ClashDetectionDataWrapper singleClash)
            {
                bool isMatchSelection = CheckIsMatchSelection(singleClash);
                var isNeedFilterOut = CheckIsNeedFilterOut(isMatchSelection);

                if (isNeedFilterOut)
                {
                    singleClash.SetIsFiltered(true);  
                }
            }
        }

        private bool CheckIsNeedFilterOut(bool isMatchSelection)
        {
            // NoneOf drops clashes that match; every other mode, All included, drops those that do
            // not, so any difference for All must come from CheckIsMatchSelection.
            var isNeedFilterOut = Mode == ListFilterMode.NoneOf ? isMatchSelection : !isMatchSelection;

            return isNeedFilterOut;
        }

        protected abstract bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash);


        public bool ClearSelection()
        {
            var hasChanged = selectedDatas.Any();
            selectedDatas.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // The non-short-circuit | makes ClearSelection run even when another term is already
            // true; e.g. an empty selection with Scope set to Groups still yields true and resets
            // the scope.
            var hasChanged = ClearSelection()
                             | (Scope != defaultScope)
                             | (Mode != defaultMode);

            Scope = defaultScope;
            Mode = defaultMode;
            return hasChanged;
        }
    }
}
