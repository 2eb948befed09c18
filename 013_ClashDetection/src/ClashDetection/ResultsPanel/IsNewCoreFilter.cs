/*
 * Filters clash results by their IsNew flag: selecting true keeps new clashes, false keeps the
 * rest, and both keeps all. Only single clashes are tested, so groups are always judged through
 * their children. In Groups scope a group is marked filtered when no child passes, and the
 * children are left unmarked. In Subclashes scope each failing child is marked, and the group
 * follows once none passes. Unexpected scopes and result types log an error without marking
 * anything.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;

namespace ClashDetection.ResultsPanel
{
    public class IsNewCoreFilter : IListCoreFilter<bool>, IScopedCoreFilter, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;


        /// <summary>
        /// Empty by default; then no clash passes and every processed result is marked filtered.
        /// </summary>
        private HashSet<bool> selectedStates = new HashSet<bool>();


        public ClashResultFilterScope Scope { get; private set; } = defaultScope;


        public bool IsDefaultState => !selectedStates.Any();


        public IEnumerable<bool> GetAllDatas()
        {
            yield return true;
            yield return false;
        }


        public IEnumerable<bool> GetSelectedDatas() => selectedStates;


        public void SetScope(ClashResultFilterScope scope) => Scope = scope;


        public void SetSelection(IEnumerable<bool> items, bool state)
        {
            foreach (bool item in items)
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
                //filter sub clashes first
                var singleClasses = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);

                if (Scope == ClashResultFilterScope.Groups)
                {
                    // Example with selection {true}: two children with IsNew false give no passing
                    // child, so the group is marked; one child with IsNew true would keep it.
                    var hasNonFilteredData = singleClasses.Any(x => CheckIsNeedFilterOut(x) == false);

                    if (hasNonFilteredData == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    bool hasNonFilteredData = false;
                    foreach (var singleClass in singleClasses)
                    {
                        bool isNeedFilterOut = CheckIsNeedFilterOut(singleClass);

                        if (isNeedFilterOut)
                        {
                            singleClass.SetIsFiltered(true);
                        }
                        else
                        {
                            hasNonFilteredData = true;
                        }
                    }

                    // A group with no children also ends up here and is marked filtered.
                    if (hasNonFilteredData == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogErrorFormat("Cannot process New core filter - weird scope {0}", Scope);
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
                UnityEngine.Debug.LogErrorFormat("Cannot process New core filter - weird clash data {0}", clashData.Name);
            }
        }


        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper clashData)
        {
            // The clash survives only if its IsNew value is in the selection.
            return !selectedStates.Contains(clashData.IsNew);
        }


        public bool ClearSelection()
        {
            var hasChanged = selectedStates.Any();
            selectedStates.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // The | operator evaluates both operands, so the selection is cleared even when the
            // scope differs.
            var hasChanged = ClearSelection()
                             | (Scope != defaultScope);

            Scope = defaultScope;
            return hasChanged;
        }
    }
}
