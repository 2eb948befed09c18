/*
 * Pairs a localization key with the SortingType it selects. Both are fixed when the wrapper is
 * constructed.
 */
using vim;

namespace issue.sorting
{
    public class SortingTypeWrapper
    {
        public string localizationKey { get; private set; }
        
        public SortingType sortingType { get; private set; }
        
        public SortingTypeWrapper(string localizationKey, SortingType sortingType)
        {            
            this.localizationKey = localizationKey;
            this.sortingType = sortingType;
        }
    } 
}
