/*
 * Filters clash results by the stamp on their target marker. The selectable list holds the current
 * stamps plus the abbreviations the missing-stamp tracker reports, rebuilt by RefreshAllStamps,
 * while the selection is kept as a set of abbreviations so it survives that rebuild. ProcessFilter
 * only ever marks a clash, and for a group each child, as filtered, and ClearSelection and Reset
 * report whether anything changed.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class StampCoreFilter : IListCoreFilter<StampCoreFilterData>, ISimpleCoreFilter
    {
        private const ListFilterMode defaultMode = ListFilterMode.Any;
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;
        
        /// <summary>
        /// Both singletons are fetched once when the filter is created and reused by every refresh.
        /// </summary>
        private Stamps stampsController = aux.LSingleton<Stamps>.Instance;
        private services.MissingStampTracker missingStampTracker = aux.LSingleton<services.MissingStampTracker>.Instance;

        private List<StampCoreFilterData> allStamps = new List<StampCoreFilterData>(); 
        /// <summary>
        /// Selection is keyed by abbreviation, not by data object, so selected entries keep
        /// matching after allStamps is rebuilt with new objects.
        /// </summary>
        private HashSet<string> selectedAbbrs = new HashSet<string>();

        public bool IsDefaultState
        {
            get
            {
                return selectedAbbrs.Any() == false;
            }
        }
        

        public StampCoreFilter()
        {
            // The list is filled immediately so GetAllDatas has entries before any explicit
            // refresh.
            RefreshAllStamps();
        }
        
        public IEnumerable<StampCoreFilterData> GetAllDatas()
        {
            return allStamps;
        }

        public IEnumerable<StampCoreFilterData> GetSelectedDatas()
        {
            // Selected abbreviations with no entry in allStamps are not returned here, though they
            // still count for IsDefaultState and ProcessFilter.
            return allStamps.Where(x => selectedAbbrs.Contains(x.abbr));
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }
        
        public void SetSelection(IEnumerable<StampCoreFilterData> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedAbbrs.Add(item.abbr);
                }
                else
                {
                    selectedAbbrs.Remove(item.abbr);
                }
            }
        }
        
        public void ProcessFilter(IClashData clashData)
        {
            bool shouldFilterOut;
            // A clash without a stamp target matches none of the stamps, so it is filtered out in
            // every mode but NoneOf, which it passes as in the priority and status filters.
            if (clashData.TargetMarker == null || !StampsHelper.IsStamp(clashData.TargetMarker))
            {
                // if target is not a stamp, it can't be matching the filter of any of the stamps
                shouldFilterOut = Mode != ListFilterMode.NoneOf;
            }
            else
            {
                string abbr = clashData.TargetMarker.StampAbbr;
                bool containsAbbr = selectedAbbrs.Contains(abbr);
                
                // For a stamp target, Any drops clashes whose abbreviation is not selected and
                // NoneOf drops those that are, while any other mode keeps them. Example: with
                // selection {A}, a clash stamped B is dropped in Any and kept in NoneOf.
                if (Mode == ListFilterMode.Any)
                {
                    shouldFilterOut = containsAbbr == false;
                }
                else if (Mode == ListFilterMode.NoneOf)
                {
                    shouldFilterOut = containsAbbr == true;
                }
                else
                {
                    shouldFilterOut = false;
                }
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
        
        public void RefreshAllStamps()
        {
            // Clearing first means repeated calls rebuild the list rather than append to it.
            allStamps.Clear();
            
            List<StampType> stamps = stampsController.GetStamps();
            var missingAbbrs = missingStampTracker.Abbrs;

            foreach (var stamp in stamps)
            {
                // A stamp without a description falls back to its abbreviation as the visible
                // text.
                var stampData = new StampCoreFilterData()
                {
                    abbr = stamp.ABR,
                    color = StampsHelper.GetColorOrDefault(stamp.vimStampData, stamp.vimCategoryData),
                    text = string.IsNullOrEmpty(stamp.desc) ? stamp.ABR : stamp.desc
                };
                
                allStamps.Add(stampData);
            }
            
            // Tracker abbreviations are appended after the known stamps with no color, so they
            // list last and can still be selected or deselected.
            foreach (string abbr in missingAbbrs)
            {
                var stampData = new StampCoreFilterData()
                {
                    abbr = abbr,
                    color = null,
                    text = abbr
                };
                
                allStamps.Add(stampData);
            }
        }
        
        public bool ClearSelection()
        {
            bool wasModified = selectedAbbrs.Any();
            selectedAbbrs.Clear();
            return wasModified;
        }

        public bool Reset()
        {
            // ClearSelection is evaluated first so it always runs before the mode comparison.
            bool wasModified = ClearSelection() || (Mode != defaultMode);
            Mode = defaultMode;
            return wasModified;
        }
    }

}
