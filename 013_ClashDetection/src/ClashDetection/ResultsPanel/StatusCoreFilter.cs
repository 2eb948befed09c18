/*
 * Filters clash results by their aggregate status, holding a set of selected statuses and a mode.
 * ProcessFilter derives one status per clash through the data helper, and when the clash fails the
 * filter it marks the clash and, for a group, every child as filtered; it never clears the flag.
 * ClearSelection and Reset report whether anything changed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.ResultsPanel
{
    public class StatusCoreFilter : IListCoreFilter<eAggregateStatus>, ISimpleCoreFilter
    {
        private const ListFilterMode defaultMode = ListFilterMode.Any;
        
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;
        private HashSet<eAggregateStatus> selectedStates = new HashSet<eAggregateStatus>();

        /// <summary>
        /// Depends only on the selection, so a changed mode with nothing selected still reads as
        /// default.
        /// </summary>
        public bool IsDefaultState
        {
            get
            {
                return selectedStates.Any() == false;
            }
        }

        public IEnumerable<eAggregateStatus> GetAllDatas()
        {
            // Every enum value is offered, whether or not any clash has it.
            return aux.EnumUtil.GetValues<eAggregateStatus>();
        }

        public IEnumerable<eAggregateStatus> GetSelectedDatas()
        {
            return selectedStates;
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<eAggregateStatus> items, bool state)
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
            eAggregateStatus status = ClashDetectionDataHelper.GetAggregateStatus(clashData);
            
            // for non-matching filters, we "filter out" instead
            bool matchesState = selectedStates.Contains(status);
            // Any drops clashes whose status is not selected, NoneOf drops those whose status is,
            // and other modes drop none. An empty selection in Any mode therefore drops every
            // clash.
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
            // ClearSelection is the left operand so it always runs; wasModified is true if the
            // selection was non-empty or the mode differed from Any.
            bool wasModified = ClearSelection() || (Mode != defaultMode);
            Mode = defaultMode;
            return wasModified;
        }
    }
}
