/*
 * Drives a popup where the user picks project sheets from a tree of folders and documents and
 * confirms the choice, after which the chosen sheets go to a callback. Open rebuilds the tree from
 * the sheet paths. Clicks, checkboxes, search text and hotkeys change the selection, expansion and
 * filter flags on the presenters, then mark the list builder or the selection counts dirty. The
 * view's tick applies both: the list builder redraws rows, and the selected editable and locked
 * sheets are recounted, which enables the Done button. Done asks for confirmation, collects the
 * selected sheets other than the source sheet, closes the popup and calls back.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using DocumentHelper = aux.DocumentHelper;
using Sheet = ralveto.Project.Sheet;
using Measurements2D;

/// <summary>
/// ChooseSheetsListBuilder: need for building list from hierarchy
/// ChooseSheetsListElementView: need for elements view
/// ChooseSheetsSheetPresenter: main logic module of this popup
/// </summary>
public class ChooseSheetsPopup : IToggleConsumer {

    public static ChooseSheetsPopup Instance => LSingleton<ChooseSheetsPopup>.Instance;

    private ChooseSheetsPopupView view => ChooseSheetsPopupView.Instance;

    /// <summary>
    /// Top node that is never drawn. Its children are the top-level rows, and the arrow keys never
    /// move selection onto it.
    /// </summary>
    private ChooseSheetsSheetPresenter root;
    private ChooseSheetsListBuilder listBuilder;

    #region Filtered selected views

    private Action<List<Sheet>> callback;
    /// <summary>
    /// Set by every selection change. RefreshSelection clears it on the next tick.
    /// </summary>
    private bool isSelectionDirty;

    /// <summary>
    /// Selected documents, excluding the source sheet, split by lock state. Both counts are
    /// recomputed in RefreshSelection.
    /// </summary>
    private int countSelectedEditableSheets;
    private int countSelectedUneditableSheets;

    private Sheet sourceSheet; // передается только кнопка по какой нажал + sourceSheet

    #endregion

    #region Public methods

    public bool IsActive => view.Canvas.enabled;

    /// <summary>
    /// Root is created while listBuilder is still null, which CreateFolder and CreateDocument
    /// tolerate through the null-conditional call. The builder then takes root's child list.
    /// </summary>
    public ChooseSheetsPopup() {
        root = CreateFolder("root");
        listBuilder = new ChooseSheetsListBuilder(root, view.Scroll);

        view.OnTick += TickHandler;
        view.ButtonCancel.onClick.AddListener(() => { Close(); });
        view.ButtonDone.onClick.AddListener(ButtonDoneClickHandler);
        view.SearchField.onValueChanged.AddListener(SearchFieldValueChangedHandler);

        InitHotkeys();
    }

    /// <summary>
    /// Stores the source sheet and the callback used by Done, clears the search text and the
    /// preview, rebuilds the tree and shows the popup.
    /// </summary>
    public void Open(Sheet source, Action<List<Sheet>> callback) {
        sourceSheet = source;
        this.callback = callback;

        view.SearchField.text = string.Empty;
        RefreshSelection();
        ShowDocumentInfo(null);
        Refresh();

        SetIsVisible(true);
        view.gameObject.SetActive(false); //редкий баг, но есть а тест показывает высоту 0 пока не включить выскоту заново
        view.gameObject.SetActive(true);
    }

    private void Close() {
        Clear();
        SetIsVisible(false);
    }
    #endregion

    #region Data binding and Structure

    /// <summary>
    /// Releases every view first, then empties the top level and spawns each sheet, so the tree
    /// mirrors the current sheet list.
    /// </summary>
    private void Refresh() {
        root.RunActionRecursive(presenter => presenter.Release());
        root.Childs.Clear();
        var sheets = SheetsHelper.GetSheets();
        foreach (var sheet in sheets) {
            SpawnSheet(sheet);
        }
    }

    /// <summary>
    /// Each path entry except the last names a folder, which is found by name or created under the
    /// previous one. The last entry only marks where the document goes; the document itself is
    /// matched by UUID and named by its full name. Example: a path A, B, X puts the document under
    /// folder B inside A, creating A and B once and reusing them for later sheets. A repeated UUID
    /// under the same folder adds nothing, and an empty path adds nothing.
    /// </summary>
    private void SpawnSheet(Sheet sheet) {
        var lastFolder = root;

        for (int i = 0; i < sheet.path.Count; i++) {
            if (i != sheet.path.Count - 1) {
                var folder = lastFolder.Childs.Find(s => s.Name == sheet.path[i]);
                if (folder == null) {
                    folder = CreateFolder(sheet.path[i]);
                    SetPresenterParent(folder, lastFolder);
                }

                lastFolder = folder;
            } else {
                var doc = lastFolder.Childs.Find(s => s.UUID == sheet.UUID);
                if (doc == null) {
                    doc = CreateDocument(sheet);
                    SetPresenterParent(doc, lastFolder);
                }
            }
        }

        listBuilder.SetDirty();
    }
    
    /// <summary> Creates folder </summary>
    private ChooseSheetsSheetPresenter CreateFolder(string name) {
        var folder = new ChooseSheetsSheetPresenter(name, true, null, view.SheetElementPrefab);

        folder.OnExpand += () => { OnFolderExpandClickHandler(folder); };
        folder.OnClick += () => { OnFolderClickHandler(folder); };
        folder.OnToggle += () => { OnPresenterToggleClickHandler(folder); };

        listBuilder?.SetDirty();
        return folder;
    }

    /// <summary>
    /// Flips the folder's expansion and also expands every ancestor.
    /// </summary>
    private void OnFolderExpandClickHandler(ChooseSheetsSheetPresenter presenter) {
        presenter.SetIsExpanded(!presenter.IsExpanded);
        listBuilder.SetDirty();
        ExpandPathToNode(presenter);
    }

    private void OnFolderClickHandler(ChooseSheetsSheetPresenter presenter) {
        SelectNode(presenter);
    }

    private ChooseSheetsSheetPresenter CreateDocument(Sheet sheet) {
        var document =
            new ChooseSheetsSheetPresenter(DocumentHelper.GetFullName(sheet), false, sheet, view.SheetElementPrefab);

        // Sheets without the right to edit viewports are locked. They can still be selected, but
        // they count as uneditable.
        document.SetIsLocked(!SheetsHelper.HasActionRights(sheet, SheetsHelper.eSheetActions.EDIT_VIEWPORTS));

        document.OnClick += () => { OnDocumentClickHandler(document); };
        document.OnToggle += () => { OnPresenterToggleClickHandler(document); };

        listBuilder?.SetDirty();
        return document;
    }

    /// <summary>
    /// Does nothing when the parent has no child list. The list is re-sorted after every insert, so
    /// siblings stay ordered without a final sort.
    /// </summary>
    private void SetPresenterParent(ChooseSheetsSheetPresenter presenter, ChooseSheetsSheetPresenter parent) {
        if (parent.Childs == null)
            return;

        parent.Childs.Add(presenter);
        presenter.Parent = parent;
        presenter.SetHierarchyLevel(parent.HierarchyLevel + 1);
        parent.Childs.Sort(SheetComparer);
    }

    /// <summary>
    /// Folders sort before documents. Two items of the same kind sort by natural order of name, so
    /// "Sheet 2" comes before "Sheet 10".
    /// </summary>
    private int SheetComparer(ChooseSheetsSheetPresenter p1, ChooseSheetsSheetPresenter p2) {
        if (p1.IsFolder) {
            if (!p2.IsFolder)
                return -1;
        } else if (p2.IsFolder) {
            return 1;
        }

        return NaturalOrderComparer.Instance.Compare(p1.Name, p2.Name);
    }

    #endregion

    #region Selecting nodes logic

    private void OnDocumentClickHandler(ChooseSheetsSheetPresenter presenter) {
        SelectNode(presenter);
        ExpandPathToNode(presenter);
    }

    /// <summary>
    /// The checkbox flips the whole subtree without touching the pivot or other rows. The ancestors
    /// are then rechecked.
    /// </summary>
    private void OnPresenterToggleClickHandler(ChooseSheetsSheetPresenter presenter) {
        ToggleIsSelected(presenter);
        if (presenter.SheetData != null && presenter.IsSelected) {
            ShowDocumentInfo(presenter);
        }

        if (presenter.Parent != null) {
            RefreshNodeIsSelectedState(presenter.Parent);
        }
    }

    /// <summary>
    /// Anchor for shift-range selection and the current row for arrow-key navigation. Plain clicks
    /// and keyboard moves set it; shift-clicks do not.
    /// </summary>
    private ChooseSheetsSheetPresenter pivot;

    private void SelectNode(ChooseSheetsSheetPresenter presenter) {
        var canSaveSelection = InputHelper.IsAnyControlPressed;

        if (InputHelper.IsAnyShiftPressed) {
            if (!canSaveSelection)
                ClearSelection();

            if (pivot == presenter) {
                ToggleIsSelected(presenter, true);
            } else {
                // The visible rows are walked in display order. Selection starts at whichever end
                // comes first and stops once both ends are passed, so the range works both upward
                // and downward. If the pivot is null or not visible, every row from the clicked
                // one to the end is selected.
                var tree = GetEnumerationOfAllVisibleChilds(root);

                var pivotIsReached = false;
                var presenterIsReached = false;
                foreach (var child in tree) {
                    if (child == pivot)
                        pivotIsReached = true;

                    if (child == presenter)
                        presenterIsReached = true;

                    if (pivotIsReached || presenterIsReached) {
                        ToggleIsSelected(child, true);
                        if (child.Parent != null)
                            RefreshNodeIsSelectedState(child.Parent);
                    }

                    if (presenterIsReached && pivotIsReached)
                        break;
                }
            }
        } else {
            // After clearing, toggling selects the row. With Control held, it flips the row's
            // current state instead.
            if (!canSaveSelection)
                ClearSelection();

            ToggleIsSelected(presenter);
            if (presenter.Parent != null)
                RefreshNodeIsSelectedState(presenter.Parent);
            pivot = presenter;
        }

        if (presenter.SheetData != null && presenter.IsSelected) {
            ShowDocumentInfo(presenter);
        }
    }

    /// <summary>
    /// Depth-first display order of the unfiltered rows below presenter, descending only into
    /// expanded folders. Presenter itself is not included.
    /// </summary>
    private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllVisibleChilds(
        ChooseSheetsSheetPresenter presenter) {
        if (presenter.Childs == null) yield break;

        foreach (var child in presenter.Childs) {
            if (child.isFiltered)
                continue;
            yield return child;
            if (!child.IsFolder || !child.IsExpanded)
                continue;

            foreach (var subchild in GetEnumerationOfAllVisibleChilds(child)) {
                yield return subchild;
            }
        }
    }

    /// <summary>
    /// A folder counts as selected only when it has children and every child is selected, so an
    /// empty folder is never selected. The upward walk stops at the first ancestor whose state did
    /// not change.
    /// </summary>
    private void RefreshNodeIsSelectedState(ChooseSheetsSheetPresenter presenter) {
        var wasSelected = presenter.IsSelected;
        var newSelected = presenter.Childs != null && presenter.Childs.Count != 0 &&
                          !presenter.Childs.Exists(c => c.IsSelected == false);

        presenter.SetIsSelected(newSelected);
        if (wasSelected != newSelected && presenter.Parent != null) {
            RefreshNodeIsSelectedState(presenter.Parent);
            isSelectionDirty = true;
        }
    }

    private void ToggleIsSelected(ChooseSheetsSheetPresenter presenter) {
        ToggleIsSelected(presenter, !presenter.IsSelected);
    }

    /// <summary>
    /// Applies the value through RunActionRecursive and flags the counts for the next tick. Callers
    /// recheck the ancestors themselves.
    /// </summary>
    private void ToggleIsSelected(ChooseSheetsSheetPresenter presenter, bool value) {
        presenter.RunActionRecursive(s => s.SetIsSelected(value));
        isSelectionDirty = true;
    }

    /// <summary>
    /// Deselects all nodes
    /// </summary>
    private void ClearSelection() {
        root.RunActionRecursive(s => s.SetIsSelected(false));
        isSelectionDirty = true;
    }

    //if path to presenter is collapsed expands all path
    private void ExpandPathToNode(ChooseSheetsSheetPresenter presenter) {
        // Starts at the parent, so the node's own expansion is left as it is.
        ChooseSheetsSheetPresenter p = presenter.Parent;
        while (p != null) {
            p.SetIsExpanded(true);
            p = p.Parent;
        }
    }
    #endregion

    #region Filter popup elements

    /// <summary>
    /// Matching is a case-insensitive substring test on each name. GetEnumerationOfAllChilds yields
    /// parents before their children. A folder that does not match is therefore filtered first,
    /// then shown again and expanded when a later descendant matches. Children of a matching folder
    /// stay hidden if they do not match themselves. Empty or whitespace text clears every filter
    /// and restores the user's own expansion.
    /// </summary>
    private void SearchFieldValueChangedHandler(string value) {
        value = value.ToLower();
        foreach (var child in GetEnumerationOfAllChilds(root)) {
            if (string.IsNullOrWhiteSpace(value)) {
                child.isFiltered = false;
                child.RefreshUserIsExpanded();
                continue;
            }

            if (child.Name.ToLower().Contains(value)) {
                //show child
                //show all parents
                child.isFiltered = false;
                var p = child.Parent;
                while (p != null) {
                    p.isFiltered = false;
                    p.SetIsExpanded(true,false);
                    p = p.Parent;
                }
            } else {
                //if no match all childs with levels hide
                child.isFiltered = true;
            }
        }

        listBuilder.SetDirty();
    }
    #endregion

    #region Apply calibration to selected sheets

    /// <summary>
    /// The message mentions locked sheets only when some are selected. The caption counts editable
    /// sheets only.
    /// </summary>
    private void ButtonDoneClickHandler() {
        string message;
        if (countSelectedUneditableSheets == 0) {
            message = string.Format(UserText.Measurements_ChooseSheetsPopup_ApplyViewportsToEditableSheets,
                countSelectedEditableSheets);
        } else {
            message = string.Format(UserText.Measurements_ChooseSheetsPopup_ApplyViewportsToEditableAndUneditableSheets,
                countSelectedEditableSheets, countSelectedUneditableSheets);
        }

        var caption = string.Format(UserText.Measurements_ChooseSheetsPopup_ApplyToNSheets,
            countSelectedEditableSheets);
        
        MessageBoxPopup.Instance.ShowConfirmation(message, caption, UserText.Cancel, value => {
            if (value) {
                var cloneToSheets = new List<Sheet>();

                // The list is built before Close because Close releases and empties the tree.
                // Selected locked sheets are included. Only folders, unselected rows, rows without
                // sheet data and the source sheet are left out.
                foreach (var presenter in GetEnumerationOfAllChilds(root)) {
                    if (presenter.IsFolder || !presenter.IsSelected || presenter.SheetData == null ||
                        presenter.SheetData == sourceSheet)
                        continue;

                    cloneToSheets.Add(presenter.SheetData);
                }

                Close();
                callback?.Invoke(cloneToSheets);
            }
        });
    }
    #endregion

    #region Document preview

    private ChooseSheetsSheetPresenter sheetInPreview;

    /// <summary>
    /// Null clears the preview, the caption and the lock marker. Remembering the shown row lets
    /// RefreshSelection clear the preview once that row is deselected.
    /// </summary>
    private void ShowDocumentInfo(ChooseSheetsSheetPresenter doc) {
        if (doc == null) {
            view.DocumentPreview.Clear();
            view.DocumentNameCaption.text = string.Empty;
            view.DocumentLockedObject.SetActive(false);
        }
        else {
            view.DocumentPreview.Refresh(doc.SheetData);
            view.DocumentNameCaption.text = doc.Name;
            view.DocumentLockedObject.SetActive(doc.IsLocked);
        }

        sheetInPreview = doc;
    }
    #endregion

    #region Other

    /// <summary>
    /// Depth-first pre-order over the whole tree below presenter, ignoring filtering and expansion.
    /// Presenter itself is not yielded.
    /// </summary>
    private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllChilds(ChooseSheetsSheetPresenter presenter) {
        if (presenter.Childs == null) yield break;

        foreach (var child in presenter.Childs) {
            yield return child;
            foreach (var subchild in GetEnumerationOfAllChilds(child)) {
                yield return subchild;
            }
        }
    }
    #endregion

    #region Readonly preview of click list

    /// <summary>
    /// Runs on the view's tick: the list redraw comes first, then the selection counts if the
    /// selection changed since the last tick.
    /// </summary>
    private void TickHandler() {
        listBuilder.Tick();

        if (isSelectionDirty) {
            RefreshSelection();
        }
    }

    /// <summary>
    /// Rebuilds both counts from zero on each call, so repeated calls give the same result.
    /// </summary>
    private void RefreshSelection() {
        isSelectionDirty = false;

        var tree = GetEnumerationOfAllChilds(root);

        countSelectedEditableSheets = 0;
        countSelectedUneditableSheets = 0;

        foreach (var node in tree) {
            if (node.IsFolder || !node.IsSelected || node.SheetData == sourceSheet)
                continue; // not fill answer for folders, card sheet and sheets that unselected
            if (node.IsLocked) {
                countSelectedUneditableSheets++;
            } else {
                countSelectedEditableSheets++;
            }
        }

        view.ButtonDone.interactable = countSelectedEditableSheets > 0; //если есть хотя бы один разрешеннй - дай кнопку

        if (sheetInPreview != null && !sheetInPreview.IsSelected) {
            ShowDocumentInfo(null);
        }
    }

    /// <summary>
    /// Resetting the pivot makes arrow navigation after reopening start from the first row.
    /// </summary>
    private void Clear() {
        pivot = null;
        root.RunActionRecursive(s => s.Release());
        root.Childs.Clear();
        view.DocumentPreview.Clear();
    }

    /// <summary>
    /// Also switches the list builder, so its Tick does nothing while the popup is hidden.
    /// </summary>
    private void SetIsVisible(bool value) {
        view.Canvas.enabled = value;
        view.DocumentPreview.gameObject.SetActive(value);
        listBuilder.IsActive = value;
    }
    #endregion

    #region PickSheet Hotkeys

    /// <summary>
    /// Ctrl+A selects all, Left and Right collapse or expand, Enter acts as Done, and Escape
    /// presses Cancel. Up and Down go through a separate consumer that calls VerticalArrowsHandler.
    /// </summary>
    private void InitHotkeys() {
        triggers = new List<TriggerData>() {
            new TriggerData("Select All", SelectAllHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),

            new TriggerData("RightArrow", RightArrowHandler, KeyCode.RightArrow),
            new TriggerData("LeftArrow", LeftArrowHandler, KeyCode.LeftArrow),

            new TriggerData("Enter", EnterKeyHandler, KeyCode.Return),

            TriggerData.Generate(view.ButtonCancel,
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
        };

        verticalArrowConsumer = new UpDownArrowsConsumer();
        verticalArrowConsumer.HandleArrow += VerticalArrowsHandler;
    }

    /// <summary>
    /// Checks the button state, so Enter cannot confirm while Done is disabled.
    /// </summary>
    private void EnterKeyHandler() {
        if (!view.ButtonDone.interactable)
            return;

        ButtonDoneClickHandler();
    }

    /// <summary>
    /// An expanded folder collapses first. Otherwise selection moves to the parent, except from
    /// top-level rows, whose parent is root.
    /// </summary>
    private void LeftArrowHandler() {
        if (pivot == null)
            return;

        if (pivot.IsFolder && pivot.IsExpanded) {
            pivot.SetIsExpanded(false);
            listBuilder.SetDirty();
            return;
        }

        var parent = pivot.Parent;
        if (parent == null || parent == root)
            return;

        SelectSheet(parent);
    }

    /// <summary>
    /// Only expands. A folder that is already expanded stays as it is, and documents are ignored.
    /// </summary>
    private void RightArrowHandler() {
        if (pivot == null || !pivot.IsFolder)
            return;

        pivot.SetIsExpanded(true);
        listBuilder.SetDirty();
    }

    private void VerticalArrowsHandler(bool isDown, IReusableData inputData) {
        if (root == null || root.Childs == null || root.Childs.Count <= 0)
            return;

        ChooseSheetsSheetPresenter presenter = GetNextTargetForVerticalArrows(isDown);
        if (presenter != null)
            SelectSheet(presenter);
    }

    /// <summary>
    /// Keyboard selection replaces the whole selection with one row and recounts at once rather
    /// than waiting for the tick. It then scrolls that row into view.
    /// </summary>
    private void SelectSheet(ChooseSheetsSheetPresenter presenter) {
            pivot = presenter;

            ClearSelection();
            ToggleIsSelected(presenter, true);
            RefreshSelection();

            if (!presenter.IsFolder && presenter.SheetData != null) {
                ShowDocumentInfo(presenter);
            }

            listBuilder.FocusOnElement(presenter);
    }
    /// <summary>
    /// Example with visible rows A, B and C: from pivot B, down gives C and up gives A. From pivot
    /// C, down stays on C. From pivot A, up finds no earlier row and falls back to A, the first
    /// row. With no pivot, or a pivot that is filtered or under a collapsed folder, the first
    /// visible row is returned. An empty list gives null.
    /// </summary>
    ChooseSheetsSheetPresenter GetNextTargetForVerticalArrows(bool isDown) {
        IEnumerable<ChooseSheetsSheetPresenter> enumeration = GetEnumerationOfAllVisibleChilds(root);

        if (pivot == null) {
            foreach (var v in enumeration) {
                return v;
            }
        }
        else {
            ChooseSheetsSheetPresenter founded = null;
            ChooseSheetsSheetPresenter lastValue = null;

            var i = enumeration.GetEnumerator();
            while (i.MoveNext()) {
                var current = i.Current;
                if (current == pivot) {
                    if (isDown) {
                        if (i.MoveNext()) {
                            founded = i.Current;
                            break;
                        }

                        founded = current;
                        break;
                    }

                    founded = lastValue;
                    break;
                }

                lastValue = current;
            }

            if (founded == null) {
                foreach (var v in enumeration) {
                    return v;
                }
            }

            return founded;
        }

        return null;
    }

    /// <summary>
    /// Zero-based position of target in the enumeration, or -1 when it is absent.
    /// </summary>
    private int GetIndexOf(IEnumerable<ChooseSheetsSheetPresenter> enumeration, ChooseSheetsSheetPresenter target) {
        var i = 0;
        foreach (var row in enumeration) {
            if (target == row) {
                return i;
            } 
            i++;
        }

        return -1;
    }


    /// <summary>
    /// Row at zero-based index i, or null when the enumeration is shorter than that.
    /// </summary>
    private ChooseSheetsSheetPresenter GetElementAtIndex(IEnumerable<ChooseSheetsSheetPresenter> enumeration, int i) {
        var index = 0;
        foreach (var row in enumeration) {
            if (index == i) {
                return row;
            } 
            index++;
        }

        return null;
    }

    #endregion

    #region Input 2 Implementation

    private List<TriggerData> triggers;

    /// <summary>
    /// Folders are set directly by the recursion, so no ancestor recheck is needed.
    /// </summary>
    private void SelectAllHandler() {
            ToggleIsSelected(root, true);
    }

    /// <summary>
    /// The hotkey triggers and the arrow consumer see the input first. ConsumeAllData is then
    /// called on it after the popup's own handlers have run.
    /// </summary>
    public void Consume(IReusableData inputData) {
        Strategy.Consume(inputData, triggers);
        verticalArrowConsumer.Consume(inputData);
        inputData.ConsumeAllData();
    }

    private UpDownArrowsConsumer verticalArrowConsumer;

    public void Fill(Input2Log log) {
        log.Add("Choose Sheets Popup");
        TriggerData.Fill(log, triggers);
        verticalArrowConsumer.Fill(log);
    }
    #endregion
}
