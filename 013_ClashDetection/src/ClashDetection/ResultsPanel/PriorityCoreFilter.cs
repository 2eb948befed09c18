/*
 * Filters clash results by the priority of their target marker, keeping a set of selected
 * priorities and a mode. ProcessFilter only ever marks a clash, and for a group every child, as
 * filtered; it never clears the flag, so it combines with other filters that mark the same data.
 * ClearSelection and Reset report whether anything changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace ClashDetection.ResultsPanel
{
    using Marker = vim.Marker;
    public class PriorityCoreFilter : IListCoreFilter<Marker.PriorityEnum>, ISimpleCoreFilter
    {
        private const ListFilterMode defaultMode = ListFilterMode.Any;
        
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;
        private HashSet<Marker.PriorityEnum> selectedStates = new HashSet<Marker.PriorityEnum>();

        /// <summary>
        /// Only the selection decides this, so a NoneOf mode with nothing selected still counts as
        /// default.
        /// </summary>
        public bool IsDefaultState
        {
            get
            {
                return selectedStates.Any() == false;
            }
        }

        
        public IEnumerable<Marker.PriorityEnum> GetAllDatas()
        {
            return aux.EnumUtil.GetValues<Marker.PriorityEnum>();
        }

        public IEnumerable<Marker.PriorityEnum> GetSelectedDatas()
        {
            // Returns the live set itself, so later SetSelection calls change what the caller
            // sees.
            return selectedStates;
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<Marker.PriorityEnum> items, bool state)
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
            var priority = clashData.TargetMarker?.Priority;
            
            // for non-matching filters, we "filter out" instead
            bool matchesState = priority != null && selectedStates.Contains(priority.Value);
            // A clash with no target marker never matches, so Any mode drops it and NoneOf keeps
            // it; modes other than Any and NoneOf leave every clash unfiltered. With an empty
            // selection, Any filters out every clash.
            bool shouldFilterOut = false;
            if (Mode == ListFilterMode.Any)
            {
                shouldFilterOut = matchesState == false;
            }
            else if (Mode == ListFilterMode.NoneOf)
            {
                shouldFilterOut = matchesState == true;
            }
            
            // override isFiltered flag
            if (shouldFilterOut)
            {
                clashData.SetIsFiltered(true);
                
                if (clashData is IClashGroupData asGroup)
                {
                    foreach (var child in asGroup.Children)
                    {
                        child.SetIsFiltered(true);
                    }
                }
            }
        }

        public bool ClearSelection()
        {
            bool wasModified = selectedStates.Any();
            selectedStates.Clear();
            return wasModified;
        }

        public bool Reset()
        {
            // ClearSelection sits on the left of || so it always runs; the mode check only adds to
            // the result.
            bool wasModified = ClearSelection() || (Mode != defaultMode);
            Mode = defaultMode;
            return wasModified;
        }
    }
}
