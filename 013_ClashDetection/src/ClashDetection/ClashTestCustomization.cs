/*
 * Builds the two lists of set references for the two sides of a clash test, either by resolving
 * marker search sets or by taking ready lists.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection
{
    using Marker = vim.Marker;
    public struct ClashTestCustomization
    {
        public List<SetRef> SetsA;
        public List<SetRef> SetsB;
        
        public ClashTestCustomization(List<MarkerSearchSet> setsA, List<MarkerSearchSet> setsB)
        {
            SetsA = new List<SetRef>();
            SetsB = new List<SetRef>();
            // Each side is resolved on its own, and a set whose lookup returns null is dropped, so
            // SetsA can end up shorter than setsA.
            FillSetRefsListWithSets(SetsA, setsA);
            FillSetRefsListWithSets(SetsB, setsB);            
        }
        
        public ClashTestCustomization(List<SetRef> setsA, List<SetRef> setsB)
        {
            // The caller's list objects are stored here, not copies, so later changes to those
            // lists show up in this struct.
            SetsA = setsA;
            SetsB = setsB;            
        }

        private void FillSetRefsListWithSets(List<SetRef> setRefs, List<MarkerSearchSet> sets)
        {
            foreach (var markerSearchSet in sets)
            {
                var setRef = Marker.api.SearchSets.GetSetRef(markerSearchSet);
                if (setRef != null)
                    setRefs.Add(setRef);
            }
        }
    }
}
