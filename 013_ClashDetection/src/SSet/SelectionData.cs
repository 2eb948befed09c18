/*
 * Keeps the selection state of a tree of search-set rows. The tree is rooted in the list passed to
 * the constructor, and each row stores its own IsSelected flag. Select handles plain, Ctrl and
 * Shift clicks, and HandleVerticalArrow handles arrow keys. Both work on the visible rows from
 * GetRecursiveEnumerationAllReqular and remember a pivot row for later range selection. Query
 * methods and bulk operations walk every row through GetEnumerationOfAll. Listeners learn of
 * changes through OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

namespace SSet
{
    public class SelectionData
    {
        public event Action<ChangesSource> OnSelectionChanged;
        public event Action<SearchSetRowPresenter> OnScrollToRowRequested;

        /// <summary>
        /// Select does nothing while this is false; the bulk methods and HandleVerticalArrow ignore
        /// it.
        /// </summary>
        public bool CanSelect;
        public bool AnySelected { get { return GetEnumerationOfAll().Any((s) => s.IsSelected); } }
        /// <summary>
        /// Stops at the second selected row, so it is true only when exactly one row in the whole
        /// tree is selected.
        /// </summary>
        public bool OnlyOneSelected
        {
            get 
            {
                var list = GetEnumerationOfAll();
                bool first = false;
                foreach (var s in list)
                {
                    if (s.IsSelected)
                    {
                        if (first)
                            return false;
                        first = true;
                    }
                }
                return first;
            }
        }

        /// <summary>
        /// Returns true as soon as a second selected row is found, without scanning the rest.
        /// </summary>
        public bool MoreThanOneSelected
        {
            get
            {
                var list = GetEnumerationOfAll();
                bool first = false;
                foreach (var s in list)
                {
                    if (s.IsSelected)
                    {
                        if (first)
                            return true;
                        first = true;
                    }
                }
                return false;
            }
        }

        public int SelectedCount
        {
            get
            {
                var count = 0;
                foreach (var row in GetEnumerationOfAll())
                {
                    if (!row.IsSelected)
                        continue;
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Anchor row for Shift range selection. Plain and Ctrl selection and arrow moves set it; a
        /// Shift selection leaves it unchanged.
        /// </summary>
        private SearchSetRowPresenter pivot;
        /// <summary>
        /// Root rows only; children are reached through each row's children list.
        /// </summary>
        private List<SearchSetRowPresenter> presentersList;

        public SelectionData(List<SearchSetRowPresenter> list)
        {
            presentersList = list;
        }

        public List<SearchSetRowPresenter> GetAllSelectedPresenters()
        {
            List<SearchSetRowPresenter> ret = new List<SearchSetRowPresenter>();
            var enumeration = GetEnumerationOfAll();
            if (enumeration.Any())
            {
                foreach (var row in enumeration)
                {
                    if (!row.IsSelected)
                        continue;
                    ret.Add(row);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the first selected row in depth-first order, or null when nothing is selected.
        /// </summary>
        public SearchSetRowPresenter GetSelectedPresenter()
        {
            if (AnySelected)
                return GetEnumerationOfAll().FirstOrDefault((s) => s.IsSelected);
            return null;
        }

        public void RefreshSelection(ChangesSource source)
        {
            CallOnSelectionChanged(source);
        }
        /// <summary>
        /// When ctrl is false, the current keyboard Ctrl state is used instead, so callers can
        /// force Ctrl behaviour but cannot suppress it.
        /// </summary>
        public void Select(
            SearchSetRowPresenter presenter, 
            ChangesSource source,
            bool ctrl = false)
        {
            if (!CanSelect)
                return;
            if (!ctrl)
                ctrl = InputHelper.IsAnyControlPressed;
            // Shift range: indexes are positions in the visible-row order. Example: pivot at 2,
            // click at 5 selects rows 2 to 5. With no pivot the range starts at 0. If the clicked
            // row is not visible, its index is -1, so the range runs from row 0 to the pivot.
            if (InputHelper.IsAnyShiftPressed)
            {
                if (!ctrl)
                    ClearSelection(false);
                
                var en = GetRecursiveEnumerationAllReqular();
                var startIndex = GetIndexOf(pivot, en);
                if (startIndex == -1)
                    startIndex = 0;
                var endIndex = GetIndexOf(presenter, en);
                var min = Mathf.Min(startIndex, endIndex);
                var max = Mathf.Max(startIndex, endIndex);
                var i = 0;
                // With Ctrl, every row in the range gets the inverse of the clicked row's current
                // state; without Ctrl, the earlier selection is cleared and the range is selected.
                var selected = ctrl ? !presenter.IsSelected : true;
                foreach (var row in en)
                {
                    if (i > max)
                        break;
                    if (i < min)
                    {
                        i++;
                        continue;
                    }
                    // Each row in the range raises OnSelectionChanged, and one more event follows
                    // after the loop.
                    ToggleIsSelected(row, selected, source, callSelectionChange: true);
                    i++;
                }
                CallOnSelectionChanged(source);
                // Returning here keeps the pivot, so repeated Shift clicks all measure from the
                // same anchor.
                return;
            }
            else if(ctrl)
                ToggleIsSelected(presenter, source, callSelectionChange: true);
            else
            {
                ClearSelection(callSelectionChange: false);
                ToggleIsSelected(presenter, true, source, callSelectionChange: true);
            }

            pivot = presenter;
        }

        public SearchSetRowPresenter FindRowByGUID(Guid guid)
        {
            // An empty GUID never matches a row.
            if (guid == Guid.Empty)
                return null;
            foreach(var row in GetEnumerationOfAll())
            {
                if (row.markerSearchSet.GUID == guid)
                    return row;
            }
            return null;
        }

        public void SelectAll(ChangesSource source, bool callSelectionChange = true)
        {
            foreach (var row in GetEnumerationOfAll())
                row.SetIsSelected(true);

            if (callSelectionChange)
                CallOnSelectionChanged(source);
        }

        /// <summary>
        /// Unlike SelectAll, only visible rows are selected: rows under a closed parent and
        /// filtered rows stay as they were.
        /// </summary>
        public void SelectAllCtrlA()
        {
            foreach (var row in GetRecursiveEnumerationAllReqular())
                row.SetIsSelected(true);
            CallOnSelectionChanged(ChangesSource.User);
        }
        
        /// <summary>
        /// Deselects every row, visible or not. The event, when raised, reports
        /// ChangesSource.Default whatever the caller's source.
        /// </summary>
        public void ClearSelection(bool callSelectionChange = true)
        {
            foreach (var row in GetEnumerationOfAll())
                row.SetIsSelected(false);

            if (callSelectionChange)
                CallOnSelectionChanged(ChangesSource.Default);
        }

        private void CallOnSelectionChanged(ChangesSource source)
        {
            OnSelectionChanged?.Invoke(source);
        }

        private void ToggleIsSelected(SearchSetRowPresenter presenter, ChangesSource source, bool callSelectionChange = true)
        {
            ToggleIsSelected(presenter, !presenter.IsSelected, source, callSelectionChange);
        }
        private void ToggleIsSelected(SearchSetRowPresenter presenter, bool value, ChangesSource source, bool callSelectionChange = true)
        {
            presenter.SetIsSelected(value);
            if (callSelectionChange)
                CallOnSelectionChanged(source);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it first.
        /// </summary>
        public void GetRowsForRemove(List<SearchSetRowPresenter> rows)
        {
            foreach (var presenter in presentersList)
            {
                var presentersList = GetEnumerationOfSelfAndChildForRemove(presenter);
                foreach (var item in presentersList)
                {
                    rows.Add(item);
                }
            }
        }

        /// <summary>
        /// Once a row is selected, it and all of its descendants are yielded. Example: a selected
        /// folder with two children yields all three rows; an unselected folder with one selected
        /// child yields only that child and its subtree.
        /// </summary>
        private IEnumerable<SearchSetRowPresenter> GetEnumerationOfSelfAndChildForRemove(
            SearchSetRowPresenter row, 
            bool needRemove = false)
        {
            if (row.IsSelected)
            {
                needRemove = true;
            }
            if (needRemove)
                yield return row;
            foreach (var child in row.children)
            {
                var en = GetEnumerationOfSelfAndChildForRemove(child, needRemove);
                foreach (var item in en)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Collects the search sets marked for the selection. Folders are never returned
        /// themselves; a non-folder row counts if it or any ancestor is selected.
        /// </summary>
        public List<MarkerSearchSet> GetSelectedSearchSetsOrSetsFromSelectedFolders()
        {
            var list = new List<SearchSetRowPresenter>();
            var ret = new List<MarkerSearchSet>();
            foreach (var row in presentersList)
            {
                BuildSelectedSearchSetsList(row, list, selected: false);
            }
            foreach (var row in list)
            {
                ret.Add(row.markerSearchSet);
            }
            return ret;
        }

        private void BuildSelectedSearchSetsList(SearchSetRowPresenter row, List<SearchSetRowPresenter> list, bool selected)
        {
            var curSelected = selected || row.IsSelected;
            if (row.IsFolder)
            {
                foreach (var child in row.children)
                {
                    BuildSelectedSearchSetsList(child, list, curSelected);
                }

            }
            else if (curSelected)
            {
                list.Add(row);
            }
        }
        
        /// <summary>
        /// Depth-first pre-order over every row, ignoring the IsOpen and isFiltered flags.
        /// </summary>
        public IEnumerable<SearchSetRowPresenter> GetEnumerationOfAll()
        {
            foreach (var p in presentersList)
            {
                var list = GetEnumerationOfSelfAndChilds(p);
                foreach (var row in list)
                {
                    yield return row;
                }
            }
        }

        private IEnumerable<SearchSetRowPresenter> GetEnumerationOfSelfAndChilds(SearchSetRowPresenter row)
        {
            yield return row;
            foreach (var child in row.children)
            {
                var en = GetEnumerationOfSelfAndChilds(child);
                foreach (var item in en)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Moves a single selection one step through the visible rows. Without a pivot, or when the
        /// pivot is no longer visible, the first row is selected. Example: with 4 visible rows and
        /// the pivot at index 3, pressing down gives index 4, which is clamped to 3.
        /// </summary>
        public void HandleVerticalArrow(bool down)
        {
            var index = 0;
            var regularEnum = GetRecursiveEnumerationAllReqular();
            if (IsEmpty(regularEnum))
                return;
            if (pivot != null)
            {
                if (regularEnum.Contains(pivot))
                {
                    index = GetIndexOf(pivot, regularEnum);
                    index += down ? 1 : -1;
                    index = Mathf.Clamp(index, 0, regularEnum.Count() - 1);
                }
            }
            ClearSelection(callSelectionChange: false);
            pivot = regularEnum.ElementAt(index);
            OnScrollToRowRequested?.Invoke(pivot);
            // The scroll request is raised before the selection event, with the new pivot already
            // set.
            ToggleIsSelected(pivot, true, source: ChangesSource.User);            
        }

        /// <summary>
        /// Reads at most one element, so a lazy enumeration is not walked to its end.
        /// </summary>
        private bool IsEmpty<T>(IEnumerable<T> en)
        {
            foreach (var item in en)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Visible order: filtered roots and filtered children are skipped, and a row's children
        /// are entered only while that row IsOpen.
        /// </summary>
        public IEnumerable<SearchSetRowPresenter> GetRecursiveEnumerationAllReqular()
        {
            foreach (var p in presentersList)
            {
                if (p.isFiltered)
                    continue;
                var en = GetRecursiveEnumeration(p);
                foreach (var item in en)
                {
                    yield return item;
                }
            }
        }

        public enum ChangesSource
        {
            Default,
            User
        }

        private IEnumerable<SearchSetRowPresenter> GetRecursiveEnumeration(SearchSetRowPresenter row)
        {
            yield return row;
            if (row.IsOpen)
            {
                foreach (var child in row.children)
                {
                    if (child.isFiltered)
                        continue;
                    var en = GetRecursiveEnumeration(child);
                    foreach (var item in en)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the position in the enumeration, or -1 when the row is absent; the sequence is
        /// re-enumerated on every call.
        /// </summary>
        private int GetIndexOf(SearchSetRowPresenter row, IEnumerable<SearchSetRowPresenter> list)
        {
            var i = 0;
            foreach (var item in list)
            {
                if (item == row)
                    return i;
                i++;
            }
            return -1;
        }
    }
}
