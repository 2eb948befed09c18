/*
 * Keeps the selection state of the picker tree and switches between single and multiple selection
 * behaviour. Public calls are forwarded to the current mode object, which is recreated on each
 * mode change and reaches back to this instance through Context. Single mode selects one
 * non-folder row per click. Multiple mode supports Ctrl and Shift clicks, cascades a folder's
 * selection to its descendants and derives each folder's state from its children. Every refresh
 * recomputes AnySelectedPresenters and raises OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SearchSetPickerSelection {

    /// <summary>
    /// Back-reference handed to the nested mode classes so they can reach the owner's private
    /// members.
    /// </summary>
    private struct Context {
        public SearchSetPickerSelection THIS;
        public Context(SearchSetPickerSelection selection) {
            this.THIS = selection;
        }
    }

    public event Action OnSelectionChanged;

    private List<SearchSetPickerData> elements;

    public bool AnySelectedPresenters;

    private IMode currentMode = null;
    private bool multiselectMode = false;

    /// <summary>
    /// The list is held by reference, so later changes to it are seen here; selection starts in
    /// single mode.
    /// </summary>
    public SearchSetPickerSelection(List<SearchSetPickerData> list) {
        this.elements = list;
        EnterToSingleselectMode();
    }

    public void SetPivot(SearchSetPickerData presenter) {
        currentMode?.SetPivot(presenter);
    }

    public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target) {
        currentMode?.SelectPresentersBetweenPivotAndTarget(target);
    }

    /// <summary>
    /// Only an actual change creates a new mode, which also drops any multiselect pivot.
    /// </summary>
    public void SetIsMultiselectMode(bool value) {
        if (value != multiselectMode) {
            multiselectMode = value;
            if (value)
                EnterToMultiselectMode();
            else
                EnterToSingleselectMode();
        }
    }

    private void EnterToSingleselectMode() {
        currentMode = new SingleSelectMode(new Context(this));
    }

    private void EnterToMultiselectMode() {
        currentMode = new MultiSelectMode(new Context(this));
    }

    public void ClickOnPresenter(SearchSetPickerData presenter) {
        currentMode.ClickOnPresenter(presenter);
    }

    public void RefreshSelection() {
        currentMode.RefreshSelection();
    }

    /// <summary>
    /// A folder counts as selected only when it has children and all of them are selected,
    /// recursively, and its SetIsSelected is updated on the way. Example: three leaves with two
    /// selected leave the folder unselected, and an empty folder is always unselected. The
    /// non-short-circuit &amp;= still visits every child, so nested folders are refreshed too.
    /// </summary>
    private bool RefreshIsSelectedState(SearchSetPickerData presenter) {
        if (presenter.IsFolder) {
            bool selectChilds = presenter.children.Count > 0;
            foreach (var child in presenter.children) {
                selectChilds &= RefreshIsSelectedState(child);
            }
            presenter.SetIsSelected(selectChilds);
            return selectChilds;
        } else {
            return presenter.IsSelected;
        }
    }

    public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection) {
        ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
    }

    public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value) {
        currentMode.ToggleIsPresenterSelected(presenter, refreshSelection, value);
    }

    /// <summary>
    /// Clears every node, including those under collapsed folders, optionally refreshes, then lets
    /// the mode drop its pivot. The modes pass false and refresh once themselves afterwards.
    /// </summary>
    public void ClearSelection(bool updSelection = true) {
        foreach (var item in GetEnumerationOfAll()) {
            item.SetIsSelected(false);
        }
        if (updSelection) {
            RefreshSelection();
        }
        currentMode.ClearSelectionHandler();
    }

    /// <summary>
    /// Matches rows by the GUID of their search set rather than by reference and returns -1 when
    /// absent. The visible variant counts only rows reachable through expanded parents.
    /// </summary>
    public int GetIndexOfAll(SearchSetPickerData row) {
        var index = 0;
        foreach (var item in GetEnumerationOfAll()) {
            if (item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID) {
                return index;
            }
            index++;
        }
        return -1;
    }

    public int GetIndexOfAllVisible(SearchSetPickerData row) {
        var index = 0;
        foreach (var item in GetEnumerationOfAllVisisble()) {
            if (item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID) {
                return index;
            }
            index++;
        }
        return -1;
    }

    public IEnumerable<SearchSetPickerData> GetEnumerationOfAll() {
        foreach (var el in elements) {
            foreach (var elChildOrSelf in GetEnumerationOfSelfAndChilds(el, false)) {
                yield return elChildOrSelf;
            }
        }
    }

    public IEnumerable<SearchSetPickerData> GetEnumerationOfAllVisisble() {
        foreach (var el in elements) {
            foreach (var elChildOrSelf in GetEnumerationOfSelfAndChilds(el, true)) {
                yield return elChildOrSelf;
            }
        }
    }

    /// <summary>
    /// Pre-order; children are entered when the row is expanded or when hidden rows are wanted too.
    /// </summary>
    private IEnumerable<SearchSetPickerData> GetEnumerationOfSelfAndChilds(SearchSetPickerData row,
        bool onlyVisible) {
        yield return row;
        if (row.IsExpanded || !onlyVisible) {
            foreach (var el in row.children) {
                foreach (var elChildOrSelf in GetEnumerationOfSelfAndChilds(el, onlyVisible)) {
                    yield return elChildOrSelf;
                }
            }
        }
    }

    private class MultiSelectMode : IMode {
        private Context context;
        private SearchSetPickerData pivot;

        private SearchSetPickerSelection selection { get { return context.THIS; } }

        public MultiSelectMode(Context _context) {
            this.context = _context;
        }

        public void SetPivot(SearchSetPickerData presenter) {
            this.pivot = presenter;
        }

        /// <summary>
        /// Shift selects a range from the pivot and keeps the other rows only when Ctrl is also
        /// held. Without Shift, a plain click clears everything first while Ctrl keeps the rest.
        /// The clicked row then becomes the pivot and toggles, which after a plain click's clear
        /// means it ends up selected.
        /// </summary>
        public void ClickOnPresenter(SearchSetPickerData presenter) {
            bool isShift = InputHelper.IsAnyShiftPressed;
            bool isCtrl = InputHelper.IsAnyControlPressed;
            if (isShift) {
                SelectPresentersBetweenPivotAndTarget(presenter, isCtrl);
            } else {
                if (!isCtrl) {
                    selection.ClearSelection(false);
                }
                this.pivot = presenter;
                selection.ToggleIsPresenterSelected(presenter, true);
            }
        }

        public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value) {
            // An empty folder can never become selected.
            if (value && presenter.IsFolder && presenter.children.Count == 0) {
                value = false;
            }
            presenter.SetIsSelected(value);
            // Children take the same value without refreshing; the single refresh at the top then
            // recomputes the folder states.
            if (presenter.children.Count > 0) {
                foreach (var child in presenter.children) {
                    ToggleIsPresenterSelected(child, false, value);
                }
            }
            if (refreshSelection) {
                context.THIS.RefreshSelection();
            }
        }

        public void RefreshSelection() {
            // Folder states are derived first so the any-selected check below sees them.
            foreach (var presenter in selection.elements) {
                selection.RefreshIsSelectedState(presenter);
            }
            var any = false;
            foreach (var presenter in selection.GetEnumerationOfAll()) {
                if (presenter.IsSelected) {
                    any = true;
                    break;
                }
            }
            selection.AnySelectedPresenters = any;
            selection.OnSelectionChanged?.Invoke();
        }

        public void ClearSelectionHandler() {
            pivot = null;
        }

        /// <summary>
        /// Called from outside, a range always acts as if Ctrl were held.
        /// </summary>
        public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target) {
            this.SelectPresentersBetweenPivotAndTarget(target, true);
        }

        private void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target, bool isCtrl) {
            var pivotIndex = -1;
            var targetIndex = 0;
            // Without a pivot the index stays -1, so the range starts at the first visible row: a
            // target at index 3 selects rows 0 to 3.
            if (pivot != null) {
                pivotIndex = selection.GetIndexOfAllVisible(pivot);
            }
            targetIndex = selection.GetIndexOfAllVisible(target);
            if (targetIndex > -1) {
                var start = Mathf.Min(pivotIndex, targetIndex);
                var finish = Mathf.Max(pivotIndex, targetIndex);
                var enumeration = selection.GetEnumerationOfAllVisisble();
                // ClearSelection drops the pivot, so it is saved here and restored after the loop;
                // a range click never moves the pivot.
                var tempPivot = this.pivot;
                // With Ctrl, every row in the range takes the inverse of the target's current
                // state; without Ctrl, the selection is cleared and the range is selected.
                var val = isCtrl ? !target.IsSelected : true;
                if (!isCtrl) {
                    selection.ClearSelection(false);
                }
                int index = 0;
                foreach (var presenter in enumeration) {
                    if (index >= start && index <= finish) {
                        ToggleIsPresenterSelected(presenter, false, val);
                    }
                    index++;
                    if (index > finish) {
                        break;
                    }
                }
                this.pivot = tempPivot;
                selection.RefreshSelection();
            }
        }
    }

    private class SingleSelectMode : IMode {
        private Context context;

        private SearchSetPickerSelection selection { get { return context.THIS; } }

        public SingleSelectMode(Context _context) {
            this.context = _context;
        }

        /// <summary>
        /// Single mode has no pivot or ranges, so these calls do nothing.
        /// </summary>
        public void SetPivot(SearchSetPickerData presenter) {
        }

        public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target) {
            return;
        }

        /// <summary>
        /// Clearing first leaves at most one selected row.
        /// </summary>
        public void ClickOnPresenter(SearchSetPickerData presenter) {
            selection.ClearSelection(false);

            //if presenter is folder do not select.
            selection.ToggleIsPresenterSelected(presenter, true, !presenter.IsFolder);
        }

        public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value) {
            presenter.SetIsSelected(value);
            if (refreshSelection) {
                context.THIS.RefreshSelection();
            }
        }

        /// <summary>
        /// Unlike multiple mode, this does not recompute folder states from their children.
        /// </summary>
        public void RefreshSelection() {
            var any = false;
            foreach (var presenter in selection.GetEnumerationOfAll()) {
                if (presenter.IsSelected) {
                    any = true;
                    break;
                }
            }
            selection.AnySelectedPresenters = any;
            selection.OnSelectionChanged?.Invoke();
        }

        public void ClearSelectionHandler() {
            return;
        }
    }

    private interface IMode {
        void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value);
        void ClickOnPresenter(SearchSetPickerData presenter);
        void RefreshSelection();
        void ClearSelectionHandler();
        void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target);
        void SetPivot(SearchSetPickerData presenter);
    }
}
