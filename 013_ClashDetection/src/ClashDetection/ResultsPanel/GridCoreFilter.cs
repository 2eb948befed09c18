/*
 * Filters clash results by the grid lines near each clash. RefreshAllDatas builds the offered grid
 * lines from SceneBuilder for the given models and carries the previous selection over by name;
 * the selection is keyed by grid name throughout. ProcessFilter calls CheckIsNeedFilterOut for
 * each single clash. That method tests the clash's closest grid pair and its grid pairs in
 * proximity through CheckGridPairMatchesFilter. Scope decides whether groups are judged as a whole
 * or child by child.
 */
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;
using vim;
using static ralveto.Project.Props5;
using UnityEngine;


namespace ClashDetection.ResultsPanel
{

    public class GridCoreFilter : IListCoreFilter<SceneBuilder.GridMem>, IScopedCoreFilter, ISimpleCoreFilter
    {
        //--- Protected Methods and Variables -----------------------------------------------------

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;


        public bool IsDefaultState => !selectedGridLines.Any();


        /// <summary>
        /// Distinct by name: RefreshAllDatas keeps only the first grid line met for each name.
        /// </summary>
        private List<SceneBuilder.GridMem> allGridLines = new List<SceneBuilder.GridMem>();


        /// <summary>
        /// Keyed by grid name, so selecting two GridMem values with the same name keeps only the
        /// last one. Grid pairs are matched against these keys.
        /// </summary>
        private Dictionary<string, SceneBuilder.GridMem> selectedGridLines = new Dictionary<string, SceneBuilder.GridMem>();


        public ClashResultFilterScope Scope { get; private set; } = defaultScope;


        public IEnumerable<SceneBuilder.GridMem> GetAllDatas() => allGridLines;


        public IEnumerable<SceneBuilder.GridMem> GetSelectedDatas() => selectedGridLines.Values;


        public void RefreshAllDatas(List<EntityID> gridModelsIds)
        {
            allGridLines.Clear();
            if (SceneBuilder.Instance != null && gridModelsIds != null)
            {
                // Names are saved before clearing so that grid lines still present after the
                // refresh stay selected. The value is null when nothing was selected, which skips
                // the lookups.
                var keepSelectionNames = IsDefaultState ? null : new HashSet<string>(selectedGridLines.Keys);
                selectedGridLines.Clear();

                var addedNames = new HashSet<string>();
                foreach (var gridModelsId in gridModelsIds)
                {
                    if (SceneBuilder.Instance.LinkToGridsMap.TryGetValue(gridModelsId, out var gridLines))
                    {
                        foreach (var singleGridLine in gridLines)
                        {
                            var name = singleGridLine.name;
                            // Grid models may share grid names; the first occurrence wins, both
                            // for the list and for the restored selection.
                            if (!addedNames.Contains(name))
                            {
                                addedNames.Add(name);
                                allGridLines.Add(singleGridLine);

                                if (keepSelectionNames != null && keepSelectionNames.Contains(name))
                                {
                                    selectedGridLines[name] = singleGridLine;
                                }
                            }
                        }   
                    }
                }
            }
            else
            {
                // With no SceneBuilder or no model ids, both the list and the selection end up
                // empty.
                selectedGridLines.Clear();
            }
        }


        public void SetScope(ClashResultFilterScope scope) => Scope = scope;


        public void SetSelection(IEnumerable<SceneBuilder.GridMem> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedGridLines[item.name] = item;
                }
                else
                {
                    selectedGridLines.Remove(item.name);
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
                    // In Groups scope the children keep their own flags. The group is marked only
                    // when not a single child passes, which includes a group with no children.
                    var hasNonFilteredSubClash = singleClasses.Any(x => CheckIsNeedFilterOut(x) == false);

                    if (hasNonFilteredSubClash == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    var hasNonFilteredSubClash = false;
                    foreach (var singleClass in singleClasses)
                    {
                        bool isNeedFilterOut = CheckIsNeedFilterOut(singleClass);

                        if (isNeedFilterOut)
                        {
                            singleClass.SetIsFiltered(true);
                        }
                        else
                        {
                            hasNonFilteredSubClash = true;
                        }
                    }

                    if (hasNonFilteredSubClash == false)
                    {
                        clashGroupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogErrorFormat("Cannot process grid core filter - weird scope {0}", Scope);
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
                UnityEngine.Debug.LogErrorFormat("Cannot process grid core filter - weird clash data {0}", clashData.Name);
            }
        }

        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper singleClash)
        {
            // The matching mode comes from the selection. If every selected line gives the same
            // IsGridXLine result, a pair matches when either of its lines is selected (Any). If
            // the selection mixes both kinds, both lines must be selected (All). Example: A and B
            // selected as the same kind keeps a clash near pair (A,3); A and 3 selected as mixed
            // kinds keeps pair (A,3) but not (A,4). An empty selection stays on Any, matches no
            // pair, and filters every clash out.
            var gridPairsFilterMode = ListFilterMode.Any;

            if (selectedGridLines.Count > 0)
            {
                var isXLine = ClashDetectionDataHelper.IsGridXLine(selectedGridLines.First().Value);

                bool allGridsAreSameXOrY = true;
                foreach (var selection in selectedGridLines.Values)
                {
                    if (ClashDetectionDataHelper.IsGridXLine(selection) != isXLine)
                    {
                        allGridsAreSameXOrY = false;
                        break;
                    }
                }

                gridPairsFilterMode = allGridsAreSameXOrY ? ListFilterMode.Any : ListFilterMode.All;
            }

            // A missing closest grid counts as no match rather than an error. The clash survives
            // if this pair, or any pair in proximity, matches.
            var closestGrid = singleClash.ClosestGrid?.GridPair;

            var hasNonFilteredClosestGrid = closestGrid.HasValue && CheckGridPairMatchesFilter(closestGrid.Value, gridPairsFilterMode);
            
            if (hasNonFilteredClosestGrid)
            {
                return false;
            }

            var gridsInProximity = singleClash.GridsInProximity;
            // A null proximity list likewise counts as no match.
            var hasNonFilteredGridInProximity = gridsInProximity != null && gridsInProximity.Any(x => CheckGridPairMatchesFilter(x, gridPairsFilterMode));

            if (hasNonFilteredGridInProximity)
            {
                return false;
            }

            return true;
        }


        private bool CheckGridPairMatchesFilter(SGridPair gridPair, ListFilterMode mode)
        {
            bool result;
            
            // The pair's two items are looked up as grid names among the selection keys.
            bool byGridOne = selectedGridLines.ContainsKey(gridPair.ItemA);
            bool byGridTwo = selectedGridLines.ContainsKey(gridPair.ItemB);

            if (mode == ListFilterMode.NoneOf)
            {
                result = !byGridOne && !byGridTwo;
            }
            else if (mode == ListFilterMode.Any)
            {
                result = byGridOne || byGridTwo;
            }
            else if (mode == ListFilterMode.All)
            {
                result = byGridOne && byGridTwo;
            }        
            else
            {
                // An unknown mode logs an error and counts as no match, so the pair cannot keep a
                // clash.
                Debug.LogErrorFormat("Cannot properly filter - unknown mode {0}", mode);
                result = false;
            }

            return result;
        }


        public bool ClearSelection()
        {
            var hasChanged = selectedGridLines.Any();
            selectedGridLines.Clear();
            return hasChanged;
        }


        public bool Reset()
        {
            // The | operator, not ||, ensures the selection is always cleared, even when the scope
            // check alone already decides the result.
            var hasChanged = ClearSelection()
                             | (Scope != defaultScope);

            Scope = defaultScope;

            return hasChanged;
        }
    }
}
