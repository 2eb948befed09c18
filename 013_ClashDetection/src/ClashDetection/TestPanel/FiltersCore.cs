/*
 * Holds the core search and label filters and marks which clash tests they hide. ProcessFilter
 * clears every isFiltered flag, then runs each non-default filter on each test, search first and
 * labels second, and stops for a test as soon as it is hidden.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.TestPanel
{
    public class FiltersCore
    {
        public bool HasAnyFilterActive => allFilters.Any(x => !x.IsDefaultState);

        public SearchCoreFilter SearchFilter = new SearchCoreFilter();
        public LabelsCoreFilter LabelsFilter = new LabelsCoreFilter();

        private List<ISimpleCoreFilter> allFilters = new List<ISimpleCoreFilter>();

        public FiltersCore()
        {
            allFilters.Add(SearchFilter);
            allFilters.Add(LabelsFilter);
        }

        public void ProcessFilter(List<ClashTestDataWrapper> clashTests)
        {
            // Clearing first is required because LabelsCoreFilter only ever sets isFiltered to
            // true. Without it, a test hidden in an earlier pass would stay hidden.
            ClearFilteredState(clashTests);

            foreach (var clashTest in clashTests)
            {
                foreach (var filter in allFilters)
                {
                    if (filter.IsDefaultState)
                        continue;

                    filter.ProcessFilter(clashTest);
                    // Stops at the first filter that hides the test, so a later filter cannot
                    // overwrite that result.
                    if (clashTest.isFiltered)
                        break;
                }
            }
        }

        private void ClearFilteredState(List<ClashTestDataWrapper> clashTests)
        {
            foreach (var clashTest in clashTests)
            {
                clashTest.isFiltered = false;
            }
        }

        /// <summary>
        /// Resets every core filter and ignores whether each one changed.
        /// </summary>
        public void ResetAllFilters()
        {
            foreach (var item in this.allFilters)
            {
                item.Reset();
            }
        }
    }
}
