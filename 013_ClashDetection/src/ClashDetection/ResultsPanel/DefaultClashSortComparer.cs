/*
 * Fallback ordering for clash rows: new rows first, then ascending Number. NewComparer compares
 * clash2 to clash1 so that true sorts before false.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel
{
    public class DefaultClashSortComparer : IComparer<ClashBase>
    {
        public int Compare(ClashBase clash1, ClashBase clash2)
        {
            var result = NewComparer(clash1, clash2);
            if (result == 0)
            {
                // Number only breaks ties between rows that have the same IsNew flag.
                result = NumberComparer(clash1, clash2);
            }
            return result;
        }
        int NewComparer(ClashBase clash1, ClashBase clash2)
        {
            return clash2.IsNew.CompareTo(clash1.IsNew);
        }
        int NumberComparer(ClashBase clash1, ClashBase clash2)
        {
            return clash1.Number.CompareTo(clash2.Number);
        }
    }    
}
