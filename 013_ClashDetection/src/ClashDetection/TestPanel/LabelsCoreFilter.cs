/*
 * Keeps the selected labels and a match mode, and hides clash tests whose tags fail that mode. The
 * available labels come from ClashTestsManager, the selection and mode are changed through
 * SetSelection and SetMode, and ProcessFilter only ever marks a test hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static vim.Marker;

namespace ClashDetection.TestPanel
{
    using Marker = vim.Marker;
    public class LabelsCoreFilter : IListCoreFilter<string>, ISimpleCoreFilter
    {
        private const ListFilterMode defaultMode = ListFilterMode.Any;

        /// <summary>
        /// Depends only on the selection. A changed mode with nothing selected still counts as
        /// default, so FiltersCore skips this filter.
        /// </summary>
        public bool IsDefaultState => !selectedIds.Any();

        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

        /// <summary>
        /// As a HashSet, selecting the same label twice has no effect.
        /// </summary>
        private HashSet<string> selectedIds = new HashSet<string>();

        public IEnumerable<string> GetAllDatas()
        {
            return ClashTestsManager.Instance.Labels;
        }

        public IEnumerable<string> GetSelectedDatas()
        {
            return selectedIds;
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<string> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedIds.Add(item);
                }
                else
                {
                    selectedIds.Remove(item);
                }
            }
        }

        public void ProcessFilter(ClashTestDataWrapper clashTest)
        {
            var labelsInClash = clashTest.Data.Tags;
            bool isFiltered;
            // Example with selected {A, B} and tags {A}: All hides the test because B is missing,
            // Any keeps it, and NoneOf hides it because A is present.
            if (Mode == ListFilterMode.All)
            {
                // A test with null tags is hidden in All and Any but kept in NoneOf.
                isFiltered = labelsInClash == null || selectedIds.Any(x => !labelsInClash.Contains(x));
            }
            else if (Mode == ListFilterMode.Any)
            {
                isFiltered = labelsInClash == null || selectedIds.All(x => !labelsInClash.Contains(x));
            }
            else if (Mode == ListFilterMode.NoneOf)
            {
                isFiltered = labelsInClash != null && selectedIds.Any(x => labelsInClash.Contains(x));
            }
            else
            {
                isFiltered = false;
            }

            // This only sets the flag and never clears it; FiltersCore resets the flags before
            // each pass.
            if (isFiltered)
            {
                clashTest.isFiltered = true;
            }
        }

        public bool ClearSelection()
        {
            var wasSelection = selectedIds.Any();
            selectedIds.Clear();
            return wasSelection;
        }

        /// <summary>
        /// Returns true when a selection was cleared or the mode was not Any. The non-short-circuit
        /// | evaluates both sides before the mode is restored.
        /// </summary>
        public bool Reset()
        {
            var result = ClearSelection() | (Mode != ListFilterMode.Any);
            Mode = defaultMode;
            return result;
        }
    }
}
