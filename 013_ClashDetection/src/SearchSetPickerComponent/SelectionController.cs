/*
 * Keeps the selection of a tree of search-set presenters and routes clicks and arrow keys through
 * one of three selection modes. Selection flags live on the presenters; pivot is the anchor for
 * shift-range selection, arrow movement and folder hotkeys. RefreshSelection recomputes folder
 * checkboxes bottom-up and raises OnSelectionStateChanged with the combined All, None or Some.
 * Left and right arrows collapse or expand the pivot folder and raise
 * OnMarkListBuilderAsDirtyRequested, since the visible rows change. Visible order is a depth-first
 * pre-order that skips filtered rows and the contents of collapsed folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using input2;

namespace SearchSetPickerComponent
{
    public class SelectionController
    {
        /// <summary>
        /// Written only by RefreshSelection; true when the combined state is All or Some.
        /// </summary>
        public bool AnySelectedPresenters;
        /// <summary>
        /// The caller's list reference is kept, so roots added to or removed from it later are
        /// seen.
        /// </summary>
        private List<SearchSetPresenter> elements;
        private SearchSetPresenter pivot;
        private IMode currentMode;
        private List<TriggerData> triggers;

        public event Action<MultistateCheckbox.eCheckboxState> OnSelectionStateChanged;
        public event Action OnMarkListBuilderAsDirtyRequested;

        /// <summary>
        /// The controller starts in multi-select mode until one of the Enter methods switches it.
        /// </summary>
        public SelectionController(List<SearchSetPresenter> list)
        {
            elements = list;
            EnterToMultiSelectMode(); //default mode
            InitHotkeys();
        }

        public void ClickOnPresenter(SearchSetPresenter presenter)
        {
            currentMode.ClickOnPresenter(presenter);
        }

        /// <summary>
        /// Indexes are positions in visible order. With no pivot, or a pivot not visible,
        /// pivotIndex is -1, so the range starts at the top. Example: pivot at 2 and target at 5
        /// selects rows 2 to 5. Rows are set to selected rather than flipped, and a folder in the
        /// range also selects its hidden descendants.
        /// </summary>
        private void SelectPresentersBetweenPivotAndTarget(SearchSetPresenter target, bool isCtrl)
        {
            var pivotIndex = -1;
            var targetIndex = 0;
            if (pivot != null)
                pivotIndex = GetIndexOfAllVisible(pivot);
            targetIndex = GetIndexOfAllVisible(target);

            if (targetIndex > -1)
            {
                var begin = Mathf.Min(pivotIndex, targetIndex);
                var end = Mathf.Max(pivotIndex, targetIndex);
                var enumeration = GetEnumerationOfAllVisisble();
                var tempPivot = pivot; //pivot will change inside ToggleIsPresenterSelected function. store pivot presenter before selecting SearchSets and restore the pivot after that.
                if (!isCtrl)
                    ClearSelection(false);
                int i = 0;
                foreach (var v in enumeration)
                {
                    if (i >= begin && i <= end)
                    {
                        ToggleIsPresenterSelected(v, false, true);
                    }

                    i++;
                    // Stops once past the range instead of walking the remaining rows.
                    if (i > end)
                        break;
                }

                pivot = tempPivot;
                RefreshSelection();
            }
        }

        /// <summary>
        /// Roots are combined like children in GetIsSelectedAndRefreshCheckboxState. Example: All
        /// and All give All; All and None give Some; once Some, it stays. An empty list gives None,
        /// so AnySelectedPresenters becomes false.
        /// </summary>
        public void RefreshSelection()
        {
            var firstElement = true;
            MultistateCheckbox.eCheckboxState curValue = MultistateCheckbox.eCheckboxState.None;
            for (int i = 0; i < elements.Count; i++)
            {
                var currentElementState = GetIsSelectedAndRefreshCheckboxState(elements[i]);
                if (firstElement)
                {
                    firstElement = false;
                    curValue = currentElementState;
                }
                else if (curValue != MultistateCheckbox.eCheckboxState.Some)
                {
                    if (curValue != currentElementState)
                        curValue = MultistateCheckbox.eCheckboxState.Some;
                }
            }

            AnySelectedPresenters = (curValue != MultistateCheckbox.eCheckboxState.None);
            OnSelectionStateChanged?.Invoke(curValue);
        }

        /// <summary>
        /// A node without children, including an empty folder, reports its own IsSelected. A folder
        /// combines its children recursively over every descendant, regardless of filtering or
        /// expansion. It becomes selected only when the result is All.
        /// </summary>
        private MultistateCheckbox.eCheckboxState GetIsSelectedAndRefreshCheckboxState(SearchSetPresenter presenter)
        {
            if (presenter.children.Count == 0)
            {
                presenter.SetCheckboxState(presenter.IsSelected
                    ? MultistateCheckbox.eCheckboxState.All
                    : MultistateCheckbox.eCheckboxState.None);
                return presenter.IsSelected
                    ? MultistateCheckbox.eCheckboxState.All
                    : MultistateCheckbox.eCheckboxState.None;
            }
            else
            {
                var curValue = MultistateCheckbox.eCheckboxState.None;
                var firstElement = true;
                for (int i = 0; i < presenter.children.Count; i++)
                {
                    var currentElementState = GetIsSelectedAndRefreshCheckboxState(presenter.children[i]);
                    if (firstElement)
                    {
                        firstElement = false;
                        curValue = currentElementState;
                    }
                    else if (curValue != MultistateCheckbox.eCheckboxState.Some)
                    {
                        if (curValue != currentElementState)
                            curValue = MultistateCheckbox.eCheckboxState.Some;
                    }
                }

                presenter.SetCheckboxState(curValue);
                presenter.SetIsSelected(curValue == MultistateCheckbox.eCheckboxState.All);
                return curValue;
            }
        }

        /// <summary>
        /// A folder counts as selected only if it has children and all of them, checked
        /// recursively, are selected. An empty folder gives false.
        /// </summary>
        private bool RefreshIsSelectedState(SearchSetPresenter presenter)
        {
            if (presenter.IsFolder)
            {
                var isSelected = presenter.children.Count > 0;
                foreach (var child in presenter.children)
                {
                    isSelected &= RefreshIsSelectedState(child);
                }

                presenter.SetIsSelected(isSelected);
                return isSelected;
            }

            return presenter.IsSelected;
        }

        public void ToggleIsPresenterSelected(SearchSetPresenter presenter, bool refreshSelection)
        {
            // Flips the current value.
            ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
        }

        /// <summary>
        /// The value and a matching All or None checkbox are written to the node and every
        /// descendant. Callers pass false for refreshSelection when changing many rows, then
        /// refresh once.
        /// </summary>
        public void ToggleIsPresenterSelected(SearchSetPresenter presenter, bool refreshSelection, bool value)
        {
            presenter.SetIsSelected(value);
            presenter.SetCheckboxState(value
                ? MultistateCheckbox.eCheckboxState.All
                : MultistateCheckbox.eCheckboxState.None);

            if (presenter.children.Count > 0)
            {
                foreach (var child in presenter.children)
                {
                    ToggleIsPresenterSelected(child, false, value);
                }
            }

            if (refreshSelection)
                RefreshSelection();
        }

        /// <summary>
        /// Non-folders are ignored. The change is stored as the user's choice, and the dirty
        /// request asks for the visible list to be rebuilt.
        /// </summary>
        public void SetIsFolderExpanded(SearchSetPresenter presenter, bool value)
        {
            if (presenter.IsFolder)
            {
                presenter.SetIsExpanded(value, true);
                OnMarkListBuilderAsDirtyRequested?.Invoke();
            }
        }

        /// <summary>
        /// Covers all rows, including filtered and collapsed ones. The pivot is reset afterwards,
        /// so a later shift-click range starts from the top.
        /// </summary>
        public void ClearSelection(bool updSelection = true)
        {
            foreach (var presenter in GetEnumerationOfAll())
            {
                presenter.SetIsSelected(false);
                presenter.SetCheckboxState(MultistateCheckbox.eCheckboxState.None);
            }

            if (updSelection)
                RefreshSelection();
            pivot = null;
        }

        /// <summary>
        /// Rows are matched by MarkerSearchSet.GUID rather than by reference. Returns -1 when none
        /// matches.
        /// </summary>
        public int GetIndexOfAll(SearchSetPresenter row)
        {
            var i = 0;
            foreach (var curIter in GetEnumerationOfAll())
            {
                if (curIter.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
                {
                    return i;
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Same GUID matching, but counted over visible rows only; -1 when the row is hidden or
        /// absent.
        /// </summary>
        public int GetIndexOfAllVisible(SearchSetPresenter row)
        {
            var i = 0;
            foreach (var curIter in GetEnumerationOfAllVisisble())
            {
                if (curIter.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
                {
                    return i;
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Lazy, so every enumeration walks the current tree again.
        /// </summary>
        public IEnumerable<SearchSetPresenter> GetEnumerationOfAll()
        {
            foreach (var element in elements)
            {
                var enumeration = GetEnumerationOfSelfAndChilds(element, false);
                foreach (var v in enumeration)
                {
                    yield return v;
                }
            }
        }

        public IEnumerable<SearchSetPresenter> GetEnumerationOfAllVisisble()
        {
            foreach (var element in elements)
            {
                var enumeration = GetEnumerationOfSelfAndChilds(element, true);
                foreach (var v in enumeration)
                {
                    yield return v;
                }
            }
        }

        /// <summary>
        /// With onlyVisible false, every node is yielded in pre-order. With true, a filtered row
        /// hides itself and its subtree, and a collapsed row shows itself but not its children.
        /// Example: an expanded folder A with children B (filtered) and C yields A, C.
        /// </summary>
        private IEnumerable<SearchSetPresenter> GetEnumerationOfSelfAndChilds(SearchSetPresenter row,
            bool onlyVisible)
        {
            if (!row.isFiltered || onlyVisible == false)
            {
                yield return row;
                if (row.IsExpanded || onlyVisible == false)
                {
                    foreach (var child in row.children)
                    {
                        var enumeration = GetEnumerationOfSelfAndChilds(child, onlyVisible);
                        foreach (var v in enumeration)
                        {
                            yield return v;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each switch creates a fresh mode object; the selection and pivot are left as they are.
        /// </summary>
        public void EnterToSingleSelectMode()
        {
            currentMode = new SingleselectMode(new Context(this));
        }

        public void EnterToMultiSelectMode()
        {
            currentMode = new MultiselectMode(new Context(this));
        }

        public void EnterToToggledSingleSelectMode()
        {
            currentMode = new ToggleableSingleSelectMode(new Context(this));
        }

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                new TriggerData("Close folder", CloseFolderKeyConsumer, KeyCode.LeftArrow),
                new TriggerData("Expand folder", ExpandFolderKeyConsumer, KeyCode.RightArrow),
            };
        }

        /// <summary>
        /// Left and right hotkeys go through Strategy first, then the current mode handles up and
        /// down.
        /// </summary>
        public void Consume(IReusableData data)
        {
            Strategy.Consume(data, triggers);
            currentMode.ConsumeKeys(data);
        }

        private void CloseFolderKeyConsumer()
        {
            if (pivot != null && pivot.IsFolder)
            {
                SetIsFolderExpanded(pivot, false);
            }
        }

        private void ExpandFolderKeyConsumer()
        {
            if (pivot != null && pivot.IsFolder)
            {
                SetIsFolderExpanded(pivot, true);
            }
        }

        /// <summary>
        /// Returns the last row before target that meets the condition, or null when none precedes
        /// it.
        /// </summary>
        private static SearchSetPresenter GetPreviousPresenter(
            IEnumerable<SearchSetPresenter> enumeration,
            SearchSetPresenter target, Func<SearchSetPresenter, bool> condition)
        {
            SearchSetPresenter result = null;
            foreach (var presenter in enumeration)
            {
                if (presenter == target)
                    break;
                if (condition.Invoke(presenter))
                    result = presenter;
            }

            return result;
        }

        /// <summary>
        /// Returns the first row after target that meets the condition, or null when target is the
        /// last match.
        /// </summary>
        private static SearchSetPresenter GetNextPresenter(
            IEnumerable<SearchSetPresenter> enumeration,
            SearchSetPresenter target, Func<SearchSetPresenter, bool> condition)
        {
            var getNextElement = false;
            foreach (var presenter in enumeration)
            {
                if (getNextElement && condition.Invoke(presenter))
                {
                    return presenter;
                }

                if (presenter == target)
                    getNextElement = true;
            }

            return null;
        }

        private interface IMode
        {
            void ClickOnPresenter(SearchSetPresenter presenter);
            void ConsumeKeys(IReusableData data);
        }

        /// <summary>
        /// Gives the nested mode classes access to the controller's private members through THIS.
        /// </summary>
        private struct Context
        {
            public SelectionController THIS;

            public Context(SelectionController selection)
            {
                THIS = selection;
            }
        }

        /// <summary>
        /// Folders cannot be selected: clicks on them are ignored and arrows skip them.
        /// </summary>
        class SingleselectMode : IMode
        {
            private Context context;
            private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

            public SingleselectMode(Context context)
            {
                this.context = context;
                verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
            }

            public void ClickOnPresenter(SearchSetPresenter presenter)
            {
                if (!presenter.IsFolder)
                {
                    //selection
                    context.THIS.ClearSelection(false);
                    context.THIS.pivot = presenter;
                    // The selection was just cleared, so this toggle always selects the clicked
                    // row.
                    context.THIS.ToggleIsPresenterSelected(presenter, true);
                }
            }

            public void ConsumeKeys(IReusableData data)
            {
                verticalArrowsConsumer.Consume(data);
            }

            /// <summary>
            /// If the pivot is missing or hidden inside a collapsed folder, the first visible
            /// non-folder is chosen. At either end no row is found and nothing changes. The lazy
            /// enumeration is walked again for each query.
            /// </summary>
            private void VerticalArrowHandler(bool down, IReusableData data)
            {
                var enumeration = context.THIS.GetEnumerationOfAllVisisble();
                var pivotPresenter = context.THIS.pivot;
                var isPivotExist =
                    enumeration.Any((s) => s == pivotPresenter); //case when pivot collapsed into folder.
                SearchSetPresenter presenter = null;

                Func<SearchSetPresenter, bool> condition = (s) => !s.IsFolder;
                if (pivotPresenter == null || !isPivotExist)
                {
                    presenter = enumeration.FirstOrDefault(condition);
                }
                else
                {
                    if (down)
                    {
                        presenter = GetNextPresenter(enumeration, pivotPresenter, condition);
                    }
                    else
                    {
                        presenter = GetPreviousPresenter(enumeration, pivotPresenter, condition);
                    }
                }

                if (presenter == null)
                    return;

                context.THIS.ClearSelection(false);
                context.THIS.ToggleIsPresenterSelected(presenter, true, true);
                context.THIS.pivot = presenter;
            }
        }

        /// <summary>
        /// Shift selects a range (added to the selection when Ctrl is held), Ctrl flips one row and
        /// keeps the rest, and a plain click replaces the selection. Arrows move a single selection
        /// over every visible row, folders included.
        /// </summary>
        class MultiselectMode : IMode
        {
            private Context context;
            private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

            public MultiselectMode(Context context)
            {
                this.context = context;
                verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
            }

            public void ClickOnPresenter(SearchSetPresenter presenter)
            {
                var isShift = InputHelper.IsAnyShiftPressed;
                var isCtrl = InputHelper.IsAnyControlPressed;

                if (isShift)
                    context.THIS.SelectPresentersBetweenPivotAndTarget(presenter, isCtrl);
                else
                {
                    if (!isCtrl)
                        context.THIS.ClearSelection(false);

                    // The clicked row becomes the anchor for the next shift-click.
                    context.THIS.pivot = presenter;
                    context.THIS.ToggleIsPresenterSelected(presenter, true);
                }
            }

            public void ConsumeKeys(IReusableData data)
            {
                verticalArrowsConsumer.Consume(data);
            }

            private void VerticalArrowHandler(bool down, IReusableData data)
            {
                var enumeration = context.THIS.GetEnumerationOfAllVisisble();
                var pivotPresenter = context.THIS.pivot;
                var isPivotExist =
                    enumeration.Any((s) => s == pivotPresenter); //case when pivot collapsed into folder.
                SearchSetPresenter presenter = null;
                Func<SearchSetPresenter, bool> condition = (s) => true; //return any presenter
                if (pivotPresenter == null || !isPivotExist)
                {
                    presenter = enumeration.FirstOrDefault(condition);
                }
                else
                {
                    if (down)
                    {
                        presenter = GetNextPresenter(enumeration, pivotPresenter, condition);
                    }
                    else
                    {
                        presenter = GetPreviousPresenter(enumeration, pivotPresenter, condition);
                    }
                }

                if (presenter == null)
                    return;

                context.THIS.ClearSelection(false);
                // Selecting a folder here also selects all of its descendants.
                context.THIS.ToggleIsPresenterSelected(presenter, true, true);
                context.THIS.pivot = presenter;
            }
        }

        /// <summary>
        /// Clicking the selected leaf clears everything, clicking another leaf selects only that
        /// leaf, and clicking a folder toggles its expansion. In every case the clicked row becomes
        /// the pivot.
        /// </summary>
        class ToggleableSingleSelectMode : IMode
        {
            private Context context;
            private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

            public ToggleableSingleSelectMode(Context context)
            {
                this.context = context;
                verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
            }

            public void ClickOnPresenter(SearchSetPresenter presenter)
            {
                if (!presenter.IsFolder)
                {
                    if (presenter.IsSelected)
                    {
                        // The default argument refreshes the selection, so listeners see the
                        // change to None.
                        context.THIS.ClearSelection(); //update selection;
                    }
                    else
                    {
                        context.THIS.ClearSelection(false);
                        context.THIS.ToggleIsPresenterSelected(presenter, true);
                    }
                }
                else
                {
                    context.THIS.SetIsFolderExpanded(presenter, !presenter.IsExpanded);
                }

                context.THIS.pivot = presenter;
            }

            public void ConsumeKeys(IReusableData data)
            {
                verticalArrowsConsumer.Consume(data);
            }

            /// <summary>
            /// Same navigation as single-select: folders are skipped, and a missing or hidden pivot
            /// falls back to the first visible leaf.
            /// </summary>
            private void VerticalArrowHandler(bool down, IReusableData data)
            {
                var enumeration = context.THIS.GetEnumerationOfAllVisisble();
                var pivotPresenter = context.THIS.pivot;
                var isPivotExist =
                    enumeration.Any((s) => s == pivotPresenter); //case when pivot collapsed into folder.
                SearchSetPresenter presenter = null;

                Func<SearchSetPresenter, bool> condition = set => !set.IsFolder;
                if (pivotPresenter == null || !isPivotExist)
                {
                    presenter = enumeration.FirstOrDefault(condition);
                }
                else
                {
                    if (down)
                    {
                        presenter = GetNextPresenter(enumeration, pivotPresenter, condition);
                    }
                    else
                    {
                        presenter = GetPreviousPresenter(enumeration, pivotPresenter, condition);
                    }
                }

                if (presenter == null)
                    return;

                context.THIS.ClearSelection(false);
                context.THIS.ToggleIsPresenterSelected(presenter, true, true);
                context.THIS.pivot = presenter;
            }
        }
    }
}
