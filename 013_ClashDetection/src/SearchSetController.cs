/*
 * Shows search sets and folders as a tree of row presenters inside a Unity window and applies
 * every user edit back through SSet.DataBridge. Sets loaded from DataBridge become flat rows in
 * topLevelRows and are then nested by ParentGUID, sorted, filtered by the text query and redrawn
 * through SearchSetListBuilder. Added, changed and deleted events from vim.Marker.api.SearchSets
 * update the tree in place while the window is active; otherwise they only set currentDataIsDirty,
 * and the next SetVisible(true) reloads everything. Pointer input arrives through the
 * IAdvancedGestureHandler methods and keys through the hotkey triggers, and both drive
 * SelectionData, drag and drop, and context menu actions. A default mode and a share mode swap
 * toolbars; in share mode the isShared flags on rows are only staged until Apply writes them.
 */
using amazon.lib;
using AppProfiler;
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project.Props5.Search;
using vim;
using Component = UnityEngine.Component;
using Vector2 = UnityEngine.Vector2;

#pragma warning disable 649

/// <summary>
/// Also acts as the window's gesture handler: the IAdvancedGestureHandler members further down
/// decide which pointer events this list consumes.
/// </summary>
public class SearchSetController : MonoBehaviour, IAdvancedGestureHandler
{
    /// <summary>
    /// Passed as the last DropdownOptions argument only for the "N items selected" caption that
    /// Init_ContextMenu adds when several rows are selected.
    /// </summary>
    public const int MaxWarningsInCaption = 10;
    public const float LEVEL_WIDTH = 8f;
    /// <summary>
    /// Mirrors HelperV5.UIElementHeight, the same per-row height that ScrollToCrt uses to find a
    /// row's bottom edge.
    /// </summary>
    public static float ROW_HEIGHT { get { return HelperV5.UIElementHeight; } }

    /// <summary>
    /// Raised at the start of most user actions, and also by ReapplyFilter, so search set events
    /// that reapply the filter raise it as well.
    /// </summary>
    public event Action OnInteracted;

    /// <summary>
    /// Raised with the single combined condition that ActivateSelectedSetsRequest builds, and only
    /// when the build result is DONE.
    /// </summary>
    public event Action<Condition> OnApplyClicked;

    /// <summary>
    /// Raised by AddSelectedSetsToFindItems with the collected sets even when that list is empty.
    /// </summary>
    public event Action<List<MarkerSearchSet>> AddSetsToFindItemsAndOpenRequested;

    /// <summary>
    /// Raised only for selection changes whose source is User, while the window is active and the
    /// collected list is not empty.
    /// </summary>
    public event Action<List<MarkerSearchSet>> OnUserRequested_AddSetsToFindItems;

    /// <summary>
    /// These four events only re-raise row events; the controller takes no action of its own on
    /// them, and subscribers decide what happens (for example by calling ActivateSet or
    /// OpenContextMenuOnCurrentPresenter).
    /// </summary>
    public event Action<SearchSetRowPresenter> Presenter_OnClick;
    public event Action<SearchSetRowPresenter> Presenter_OnDoubleClick;
    public event Action<SearchSetRowPresenter> Presenter_OnRightClick;
    public event Action<SearchSetRowPresenter> Presenter_OnActivateClicked;

    /// <summary>
    /// The import extensions keep the leading dot because StartImport compares them with
    /// Path.GetExtension, which returns the dot. The export constant has no dot because it only
    /// feeds the save dialog's extension filter.
    /// </summary>
    private const string daltaliaSearchSetExt = ".vimsst";
    private const string bradatiaSearchSetExtExport = "vimsst";
    private const string navisSearchSetExt = ".xml";

    /// <summary>
    /// Maps each filter label shown in the open file dialog to its pattern list; it is filled in
    /// Awake and passed unchanged to every import dialog.
    /// </summary>
    private Dictionary<string, string> importFilter;

    public static SearchSetController Instance
    {
        get { return Singleton<SearchSetController>.Instance; }
    }
    /// <summary>
    /// Sometimes we need to open window and call method to activate needed search set in one frame. But all preparations for activate and open this concrete search set executes in next frame.
    /// So you can learn which search set was the last activated.
    /// </summary>
    public static MarkerSearchSet LastSelectedSearchSet
    {
        // Assigned the last element of the collected set list by user selection changes and by
        // AddSelectedSetsToFindItems, and reset to null when a new project is loaded.
        get;
        private set;
    }

    public bool IsFinding
    {
        // True whenever the filter text is not empty, i.e. exactly while PassFilter results decide
        // row visibility.
        get { return !viewer.SimpliFilterView.IsNullOrEmpty; }
    }

    /// <summary>
    /// Both accessors fetch the singletons on every use instead of caching them.
    /// </summary>
    private SceneBuilder.ITreeModel treeModel { get { return SceneBuilder.Instance.TreeModel; } }
    private SearchSetViewer viewer { get { return SearchSetViewer.Instance; } }

    /// <summary>
    /// Handed to the mode objects that ChangeCurrentMode creates; it carries the controller and the
    /// selection, and its methods call back into this controller.
    /// </summary>
    private Context context;
    /// <summary>
    /// Works over the same topLevelRows list and is also the lookup used to find any row in the
    /// tree by GUID.
    /// </summary>
    private SSet.SelectionData SelectionData;

    private SelectionState selectionState;

    private SSet.DragAndDropData dragNDrop;

    private SSet.DaltaliaSetSorter daltaliaSetSorter;
    private SearchSetListBuilder listBuilder;
    /// <summary>
    /// Root rows of the tree. The same list instance is given to listBuilder, SelectionData and
    /// isShareModeAndHasFolders in Awake, so it is only ever changed in place and never reassigned.
    /// </summary>
    private List<SearchSetRowPresenter> topLevelRows;
    private List<AppProfiler.DropdownOptions> contextMenuOptions;
    /// <summary>
    /// Sorts rows deepest first before deletion (see RemoveComparer).
    /// </summary>
    private RemoveComparer removeComparer;
    private List<SearchSetRowPresenter> rowsBuffer;
    /// <summary>
    /// One scratch list shared by delete, import and export. Export fills it before its dialog
    /// opens and reads it again in the dialog callback.
    /// </summary>
    private List<MarkerSearchSet> setsBuffer;
    private List<MarkerSearchSet> importedSetsBuffer;
    /// <summary>
    /// Identifies this controller to the shared input window, so SetVisible(false) can close the
    /// rename prompt this controller opened.
    /// </summary>
    private PropsHelper.InputWindow.Connector inputWindowConnector = new PropsHelper.InputWindow.Connector("Search set controller");

    /// <summary>
    /// One builder shared by every row presenter, which use it to build broken-status text.
    /// </summary>
    private StringBuilder brokenStatusStrBuilder;
    private WidthChangeObserver mainScrollViewportObs;
    private DragAndDropHelper dragAndDropHelper;

    public bool IsActive
    {
        get
        {
            return isActive;
        }
        set
        {
            // isActive is written first so the stored flag is current even when listBuilder does
            // not exist yet; Awake copies the value into listBuilder once it creates it.
            isActive = value;

            if (listBuilder != null)
            {
                listBuilder.IsActive = value;
            }
        }
    }
    /// <summary>
    /// Gates the set event handlers: while false they only mark the data dirty instead of touching
    /// the rows.
    /// </summary>
    private bool isActive;
    /// <summary>
    /// Written by SetWindowState and read when added sets reset the list builder's shared mode.
    /// </summary>
    private SSet.StateEnum CurrentState;
    private SSet.ISetMode currentMode;
    /// <summary>
    /// While the collapsed content is shown, IsConsumedByWindowRect returns false for every point,
    /// so the list ignores pointer input.
    /// </summary>
    private bool isWindowCollapsed { get { return viewer.layoutElement.collapsedContent.activeSelf; } }
    private SearchSetFactory factory;

    private SelInspector.ScrollOnBorder scrollWhileDrag;

    /// <summary>
    /// Starts true so the first SetVisible(true) loads the sets; event handlers set it again while
    /// the window is inactive.
    /// </summary>
    private bool currentDataIsDirty = true;
    private UpDownArrowsConsumer arrowConsumer;
    private List<TriggerData> triggers;
    private CanCreateFolder canCreateFolder;
    private CanShareSearchSet canShareSearchSet;
    /// <summary>
    /// Kept so that a new ScrollTo stops a scroll that is still waiting for its next frame, which
    /// means the latest target wins.
    /// </summary>
    private Coroutine scrollingCoroutine;
    private IsShareModeAndNoFolders isShareModeAndHasFolders;

    /// <summary>
    /// Last pointer position seen by DragStartHandler and Drag; EndDragHandler uses it because the
    /// end callback receives no position.
    /// </summary>
    private Vector2 lastMousePos;

    private void Awake()
    {
        // The helper calls DragStartHandler when a press turns into a drag and EndDragHandler when
        // it ends; its Tick runs in Update only while the window is active.
        dragAndDropHelper = new DragAndDropHelper(DragStartHandler, EndDragHandler);

        mainScrollViewportObs = new WidthChangeObserver(viewer.mainScroll.viewport);
        // A change in viewport width recalculates the content width, because the viewport width is
        // the lower bound of that width.
        mainScrollViewportObs.OnChanged += RecalculateMainContentWidth;

        brokenStatusStrBuilder = new StringBuilder();
        importFilter = new Dictionary<string, string>()
        {
            { "All", "*.xml;*.vimsst" },
            { "*.xml", "*.xml" },
            { "*.vimsst", "*.vimsst" }
        };

        setsBuffer = new List<MarkerSearchSet>();
        rowsBuffer = new List<SearchSetRowPresenter>();
        removeComparer = new RemoveComparer();
        daltaliaSetSorter = new SSet.DaltaliaSetSorter();

        InitHotkeys();
        context = new Context() { controller = this };
        // Auto-scrolls the main scroll while the pointer is held near its borders during a drag;
        // each state change updates the top and bottom border indicators.
        scrollWhileDrag = new SelInspector.ScrollOnBorder(viewer.mainScroll, viewer.mainScroll.viewport, 0.05f, false, true, 40f);
        scrollWhileDrag.OnUpdateState += WhileScroll_OnStateChanged;
        factory = new SearchSetFactory(viewer);
        topLevelRows = new List<SearchSetRowPresenter>();

        // listBuilder must exist before dragNDrop below, which subscribes listBuilder.SetDirty to
        // its redraw request.
        listBuilder = new SearchSetListBuilder(topLevelRows, this, viewer.linkedScrolls);
        listBuilder.IsActive = IsActive;

        SelectionData = new SSet.SelectionData(topLevelRows);

        isShareModeAndHasFolders = new IsShareModeAndNoFolders(topLevelRows);
        // SetHandlerAndRefresh both installs the handler and applies the current value, so the "no
        // folders" layer starts in the right state.
        isShareModeAndHasFolders.SetHandlerAndRefresh(value =>
        {
            viewer.NoFoldersForShareLayer.SetActive(value);
        });

        dragNDrop = new SSet.DragAndDropData(viewer.dropDownGhost, SelectionData);
        dragNDrop.OnStartDrag += DragAndDrop_OnStartDrag;
        dragNDrop.OnEndDrag += DragAndDrop_OnEndDrag;
        dragNDrop.RequestListBuilderSetDirty += listBuilder.SetDirty;

        // Context is a struct and the mode objects are constructed from it, so selectionData must
        // be filled in before EnterToDefaultMode runs below.
        context.selectionData = SelectionData;

        viewer.createFoldeeButton.onClick.AddListener(() => CreateFolder(false));
        viewer.openContextMenuButton.BeforeOpening += OpenContextMenuBtn_ClickHandler;
        viewer.importButton.onClick.AddListener(ImportButton_ClickHandler);
        viewer.exportButton.onClick.AddListener(ExportButton_ClickHandler);
        viewer.shareButton.onClick.AddListener(ShareBtn_ClickHandler);
        viewer.buttonApply.onClick.AddListener(Share_ApplyBtn_ClickHandler);
        viewer.buttonCancel.onClick.AddListener(Share_CancelBtn_ClickHandler);
        viewer.buttonBack.onClick.AddListener(Share_CancelBtn_ClickHandler);
        viewer.MainCheckboxBtn.onClick.AddListener(MainCheckbox_OnClick);
        viewer.ButtonShareModeCreateNewFolder.onClick.AddListener(ButtonShareModeCreateNewFolder_ClickHandler);

        canCreateFolder = new CanCreateFolder();
        canCreateFolder.SetHandlerAndRefresh(value =>
        {
            viewer.createFoldeeButton.interactable = value;
        });

        canShareSearchSet = new CanShareSearchSet();
        canShareSearchSet.SetHandlerAndRefresh(CanShareSearchSetsValueChangedHandler);

        // The add and delete subscriptions also refresh the "share mode with no folders" flag,
        // because they change which root rows exist.
        vim.Marker.api.SearchSets.OnAdded += list =>
        {
            OnAddSearchSetHandler(list);
            isShareModeAndHasFolders.OnAddOrRemovedSets();
        };
        vim.Marker.api.SearchSets.OnChanged += OnChangeSearchSetHandler;
        vim.Marker.api.SearchSets.OnDeleted += list =>
        {
            OnDeleteSearchSetHandler(list);
            isShareModeAndHasFolders.OnAddOrRemovedSets();
        };

        LoadedProject.OnProjectWasChanged += LoadedProject_OnChangeCurrentProj;
        viewer.OnClickOnContentArea += OnClickNowhere;

        SelectionData.OnSelectionChanged += SelectionData_OnSelectionChanged;
        SelectionData.OnScrollToRowRequested += SelectionData_OnScrollToRowRequested;

        EnterToDefaultMode();

        // On non-tablet devices the content header is hidden and the body is stretched up to the
        // top edge.
        if (!GlobalObservers.Is_Tablet.Value)
        {
            viewer.ContentHeaderObject.SetActive(false);
            viewer.ContentBodyRT.offsetMax = new Vector2(viewer.ContentBodyRT.offsetMax.x, 0);
        }

        viewer.OnSizeChanged += Viewer_SizeChangeHandler;

        // In share mode Apply and Cancel appear only after something changed; until then only Back
        // is shown.
        HasChangesInShareMode.SetHandlerAndRefresh((value) =>
        {
            viewer.buttonApply.gameObject.SetActive(value);
            viewer.buttonCancel.gameObject.SetActive(value);
            viewer.buttonBack.gameObject.SetActive(!value);
        });

        // Filter text changes reach RefreshFilterImpHandler; the filter object is created by its
        // field initializer, so it is ready here.
        filter.OnFilterChanged += RefreshFilterImpHandler;
        filter.ConnectRequest(new StringFilterRequest5(viewer.SimpliFilterView));
    }

    private void Update()
    {
        // The list builder ticks every frame even while inactive, while the drag ghost follows the
        // mouse only during a drag.
        listBuilder.Tick();

        if (dragNDrop.IsDragging)
        {
            viewer.dropDownGhost.UpdatePositionByMouse();
        }

        // The width observer and drag helper tick only while the window is active, so hidden
        // windows neither resize nor start drags.
        if (isActive)
        {
            mainScrollViewportObs.Tick();
            dragAndDropHelper.Tick();
        }
    }

    public void SetVisible(bool value)
    {
        // When shown, a pending dirty state triggers a full reload, and the list is marked for
        // redraw in either case.
        if (value)
        {
            if (currentDataIsDirty)
            {
                currentDataIsDirty = false;
                RefreshDrawedData();
            }

            listBuilder.SetDirty();
        }

        // IsActive still holds the old value here, so the rename prompt is closed only on a real
        // transition from shown to hidden.
        if (IsActive && !value)
        {
            inputWindowConnector.CallCloseWindow();
        }

        IsActive = value;
        viewer.SetVisible(value);
    }

    /// <summary>
    /// Returns the selected search set for update if exactly one editable search set (not a folder) is selected.
    /// </summary>
    public MarkerSearchSet GetSelectedSetToUpdate()
    {
        MarkerSearchSet selectedSet = null;
        if (SelectionData.OnlyOneSelected)
        {
            SearchSetRowPresenter presenter = SelectionData.GetSelectedPresenter();
            // Folders are excluded, and a shared set counts as editable only when the user has
            // share rights (see CanEditSearchSet).
            if (presenter != null && !presenter.IsFolder && CanEditSearchSet(presenter))
            {
                selectedSet = presenter.markerSearchSet;
            }
        }
        return selectedSet;
    }

    private void ShareMode_SetHasChangedToTrue()
    {
        HasChangesInShareMode.Value = true;
    }

    private void ButtonShareModeCreateNewFolder_ClickHandler()
    {
        CreateFolder(true);
    }

    private void Viewer_SizeChangeHandler(Vector2 size)
    {
        RefreshTextRTSize(size, viewer.TextNoSharedFolderBody);
        RefreshTextRTSize(size, viewer.TextNoSharedFolderTitle);
    }

    /// <summary>
    /// Sizes a text rect to the full window width and to the height its text needs when wrapped at
    /// width size.x minus 24. For example, a 300-wide window wraps the text at 276 while the rect
    /// stays 300 wide.
    /// </summary>
    private void RefreshTextRTSize(Vector2 size, Text text)
    {
        float padding = 24f;
        RectTransform textRT = text.rectTransform;

        TextGenerator textGen = new TextGenerator(text.text.Length);

        TextGenerationSettings textGenSettings =
            text.GetGenerationSettings(new Vector2(size.x - padding, padding));

        float preferredHeight =
            textGen.GetPreferredHeight(text.text, textGenSettings);

        textRT.sizeDelta = new Vector2(size.x, preferredHeight);
    }

    /// <summary>
    /// A change in share rights toggles the share button and reapplies the current filter.
    /// </summary>
    private void CanShareSearchSetsValueChangedHandler(bool value)
    {
        viewer.shareButton.interactable = value;
        ReapplyFilter();
    }

    private void ShareBtn_ClickHandler()
    {
        OnInteracted?.Invoke();

        // Without share rights the user gets an error and share mode is never entered.
        if (!canShareSearchSet.Value)
        {
            MessageBoxPopup.Instance.ShowError(UserText.SS_HasntRightsToShare);
            return;
        }

        EnterToShareMode();
    }

    private void Share_CancelBtn_ClickHandler()
    {
        // Reverts every root row's staged isShared flag to WasShared before leaving share mode, so
        // the cancelled edits disappear.
        RefreshRowsIsSharedByWasShared();
        OnInteracted?.Invoke();
        EnterToDefaultMode();
    }

    private void Share_ApplyBtn_ClickHandler()
    {
        // Without share rights, Apply behaves the same as Cancel.
        if (canShareSearchSet.Value)
        {
            var changedSets = new List<MarkerSearchSet>();
            foreach (var set in topLevelRows)
            {
                // Only root rows whose staged flag differs from WasShared are written. The new
                // share value is pushed through RunActionRecursive to the row's subtree, and the
                // sets it visits are saved together in one UpdateSearchSets call.
                if (set.isShared != set.WasShared)
                {
                    set.markerSearchSet.share = set.isShared ? MarkerSearchSet.ShareEnum.Everyone : MarkerSearchSet.ShareEnum.Personal;
                    set.RunActionRecursive(child =>
                    {
                        child.markerSearchSet.share = set.isShared ? MarkerSearchSet.ShareEnum.Everyone : MarkerSearchSet.ShareEnum.Personal;
                        child.SetIsShared(set.isShared);
                        changedSets.Add(child.markerSearchSet);
                    });
                }
            }

            ResultInfo res = SSet.DataBridge.UpdateSearchSets(changedSets);
            // A failed save is only logged; default mode is entered whatever the result.
            if (!res.IsOk)
            {
                Debug.LogError("Can't share search sets. Reason: " + res);
            }

            EnterToDefaultMode();
            OnInteracted?.Invoke();
        }
        else
        {
            Share_CancelBtn_ClickHandler();
        }
    }

    private void RefreshRowsIsSharedByWasShared()
    {
        foreach (var row in topLevelRows)
        {
            row.SetIsShared(row.WasShared);
        }
    }

    private void ExpandPathByUser(SearchSetRowPresenter target)
    {
        foreach (var row in topLevelRows)
        {
            SetPresenterIsOpenedByUser(row, target);
        }
    }

    /// <summary>
    /// Opens every row on the path whose subtree contains the target GUID. SetIsOpen gets true as
    /// its second argument, as a user's expand click does, whereas filtering passes false.
    /// </summary>
    private void SetPresenterIsOpenedByUser(SearchSetRowPresenter row, SearchSetRowPresenter target)
    {
        var hasChild = row.HasChildRecursive(target.markerSearchSet.GUID);
        if (hasChild)
        {
            row.SetIsOpen(true, true);
            foreach (var child in row.children)
            {
                SetPresenterIsOpenedByUser(child, target);
            }
        }
    }

    /// <summary>
    /// Rebuilds the context menu from the current selection each time it opens; the option list is
    /// reused and cleared rather than reallocated.
    /// </summary>
    private void Init_ContextMenu()
    {
        if (contextMenuOptions == null)
        {
            contextMenuOptions = new List<AppProfiler.DropdownOptions>();
        }
        else
        {
            contextMenuOptions.Clear();
        }

        var selectedPresenters = SelectionData.GetAllSelectedPresenters();

        // hasChanges is false when the project disables all change operations, and that disables
        // rename, delete, duplicate and share.
        var hasChanges = !LoadedProject.AllChangeOperationsDisabled();

        var hasBroken = selectedPresenters.Find(r => r.IsBroken) != null;
        // True when any selected row is a folder, whatever its share state; any folder in the
        // selection disables Duplicate.
        var hasSharedFolder = selectedPresenters.Find(r => r.markerSearchSet.Role == MarkerSearchSet.NodeRole.Folder) != null;

        var anySelected = SelectionData.AnySelected;
        // cantSelectTogether means more than one row is selected; it hides the name header and
        // Rename, and disables Duplicate.
        var cantSelectTogether = anySelected && SelectionData.MoreThanOneSelected;

        var hasRightsAndOnlyOneSsSelected = hasChanges & anySelected && SelectionData.OnlyOneSelected && CanEditSearchSet(selectedPresenters[0]);

        // Delete is enabled only when every selected row passes CanEditSearchSet.
        var hasRightsForModify = hasChanges && selectedPresenters.Find(s => !CanEditSearchSet(s)) == null;

        var enableDuplicate = hasChanges && !cantSelectTogether && !hasSharedFolder && !hasBroken;

        // Share or Unshare is offered only when the user has share rights and every selected row
        // is a folder at hierarchy level 0.
        var multyRegularSelReadyToShare = hasChanges && canShareSearchSet.Value && anySelected &&
            !selectedPresenters.Exists(p => !p.IsFolder || p.HierarchyLevel != 0);

        if (!cantSelectTogether)
        {
            contextMenuOptions.Add(new DropdownOptions(selectedPresenters[0].Name.ToUpper() + ":", null, viewer.selectedNameDropdownElement));
        }

        contextMenuOptions.Add(new DropdownOptions(string.Format(UserText.OpenIn, UserText.FindObjects), null, null, AddSelectedSetsToFindItems));
        contextMenuOptions.Add(new DropdownOptions(UserText.SS_FindAll, null, null, ActivateSelectedSetsRequest));
        if (multyRegularSelReadyToShare)
        {
            // The label is Share if any selected folder is unshared. Choosing it sets all of them
            // to that value and saves only the ones whose flag differs; for example, with one
            // shared and one personal folder, "Share" saves just the personal one.
            var setShare = !selectedPresenters.TrueForAll(p => p.isShared);
            contextMenuOptions.Add(new DropdownOptions(setShare ? UserText.Share : UserText.Unshare, null, null, () =>
            {
                List<MarkerSearchSet> setsToUpdate = new List<MarkerSearchSet>();
                selectedPresenters.ForEach(p =>
                {
                    if (p.isShared != setShare)
                    {
                        p.markerSearchSet.share = setShare ? MarkerSearchSet.ShareEnum.Everyone : MarkerSearchSet.ShareEnum.Personal;
                        setsToUpdate.Add(p.markerSearchSet);
                    }
                });
                SSet.DataBridge.UpdateSearchSets(setsToUpdate);
            }));
        }

        if (!cantSelectTogether)
        {
            contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, () =>
            {
                RenamePresenter(selectedPresenters[0]);
            }, 0, hasRightsAndOnlyOneSsSelected));
        }

        contextMenuOptions.Add(new DropdownOptions(UserText.SS_CreateFolder, null, null, () => CreateFolder(false), 0, canCreateFolder.Value));

        if (!GlobalObservers.Is_Tablet.Value)
        {
            contextMenuOptions.Add(new DropdownOptions(UserText.Export, null, null, ExportButton_ClickHandler));
        }

        contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, () => RemovePresenters(selectedPresenters), 0, hasRightsForModify));
        contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateSet, 0, enableDuplicate));

        var visaulProps = LSingleton<AppearanceProfilerFilterData>.Instance;
        // Visual operations (color, transparency and so on) are listed only when no selected row
        // is broken.
        if (!hasBroken == true)
        {
            visaulProps.BuildVisualOptionsList(
                contextMenuOptions,
                ApplyVisualOperationToSelectedSets,
                1,
                false
                );
        }


        // With several rows selected, a caption showing the selected count is appended at the end.
        if (cantSelectTogether)
        {
            contextMenuOptions.Add(new DropdownOptions(String.Format(UserText.Properties_ItemsSelectedMessage, SelectionData.SelectedCount), null, viewer.countSelectedDropdownElement, null, SearchSetController.MaxWarningsInCaption));
        }

        viewer.contextMenu.SetOptions(contextMenuOptions);
    }

    private void RenamePresenter(SearchSetRowPresenter presenter)
    {
        // The input window opens prefilled with the current name.
        WaitForNewName(UserText.SS_Renaming, UserText.SS_EnterTheNewName, presenter.markerSearchSet.Name, str =>
            {
                var oldName = presenter.markerSearchSet.Name;
                // The new name is applied locally at once, and the callback restores the old name
                // if the save reports it was not done.
                presenter.markerSearchSet.Name = str;
                Action<bool> callback = (done) =>
                    {
                        if (!done)
                        {
                            presenter.markerSearchSet.Name = oldName;
                        }
                    };
                SSet.DataBridge.UpdateSearchSets(new List<MarkerSearchSet>() { presenter.markerSearchSet }, callback);
            });
    }

    /// <summary>
    /// Personal rows are always editable; shared rows need share rights.
    /// </summary>
    private bool CanEditSearchSet(SearchSetRowPresenter row)
    {
        if (row.isShared
            && !canShareSearchSet.Value)
        {
            return false;
        }

        return true;
    }

    private void ApplyVisualOperationToSelectedSets(SceneBuilder.VisualOperationEnum op)
    {
        // Folders in the selection contribute their sets, and all of them are combined into one
        // condition with Any resolution.
        var selectedSetsToVisualOP = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
        SSet.DataBridge.BuildConditionList(
            Set.ResolutionEnum.Any,
            selectedSetsToVisualOP,
            (result, condition, errors) =>
            {
                if (result == SSet.DataBridge.BuildListResult.DONE)
                {
                    // Color and Transparent open a picker and apply only after the user picks.
                    // IsolateInTransparency uses its default data, and every other operation is
                    // applied without parameters.
                    if (op == SceneBuilder.VisualOperationEnum.Color)
                    {
                        CallColorPickerForSelectedSets(condition);
                        return;
                    }
                    else if (op == SceneBuilder.VisualOperationEnum.Transparent)
                    {
                        Statistics.AddVisualOPStat(StatActionType.ResultsVisualOp, op);
                        CallTransparencyMenu(condition);
                        return;
                    }
                    else if (op == SceneBuilder.VisualOperationEnum.IsolateInTransparency)
                    {
                        Statistics.AddVisualOPStat(StatActionType.ResultsVisualOp, op);
                        SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
                        return;
                    }

                    Statistics.AddVisualOPStat(StatActionType.ResultsVisualOp, op);
                    SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateParametless(op));
                }
                else if (result == SSet.DataBridge.BuildListResult.DONE_WITH_ERRORS)
                {
                    Trace.Warning(ListUtil.FormStringGeneric(errors, "\n"));
                }
            });
    }

    private void CallTransparencyMenu(SetCondition condition)
    {
        var dropDown = viewer.DropdownTransparencyPicker;
        var options = TransparencyV5.CreateDropdownLocalizedOptions(level =>
        {
            HandleTransparencyPicked(condition, level);
        }, () =>
        {
            HandleResetTransparency(condition);
        });
        dropDown.SetOptions(options);

        // The transparency dropdown is anchored to the context menu element clicked last, or to
        // the mouse when there is none.
        var lastClicked = viewer.contextMenu.LastClickedElement;
        if (lastClicked != null)
        {
            dropDown.OpenByRectWithoutOffsets(lastClicked.transform as RectTransform);
        }
        else
        {
            dropDown.OpenByMouse();
        }
    }

    private void HandleResetTransparency(SetCondition condition)
    {
        SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetTransparency));
    }

    private void HandleTransparencyPicked(SetCondition condition, TransparencyV5.Level level)
    {
        SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateTransparency(level));
    }

    private void CallColorPickerForSelectedSets(SetCondition condition)
    {
        Action onCancel = () =>
        {
        };
        // Reset goes back through ApplyVisualOperationToSelectedSets, which builds a fresh
        // condition from the current selection instead of reusing the condition captured here.
        Action onExplicitReset = () =>
        {
            ApplyVisualOperationToSelectedSets(SceneBuilder.VisualOperationEnum.ResetColor);
        };
        Action<Color32> onColor = (color) =>
        {
            Statistics.AddVisualOPStat(StatActionType.ResultsVisualOp, SceneBuilder.VisualOperationEnum.Color);
            SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateColor(color));
        };
        ui5.ColorPickerScreen.Instance.OpenWithLastUsedColor(onCancel, onExplicitReset, onColor);
    }

    private void OpenContextMenu()
    {
        // Does nothing without a selection, so the menu never opens empty-handed.
        if (!SelectionData.AnySelected)
            return;

        viewer.contextMenu.OpenByMouse();
    }

    private void RemovePresenters(List<SearchSetRowPresenter> selectedPresetners)
    {
        // Deletion is offered only for a non-empty list in which every row is editable; otherwise
        // nothing happens, and no message is shown.
        if (selectedPresetners.Count > 0 &&
            selectedPresetners.Find(s => !CanEditSearchSet(s)) == null)
        {
            MessageBoxPopup.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage, UserText.Delete, UserText.Cancel
               , (value) =>
               {
                   if (value == true)
                   {
                       rowsBuffer.Clear();
                       // The rows actually removed come from SelectionData.GetRowsForRemove, not
                       // from the list passed in.
                       SelectionData.GetRowsForRemove(rowsBuffer);
                       // Deepest rows go first: selected rows at levels 0, 2 and 1 are removed in
                       // the order 2, 1, 0.
                       rowsBuffer.Sort(removeComparer);

                       setsBuffer.Clear();
                       foreach (var item in rowsBuffer)
                       {
                           setsBuffer.Add(item.markerSearchSet);
                       }

                       SSet.DataBridge.RemoveSearchSets(setsBuffer);

                       // The selection is cleared before the buffers are emptied; the deleted rows
                       // themselves leave the tree through the delete event handler.
                       SelectionData.ClearSelection(true);

                       setsBuffer.Clear();
                       rowsBuffer.Clear();
                   }
               });
        }
    }

    private void DragAndDrop_OnStartDrag()
    {
        listBuilder.SetDirty();
        listBuilder.SetIsDraggingState(true);
    }

    /// <summary>
    /// Border indicators are hidden explicitly, because the auto-scroller may have left one on when
    /// the drop happened near an edge.
    /// </summary>
    private void DragAndDrop_OnEndDrag()
    {
        listBuilder.SetIsDraggingState(false);
        listBuilder.SetDirty();

        viewer.TopScrollBorder.SetActive(false);
        viewer.BottomScrollBorder.SetActive(false);
    }

    /// <summary>
    /// Applies a batch of new sets to the tree while the window is active, and only marks the data
    /// dirty while it is hidden.
    /// </summary>
    private void OnAddSearchSetHandler(List<MarkerSearchSet> sets)
    {
        if (IsActive)
        {
            foreach (MarkerSearchSet set in sets)
            {
                AddOrUpdateSet(set);
            }

            // The second pass re-parents every row after the whole batch exists. A set whose
            // parent comes later in the same batch was left at the root by AddOrUpdateSet and is
            // moved under its parent here.
            foreach (MarkerSearchSet set in sets)
            {
                var addedRow = SelectionData.FindRowByGUID(set.GUID);
                if (addedRow != null)
                {
                    RefreshParent(addedRow);
                }
            }

            SortAllRows();
            listBuilder.SetSharedMode(CurrentState == SSet.StateEnum.Share);
            RefreshBrokenState();
            RefreshIsShareState();
            // Any added set counts as a change for share mode's Apply and Cancel buttons.
            ShareMode_SetHasChangedToTrue();
        }
        else
        {
            currentDataIsDirty = true;
        }

        // Width and filter are refreshed even while inactive.
        RecalculateMainContentWidth();
        ReapplyFilter();
    }

    private void PlayCreatingAnimation(SearchSetRowPresenter presenter)
    {
        presenter.PlayCreateAnimation();
    }

    /// <summary>
    /// Reuses the row that has the same GUID, updating its data and releasing it; otherwise it
    /// spawns a new root row. Either way RefreshParent then moves the row under its parent when
    /// that parent is already in the tree.
    /// </summary>
    private SearchSetRowPresenter AddOrUpdateSet(MarkerSearchSet set)
    {
        var presenter = SelectionData.FindRowByGUID(set.GUID);

        if (presenter != null)
        {
            presenter.UpdateSet(set);
            presenter.Release();
        }
        else
        {
            presenter = SpawnData(set);
        }

        RefreshParent(presenter);
        return presenter;
    }

    private void OnDeleteSearchSetHandler(List<MarkerSearchSet> sets)
    {
        // The filter is reapplied first, even when the window is hidden.
        ReapplyFilter();

        if (!IsActive)
        {
            currentDataIsDirty = true;
            return;
        }

        var needRefreshSelection = false;
        // For each deleted set that has a row, the row and its subtree are released and the row is
        // detached from its parent, or from the root list when no row matches its ParentGUID. Sets
        // with no row are skipped.
        foreach (MarkerSearchSet set in sets)
        {
            SearchSetRowPresenter presenter = SelectionData.FindRowByGUID(set.GUID);
            SearchSetRowPresenter parent = SelectionData.FindRowByGUID(set.ParentGUID);

            if (presenter != null)
            {
                if (presenter.IsSelected)
                {
                    needRefreshSelection = true;
                }

                presenter.RunActionRecursive(r => r.Release());

                if (parent == null)
                {
                    topLevelRows.Remove(presenter);
                }
                else
                {
                    parent.RemoveChild(presenter);
                }
            }
        }

        // The selection is recomputed only when a removed row was selected.
        if (needRefreshSelection)
        {
            SelectionData.RefreshSelection(SSet.SelectionData.ChangesSource.Default);
        }

        listBuilder.SetDirty();
        RefreshBrokenState();
        RefreshIsShareState();
        RecalculateMainContentWidth();
    }

    private void OnChangeSearchSetHandler(List<MarkerSearchSet> sets)
    {
        if (IsActive)
        {
            foreach (MarkerSearchSet set in sets)
            {
                var presenter = SelectionData.FindRowByGUID(set.GUID);

                if (presenter != null)
                {
                    // The tree position is fixed after the set data is swapped in.
                    presenter.UpdateSet(set);
                    RefreshParent(presenter);

                    // The updated row and its subtree are released after the move. Changed sets
                    // that have no row are ignored here; they are not added.
                    presenter.RunActionRecursive(r => r.Release());
                }
            }
        }
        else
        {
            currentDataIsDirty = true;
            return;
        }

        SortAllRows();
        RefreshBrokenState();
        RefreshIsShareState();
        RecalculateMainContentWidth();
        ReapplyFilter();
    }

    /// <summary>
    /// Moves a row when its position in the tree disagrees with its set's ParentGUID, with the root
    /// written as Guid.Empty. For example, a row under folder A whose set now names folder B is
    /// taken out of A and added to B, and B's children are re-sorted.
    /// </summary>
    private void RefreshParent(SearchSetRowPresenter presenter)
    {
        SearchSetRowPresenter parent = FindParent(presenter);
        if ((parent == null ? Guid.Empty : parent.GUID) != presenter.markerSearchSet.ParentGUID)
        {
            if (parent == null)
            {
                topLevelRows.Remove(presenter);
            }
            else
            {
                parent.RemoveChild(presenter);
            }
            if (presenter.markerSearchSet.ParentGUID == Guid.Empty)
            {
                topLevelRows.Add(presenter);
                presenter.SetHierarchyLevel(0);
                topLevelRows.Sort(SearchSetComparer);
                presenter.Parent = null;
            }
            else
            {
                // If the new parent row does not exist yet, the row is kept at the top level
                // until a later pass finds its parent.
                SearchSetRowPresenter newParent = SelectionData.FindRowByGUID(presenter.markerSearchSet.ParentGUID);
                if (newParent != null)
                {
                    newParent.AddChild(presenter);
                    newParent.children.Sort(SearchSetComparer);
                    presenter.Parent = newParent;
                }
                else
                {
                    topLevelRows.Add(presenter);
                    presenter.SetHierarchyLevel(0);
                    presenter.Parent = null;
                }
            }
        }
    }

    /// <summary>
    /// Linear scan over every row, checking whether its children list holds the target, so each
    /// call costs time proportional to the tree size.
    /// </summary>
    private SearchSetRowPresenter FindParent(SearchSetRowPresenter target)
    {
        foreach (var item in SelectionData.GetEnumerationOfAll())
        {
            if (item.children.Contains(target))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Rows are refreshed in reverse of the order StartBuildIsBrokenStack pushes them, one root
    /// subtree at a time.
    /// </summary>
    private void RefreshBrokenState()
    {
        Stack<SearchSetRowPresenter> presenters = new Stack<SearchSetRowPresenter>();

        foreach (SearchSetRowPresenter item in topLevelRows)
        {
            presenters.Clear();
            item.StartBuildIsBrokenStack(presenters);
            while (presenters.Count > 0)
            {
                presenters.Pop().RefreshIsBrokenReasons();
            }
        }
    }

    private void SelectionData_OnScrollToRowRequested(SearchSetRowPresenter row)
    {
        ScrollTo(row);
    }

    private void OnClickNowhere()
    {
        OnInteracted?.Invoke();
        SelectionData.ClearSelection(true);
    }

    private void RefreshFilterImpHandler()
    {
        OnInteracted?.Invoke();

        // Creating folders is blocked while filter text is present.
        canCreateFolder.SetIsBlockedByFilter(!viewer.SimpliFilterView.IsNullOrEmpty);

        if (viewer.SimpliFilterView.IsNullOrEmpty)
        {
            // Clearing the filter restores each row's user-chosen open state and removes the
            // filtered flag. The main checkbox returns only on tablets in default mode.
            foreach (SearchSetRowPresenter item in topLevelRows)
            {
                item.RunActionRecursive(r =>
                {
                    r.ReturnToUserOpenState();
                    r.isFilteredBySearching = false;
                });
            }
            viewer.MainCheckboxBtn.gameObject.SetActive(GlobalObservers.Is_Tablet.Value && currentMode?.currentState == SSet.StateEnum.Default);
        }
        else
        {
            ReapplyFilter();
        }

        listBuilder.SetDirty();
    }

    private void ReapplyFilter()
    {
        OnInteracted?.Invoke();

        // With empty filter text only OnInteracted fires and nothing is recomputed.
        if (!viewer.SimpliFilterView.IsNullOrEmpty)
        {
            foreach (SearchSetRowPresenter row in topLevelRows)
            {
                PassFilter(row);
            }
            // The selected row's branch is opened and scrolled into view, so the selection stays
            // visible inside the filtered tree.
            if (SelectionData.AnySelected)
            {
                var selected = SelectionData.GetSelectedPresenter();
                OpenBranch(selected);
                ScrollTo(selected);
            }
            viewer.MainCheckboxBtn.gameObject.SetActive(false);

            listBuilder.SetDirty();
        }
    }

    /// <summary>
    /// Post-order check: a row passes if its own name matches or any descendant passes, and it is
    /// opened only when a descendant passes. For example, with query "door", a folder "Walls"
    /// holding "Doors" stays visible and opens, while a matching folder with no matching child
    /// stays closed.
    /// </summary>
    private bool PassFilter(SearchSetRowPresenter presenter)
    {
        bool containsInChildren = false;
        if (presenter.children != null)
        {
            foreach (SearchSetRowPresenter child in presenter.children)
            {
                // The |= operator evaluates every child, so every descendant gets its filtered
                // flag set, not just the rows up to the first match.
                containsInChildren |= PassFilter(child);
            }
        }

        bool passFilter = containsInChildren || filter.PassFilter(presenter.Name);

        presenter.isFilteredBySearching = !passFilter;

        presenter.SetIsOpen(containsInChildren, false);
        return passFilter;
    }

    private void WhileScroll_OnStateChanged()
    {
        // verScrolling is 1 while scrolling at the top border and -1 at the bottom border; any
        // other value hides both indicators.
        var state = scrollWhileDrag.verScrolling;
        viewer.TopScrollBorder.SetActive(state == 1);
        viewer.BottomScrollBorder.SetActive(state == -1);
    }

    private void MainCheckbox_OnClick()
    {
        // With nothing selected the checkbox selects all rows; in any other state it clears the
        // selection.
        if (selectionState == SelectionState.NONE)
        {
            SelectionData.SelectAll(SSet.SelectionData.ChangesSource.User, true);
        }
        else
        {
            SelectionData.ClearSelection(true);
        }
    }

    private void OpenContextMenuBtn_ClickHandler()
    {
        Init_ContextMenu();
        OnInteracted?.Invoke();
    }

    private void LoadedProject_OnChangeCurrentProj(Project from, Project to)
    {
        // Closing a project (a null target) changes nothing here.
        if (to != null)
        {
            viewer.SimpliFilterView.Clear();

            if (IsActive)
            {
                RefreshDrawedData();
            }
            else
            {
                currentDataIsDirty = true;
            }

            LastSelectedSearchSet = null;
            // Import is allowed only when the project permits change operations.
            viewer.importButton.interactable = !LoadedProject.AllChangeOperationsDisabled();
            SelectionData.ClearSelection(true);
        }
    }

    /// <summary>
    /// Full reload: every row is released and dropped, the sets are loaded as a flat list and
    /// spawned as root rows, and only then nested. Nesting must come last because FindRowByGUID
    /// needs every row to exist already.
    /// </summary>
    private void RefreshDrawedData()
    {
        foreach (SearchSetRowPresenter row in topLevelRows)
        {
            row.RunActionRecursive(r => r.Release());
        }

        topLevelRows.Clear();

        var list = new List<MarkerSearchSet>();
        SSet.DataBridge.LoadSearchSets(list);
        SpawnSearchSets(list);
        list.Clear();

        BuildHierarchy();

        RefreshBrokenState();
        RefreshIsShareState();
    }

    /// <summary>
    /// Each root row's own share value sets the shared display flag for its whole subtree; the
    /// share fields of its descendants are not consulted.
    /// </summary>
    private void RefreshIsShareState()
    {
        foreach (SearchSetRowPresenter item in topLevelRows)
        {
            var isShared = item.markerSearchSet.share == MarkerSearchSet.ShareEnum.Everyone;
            item.RunActionRecursive(r => r.SetIsShared(isShared));
        }
    }

    private void BuildHierarchy()
    {
        // Iterates over a snapshot, because rows are removed from topLevelRows while the loop
        // runs.
        SearchSetRowPresenter[] buffer = topLevelRows.ToArray();
        var setsForUpdate = new HashSet<MarkerSearchSet>();
        foreach (SearchSetRowPresenter item in buffer)
        {
            var parent = SelectionData.FindRowByGUID(item.markerSearchSet.ParentGUID);

            if (parent != null)
            {
                topLevelRows.Remove(item);
                parent.AddChild(item);
                item.Parent = parent;

                // A child whose share differs from its parent's is overwritten to the parent's
                // value together with its subtree. For example, a set marked Everyone inside a
                // Personal folder becomes Personal and is queued for saving.
                if (item.Parent.markerSearchSet.share != item.markerSearchSet.share)
                {
                    SetIsShareToSetAndChildren(item, item.Parent.markerSearchSet.share, setsForUpdate);
                }
            }
            else if (!item.IsFolder && item.markerSearchSet.share == MarkerSearchSet.ShareEnum.Everyone)
            {
                item.markerSearchSet.share = MarkerSearchSet.ShareEnum.Personal;
                setsForUpdate.Add(item.markerSearchSet);
            }
        }

        SortAllRows();

        // Every corrected set is saved in one update; the HashSet keeps a set from being queued
        // twice.
        if (setsForUpdate.Count > 0)
        {
            SSet.DataBridge.UpdateSearchSets(setsForUpdate.ToList());
        }
    }

    private void SetIsShareToSetAndChildren(SearchSetRowPresenter set, MarkerSearchSet.ShareEnum share,
        HashSet<MarkerSearchSet> affectedSets = null)
    {
        set.markerSearchSet.share = share;
        affectedSets?.Add(set.markerSearchSet);

        if (set.children != null && set.children.Count > 0)
        {
            foreach (SearchSetRowPresenter child in set.children)
            {
                // A child that already has the target value is skipped together with its subtree.
                if (child.markerSearchSet.share != share)
                {
                    SetIsShareToSetAndChildren(child, share, affectedSets);
                }
            }
        }
    }

    /// <summary>
    /// Sorts the root list and every children list, then requests a redraw.
    /// </summary>
    private void SortAllRows()
    {
        topLevelRows.Sort(SearchSetComparer);

        foreach (var presenter in topLevelRows)
        {
            presenter.RunActionRecursive(r =>
            {
                r.children.Sort(SearchSetComparer);
            });
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Folders sort before sets, and rows of the same kind fall back to NaturalOrderComparer on
    /// Name. For example, a folder "Z" sorts before a set "A" because the folder check returns -1
    /// before any names are compared.
    /// </summary>
    public static int SearchSetComparer(ISearchSetSortingData a, ISearchSetSortingData b)
    {
        int sortOrder = 0;
        if (b.IsFolder && !a.IsFolder)
        {
            sortOrder = 1;
        }
        if (a.IsFolder && !b.IsFolder)
        {
            sortOrder = -1;
        }
        if (sortOrder == 0)
        {
            sortOrder = NaturalOrderComparer.Instance.Compare(a.Name, b.Name);
        }
        return sortOrder;
    }

    private void CreateFolder(bool defaultIsShared)
    {
        OnInteracted?.Invoke();

        // The parent is captured when the popup opens; the name is made unique among that parent's
        // children when the user confirms.
        SearchSetRowPresenter parent = GetParentFolderForNewSet();

        var parentGUID = parent != null ? parent.markerSearchSet.GUID : Guid.Empty;

        Action<string, bool> onOkCallback = (name, shareNewFolder) =>
        {
            name = GetUniqName(name, parent);

            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, name);

            folder.ParentGUID = parentGUID;
            folder.share = shareNewFolder ? MarkerSearchSet.ShareEnum.Everyone : MarkerSearchSet.ShareEnum.Personal;

            OpenBranch(parent);
            // The branch is opened before the add, so a row created by the add event appears under
            // an expanded parent. The lookup afterward finds the new row only if the add event has
            // already run.
            SSet.DataBridge.AddSearchSets(new List<MarkerSearchSet>() { folder });

            SearchSetRowPresenter presntr = SelectionData.FindRowByGUID(folder.GUID);
            if (presntr != null)
            {
                OpenBranch(presntr);
                ScrollTo(presntr);
                PlayCreatingAnimation(presntr);
            }
        };
        Action onCancelCallback = () =>
        {
        };
        // At the root, users with share rights get a share checkbox whose initial state is
        // defaultIsShared, and others get a notice instead. Inside a folder the notice names the
        // top-level ancestor and says whether it is shared.
        if (parent == null)
        {
            if (canShareSearchSet.Value)
            {
                Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithCheckbox(
                    UserText.SS_CreateFolder_NewFolder,
                    UserText.SS_CreateFolder_EnterFolderName,
                    UserText.SS_CreateFolder_CheckboxText, defaultIsShared, onOkCallback, onCancelCallback);
            }
            else
            {
                Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(
                    UserText.SS_CreateFolder_NewFolder,
                    UserText.SS_CreateFolder_EnterFolderName,
                    UserText.SS_CreateFolder_HasNotRightsToCreateSharedFolder, onOkCallback, onCancelCallback);
            }
        }
        else
        {
            var topLevelParent = GetTopLevelParent(parent);
            var info = topLevelParent.isShared ? UserText.SS_CreateFolder_CreateFolderInSharedFolder : UserText.SS_CreateFolder_CreateFolderInNonsharedFolder;
            info = string.Format(info, topLevelParent.Name);
            Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(
                    UserText.SS_CreateFolder_NewFolder,
                    UserText.SS_CreateFolder_EnterFolderName,
                    info, onOkCallback, onCancelCallback);
        }
    }

    private SearchSetRowPresenter GetTopLevelParent(SearchSetRowPresenter presenter)
    {
        if (presenter == null) return null;

        SearchSetRowPresenter topPresenter = presenter;
        while (topPresenter.Parent != null)
        {
            topPresenter = topPresenter.Parent;
        }

        return topPresenter;
    }

    /// <summary>
    /// Collects the names of the parent's children, or of the root rows when parent is null, and
    /// lets DocumentHelper.GenerateNewName derive a name that does not clash with them.
    /// </summary>
    public string GetUniqName(string name, SearchSetRowPresenter parent)
    {
        List<string> existsNames = new List<string>();

        if (parent != null)
        {
            parent.children.ForEach(s => existsNames.Add(s.Name));
        }
        else
        {
            topLevelRows.ForEach(s => existsNames.Add(s.Name));
        }

        return DocumentHelper.GenerateNewName(name, existsNames);
    }

    /// <summary>
    /// Opens the row if it is a folder and then every ancestor. A redraw is requested even for a
    /// null row.
    /// </summary>
    private void OpenBranch(SearchSetRowPresenter presenter)
    {
        if (presenter != null)
        {
            if (presenter.IsFolder)
            {
                presenter.SetIsOpen(true, false);
            }
            if (presenter.Parent != null)
            {
                OpenBranch(presenter.Parent);
            }
        }

        listBuilder.SetDirty();
    }

    private void SelectionData_OnSelectionChanged(SSet.SelectionData.ChangesSource source)
    {
        // Only user-made selection changes while the window is active send sets to the find-items
        // view and update LastSelectedSearchSet.
        if (source == SSet.SelectionData.ChangesSource.User && IsActive)
        {
            var sets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
            if (sets.Count > 0)
            {
                OnUserRequested_AddSetsToFindItems?.Invoke(sets);
                LastSelectedSearchSet = sets[sets.Count - 1];
            }
        }

        var anySelected = SelectionData.AnySelected;
        // Export and the context menu button are usable only while something is selected.
        viewer.exportButton.interactable = anySelected;
        viewer.openContextMenuButton.interactable = anySelected;

        RefreshMaincheckboxState();
    }

    private void RefreshMaincheckboxState()
    {
        var hasSelected = false;
        var hasUnselected = false;

        // Walks the whole tree, collapsed rows included, and stops as soon as both a selected and
        // an unselected row have been seen. The resulting enum value is passed to the checkbox
        // style as an integer.
        foreach (var item in topLevelRows)
        {
            CheckRow(item, ref hasSelected, ref hasUnselected);
            if (hasSelected && hasUnselected) break;
        }

        var mcb = viewer.MainCheckboxStyle;
        if (hasSelected == false)
        {
            selectionState = SelectionState.NONE;
        }
        else if (hasUnselected == false)
        {
            selectionState = SelectionState.SOME;
        }
        else
        {
            selectionState = SelectionState.ALL;
        }
        mcb.SetState((int)selectionState);
    }

    private void CheckRow(SearchSetRowPresenter row, ref bool hasSelected, ref bool hasUnselected)
    {
        if (row.IsSelected)
        {
            hasSelected = true;
        }
        else
        {
            hasUnselected = true;
        }
        // Each level stops early once both flags are set.
        foreach (var item in row.children)
        {
            if (hasSelected && hasUnselected) break;
            CheckRow(item, ref hasSelected, ref hasUnselected);
        }
    }

    private void ImportButton_ClickHandler()
    {
        OnInteracted?.Invoke();

        // Multiple files may be chosen. The parent folder is resolved from the selection at the
        // time the dialog returns, not when it opened.
        NativeDialogs.OpenSelectFileDialog(
            (state, files) =>
            {
                if (state)
                {
                    SearchSetRowPresenter parent = GetParentFolderForNewSet();
                    MarkerSearchSet parentSearchSet = parent != null ? parent.markerSearchSet : null;
                    StartImport(files, parentSearchSet);
                }
            }, importFilter, true);

        Statistics.AddStat(StatActionType.ResultsOpenSearchSet);
    }

    private async void StartImport(string[] files, MarkerSearchSet parent)
    {
        if (importedSetsBuffer == null) importedSetsBuffer = new List<MarkerSearchSet>();
        importedSetsBuffer.Clear();
        setsBuffer.Clear();

        Guid parentGUID = parent != null ? parent.GUID : Guid.Empty;

        // Files are routed by exact, case-sensitive extension match, so ".XML" matches neither
        // list. Both enumerations are lazy and are filtered again each time they are read.
        var navisProjs = EnumerationOfNavisProjects(files, navisSearchSetExt);

        var daltaliaProjs = EnumerationOfNavisProjects(files, daltaliaSearchSetExt);

        if (navisProjs.Any())
        {
            // The XML files are imported first and awaited, using the chosen parent set.
            await vim.Marker.api.SearchSets.ImportNwExchange(navisProjs, parent);
        }

        foreach (var daltaliaProj in daltaliaProjs)
        {
            importedSetsBuffer.Clear();
            // Each vimsst file fills importedSetsBuffer through the out argument; the sorter then
            // reorders that batch relative to parentGUID before it is added to setsBuffer.
            vim.Marker.api.SearchSets.Import(daltaliaProj, out importedSetsBuffer);
            daltaliaSetSorter.RefreshAndSort(importedSetsBuffer, parentGUID);
            setsBuffer.AddRange(importedSetsBuffer);
        }

        foreach (var item in setsBuffer)
        {
            // Names are made unique only for sets headed for the root or for an existing row. A
            // set whose parent arrives in the same batch keeps its name, because that parent row
            // does not exist yet.
            var parentRow = SelectionData.FindRowByGUID(item.ParentGUID);
            if (item.ParentGUID == Guid.Empty || parentRow != null)
            {
                item.Name = GetUniqName(item.Name, parentRow);
            }
            // Imported sets are always stored as personal.
            item.share = MarkerSearchSet.ShareEnum.Personal;
        }

        SSet.DataBridge.AddSearchSets(setsBuffer);

        var parrentRow = SelectionData.FindRowByGUID(parentGUID);

        if (parrentRow != null)
        {
            OpenBranch(parrentRow);
        }

        setsBuffer.Clear();
    }

    private void AddNavisSets(List<MarkerSearchSet> sets)
    {
        foreach (var set in sets)
        {
            vim.Marker.api.SearchSets.AssignNewGuid(set);
        }
    }

    /// <summary>
    /// Yields, lazily, the paths whose extension equals the given one.
    /// </summary>
    private IEnumerable<string> EnumerationOfNavisProjects(string[] files, string extension)
    {
        foreach (var item in files)
        {
            if (Path.GetExtension(item) == extension)
                yield return item;
        }
    }

    /// <summary>
    /// With exactly one row selected, that folder, or the selected set's parent, becomes the
    /// target; otherwise the target is the root (null). A shared target is replaced by the root
    /// when the user lacks share rights.
    /// </summary>
    private SearchSetRowPresenter GetParentFolderForNewSet()
    {
        SearchSetRowPresenter parent = null;

        if (SelectionData.OnlyOneSelected)
        {
            SearchSetRowPresenter selected = SelectionData.GetSelectedPresenter();

            if (selected != null)
            {
                if (selected.IsFolder)
                {
                    parent = selected;
                }
                else
                {
                    parent = selected.Parent;
                }
            }
            else
            {
                Debug.LogError("Unhandled error");
            }
        }

        if (parent != null && parent.isShared && !canShareSearchSet.Value)
        {
            parent = null;
        }

        return parent;
    }

    private void ExportButton_ClickHandler()
    {
        setsBuffer.Clear();

        // Collects the selected rows plus the whole subtree of each one, in tree order.
        foreach (var item in topLevelRows)
        {
            CollectExportSets(item, setsBuffer, false);
        }

        var extensionFilter = NativeDialogs.MakeExtensionFilterString(
            new NativeDialogs.ExtensionFilter(bradatiaSearchSetExtExport, bradatiaSearchSetExtExport));

        // The callback reads setsBuffer when the dialog returns; the list is not copied, and it is
        // cleared only after a confirmed export.
        Action<bool, string> onCallback = async (result, path) =>
        {
            if (result)
            {
                ResultInfo resultInfo =
                await WindowWaitingForOperationsEnd.EnqueueThreadingOperation<ResultInfo>(
                    "Export search set", (cancel) => vim.Marker.api.SearchSets.ExportAsync(path, setsBuffer, CancellationToken.None));

                if (resultInfo.IsOk)
                {
                    TypeHelper.TryShowPathInExplorer(path);
                }
                else
                {
                    Debug.LogError($"Can't export sets. Result {resultInfo}");
                    MessageBoxPopup.Instance.ShowError(UserText.SS_CantDownloadSearchSetsForExport);
                }

                setsBuffer.Clear();
            }
        };

        var name = string.Empty;

        // The default file name is the single set's name, or else the project title followed by
        // "searchsets", with characters invalid in file names replaced.
        if (setsBuffer.Count == 1)
        {
            name = ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(setsBuffer[0].Name);
        }
        else
        {
            name = ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(LoadedProject.Instance.Title + " " + "searchsets");
        }

        NativeDialogs.ShowSaveFileDialog(onCallback, name, extensionFilter, null);

        OnInteracted?.Invoke();
        Statistics.AddStat(StatActionType.ResultsExportSearchSet);
    }

    /// <summary>
    /// Once a row is selected, needAdd stays true for its whole subtree. For example, a selected
    /// folder F with children a and b yields F, a, b, while selecting only a yields just a.
    /// </summary>
    private void CollectExportSets(SearchSetRowPresenter row, List<MarkerSearchSet> sets, bool needAdd)
    {
        needAdd = needAdd || row.IsSelected;

        if (needAdd)
        {
            sets.Add(row.markerSearchSet);
        }

        foreach (SearchSetRowPresenter item in row.children)
        {
            CollectExportSets(item, sets, needAdd);
        }
    }

    /// <summary>
    /// Every set becomes a root row first, and the width is recalculated once after the whole list.
    /// </summary>
    private void SpawnSearchSets(List<MarkerSearchSet> list)
    {
        foreach (MarkerSearchSet set in list)
        {
            SpawnData(set);
        }
        RecalculateMainContentWidth();
    }

    /// <summary>
    /// The content width is the widest of the viewport width and 8 × level + text width + 56 for
    /// each row. For example, a level-2 row whose text is 120 wide needs 16 + 120 + 56 = 192, so a
    /// 250-wide viewport keeps its own width.
    /// </summary>
    private void RecalculateMainContentWidth()
    {
        var defWidth = viewer.mainScroll.viewport.rect.width;
        var all = SelectionData.GetRecursiveEnumerationAllReqular();
        var targetWidth = defWidth;

        const float iconLevelsWidth = 8.0f;
        const float remainingWidth = 56.0f; // Paddings + CenterIcon + most arrowIcon width
        foreach (var item in all)
        {
            var width = iconLevelsWidth * item.HierarchyLevel + GetPreferredWidthForText(item.Name) + remainingWidth;
            targetWidth = Mathf.Max(targetWidth, width);
        }

        viewer.SetMainContentWidth(targetWidth);
    }

    /// <summary>
    /// Measures with the text generator and settings of the row prefab's Name label, so widths
    /// match how row names are drawn.
    /// </summary>
    private float GetPreferredWidthForText(string str)
    {
        var textGenerator = viewer.mainPrefab.Name.cachedTextGenerator;
        var textGeneratorSettings = viewer.mainPrefab.Name.GetGenerationSettings(new Vector2(0, 32f));
        return textGenerator.GetPreferredWidth(str, textGeneratorSettings);
    }

    /// <summary>
    /// Creates a presenter for the set, wires its row events to the handlers below and appends it
    /// to the root list; callers re-parent it afterward.
    /// </summary>
    private SearchSetRowPresenter SpawnData(MarkerSearchSet set)
    {
        SearchSetRowPresenter presenter = new SearchSetRowPresenter(set, factory, viewer.mainScroll.viewport.rect.width, brokenStatusStrBuilder);
        presenter.OnDoubleClick += () => Row_OnDoubleClick(presenter);
        presenter.OnExpandClicked += () => Folder_OnExpandClicked(presenter);
        presenter.ActivateBtnClicked += () => Row_ActivateSetRequested(presenter);
        presenter.OnClick += () => Row_OnClick(presenter);
        presenter.OnCheckboxClicked += () => Row_OnCheckboxToggle(presenter);
        presenter.OnRightClick += () => Row_OnRightClick(presenter);

        topLevelRows.Add(presenter);
        return presenter;
    }

    private void Row_OnRightClick(SearchSetRowPresenter presenter)
    {
        OnInteracted?.Invoke();
        Presenter_OnRightClick?.Invoke(presenter);
    }

    private void Row_OnClick(SearchSetRowPresenter row)
    {
        OnInteracted?.Invoke();
        Presenter_OnClick?.Invoke(row);
    }

    private void Row_OnCheckboxToggle(SearchSetRowPresenter row)
    {
        // Checkbox clicks pass true as the last Select argument, unlike the keyboard and menu
        // selection paths, which pass false.
        SelectionData.Select(row, SSet.SelectionData.ChangesSource.User, true);
    }

    private void Folder_OnExpandClicked(SearchSetRowPresenter folder)
    {
        folder.SetIsOpen(!folder.IsOpen, true);
        listBuilder.SetDirty();
        // Expanding or collapsing changes which rows are shown, so the width is recalculated.
        RecalculateMainContentWidth();
    }

    private void Row_OnDoubleClick(SearchSetRowPresenter presenter)
    {
        Presenter_OnDoubleClick?.Invoke(presenter);
    }

    private void Row_ActivateSetRequested(SearchSetRowPresenter presenter)
    {
        Presenter_OnActivateClicked?.Invoke(presenter);
    }

    /// <summary>
    /// Makes sure the row is selected, then activates the whole selection; the statistic recorded
    /// depends on whether the row is a folder.
    /// </summary>
    public void ActivateSet(SearchSetRowPresenter presenter)
    {
        SelectRowIfNotSelected(presenter);
        ActivateSelectedSetsRequest();

        if (presenter.IsFolder)
        {
            Statistics.AddStat(StatActionType.ResultsFindSearchSetFolder);
        }
        else
        {
            Statistics.AddStat(StatActionType.ResultsFindSearchSet);
        }
    }

    private void SelectRowIfNotSelected(SearchSetRowPresenter presenter)
    {
        if (!presenter.IsSelected)
        {
            SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
        }
    }

    private void ActivateSelectedSetsRequest()
    {
        var selected = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
        // Builds the condition without loading the sets. DONE raises OnApplyClicked, while an
        // error result only traces a generic warning.
        SSet.DataBridge.BuildConditionListWitoutLoadSets(
            Set.ResolutionEnum.Any,
            selected,
            (result, condition) =>
            {
                if (result == SSet.DataBridge.BuildListResult.DONE)
                {
                    OnApplyClicked?.Invoke(condition);
                }
                else if (result == SSet.DataBridge.BuildListResult.DONE_WITH_ERRORS)
                {
                    Trace.Warning(UserText.UnexpectedErrorSimple);
                }
            });
    }

    public void CreateNewSearchSet(ralveto.Project.Props5.Search.Set set)
    {
        // Ignored entirely when the project disables change operations.
        if (!LoadedProject.AllChangeOperationsDisabled())
        {
            var onOkCallback = new Action<string, Guid>((name, parentGuid) =>
            {
                // The name is made unique among the chosen parent's children, or among the root
                // rows when no row matches the GUID, and the filter text is cleared before saving.
                name = GetUniqName(name, SelectionData.FindRowByGUID(parentGuid));

                viewer.SimpliFilterView.Clear();

                var mss = new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, name);
                mss.ParentGUID = parentGuid;

                TryToSaveSearchSet(mss, set);
            });

            var onCancelClback = new Action(() =>
            {
            });

            Singleton<SSet.CreateNewSearchSetPopup>.Instance.OpenWithoutFolder(topLevelRows, canShareSearchSet.Value, onOkCallback, onCancelClback);
        }
    }

    /// <summary>
    /// The tree model prepares the set's content first; the set is stored and its row revealed,
    /// scrolled to and animated only when the result is OK.
    /// </summary>
    private void TryToSaveSearchSet(MarkerSearchSet mss, Set set)
    {
        treeModel.RequestPrepareForSave(
            mss,
            set,
            result =>
            {
                if (result == SceneBuilder.TreeModelResult.OK)
                {
                    SSet.DataBridge.AddSearchSets(new List<MarkerSearchSet>() { mss });

                    var addedSetPresenter = SelectionData.FindRowByGUID(mss.GUID);
                    if (addedSetPresenter != null)
                    {
                        ScrollTo(addedSetPresenter);
                        OpenBranch(addedSetPresenter);
                        PlayCreatingAnimation(addedSetPresenter);
                    }
                }
                else
                {
                    Debug.LogError("Can't create SearchSet. Error: " + result);
                }
            }
            );
    }

    private void WaitForNewName(string inputWindow_title, string inputWindow_body, string defName,
        Action<string> callback, Action onCancel = null)
    {
        Action<string> onOk = (str) =>
        {
            callback?.Invoke(str);
        };
        Action onCancelCb = () =>
        {
            onCancel?.Invoke();
        };
        // The input window opens with empty text and is then filled with the default name. Both
        // callbacks are wrapped, so a null callback or null onCancel is allowed.
        PropsHelper.InputWindow.Instance.Show(inputWindowConnector, inputWindow_title, inputWindow_body, "", null, onOk, onCancelCb);
        PropsHelper.InputWindow.Instance.SetInputText(defName);
    }

    private void DuplicateSet()
    {
        // Duplicates the first selected row. Its content is loaded asynchronously, and the parent
        // is resolved from the selection at the time the load finishes.
        SearchSetRowPresenter row = SelectionData.GetSelectedPresenter();
        if (row != null)
        {
            var set = row.markerSearchSet;
            SSet.DataBridge.searchSetAPI.RequestGetSet(set, CancellationToken.None,
                (res, load_set) =>
                {
                    if (res.IsOk)
                    {
                        var parent = GetParentFolderForNewSet();
                        var parentRow = parent != null ? SelectionData.FindRowByGUID(parent.GUID) : null;

                        var mss = new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, GetUniqName(set.Name, parentRow));

                        if (parent != null)
                        {
                            mss.ParentGUID = parent.GUID;
                        }

                        TryToSaveSearchSet(mss, load_set);
                    }
                    else
                    {
                        Trace.Warning(HelperV5.GetSearchSetLoadErrorCaption(set, res));
                    }
                });
        }
    }

    /// <summary>
    /// Keyboard triggers for this list. Escape ends a drag only while IsDragging reports one, and
    /// Ctrl-A uses a full match on the control modifier.
    /// </summary>
    private void InitHotkeys()
    {
        arrowConsumer = new UpDownArrowsConsumer();
        arrowConsumer.HandleArrow += new Action<bool, IReusableData>(HandleVerticalArrows);

        triggers = new List<TriggerData>();
        triggers.Add(
            new TriggerData("Open folder",
                HandleRightArrow,
                new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike)));

        triggers.Add(
            new TriggerData("Close folder/Move to parent",
                HandleLeftArrow,
                new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike)));

        triggers.Add(new TriggerData("Activate Set", ActivateSet, KeyCode.Return));

        triggers.Add(new TriggerData("End dragAndDrop", EndDragAndDrop, IsDragging, KeyCode.Escape));

        triggers.Add(new TriggerData("Remove selected Sets", RemoveSets, KeyCode.Delete));
        triggers.Add(new TriggerData("Ctrl-A", SelectAll,
            new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)));

        triggers.AddRange(
            PageUpPageDownHelper.GetPageUpDownTriggerDatas(PageUpDownHandler));
        triggers.Add(new TriggerData("Home", KeyHomeHandler, KeyCode.Home));
        triggers.Add(new TriggerData("End", KeyEndHandler, KeyCode.End));
    }

    private bool IsDragging()
    {
        return dragNDrop.IsDragging;
    }

    private void PageUpDownHandler(bool down)
    {
        PageUpPageDownHelper.ScrollToNextPage(down, viewer.mainScroll);
    }

    private void KeyEndHandler()
    {
        // End scrolls to an offset equal to the content height, and Home scrolls back to zero.
        viewer.mainScroll.SetTopOffset(viewer.mainScroll.content.rect.height);
    }

    private void KeyHomeHandler()
    {
        viewer.mainScroll.SetTopOffset(0);
    }

    private void RemoveSets()
    {
        var selected = SelectionData.GetAllSelectedPresenters();
        RemovePresenters(selected);
    }

    private void SelectAll()
    {
        SelectionData.SelectAllCtrlA();
    }

    private void EndDragAndDrop()
    {
        if (dragNDrop.IsDragging)
        {
            dragNDrop.EndDrag();
        }
    }

    /// <summary>
    /// A closed folder is opened. In any other case the selection moves to the next visible folder
    /// that has children.
    /// </summary>
    private void HandleRightArrow()
    {
        var selected = SelectionData.GetSelectedPresenter();
        if (selected != null && selected.markerSearchSet.Role == MarkerSearchSet.NodeRole.Folder && !selected.IsOpen)
        {
            selected.SetIsOpen(true, true);
            listBuilder.SetDirty();
        }
        else if (selected != null)
        {
            SelectNextFolder(selected);
        }
    }

    /// <summary>
    /// Scans visible rows in tree order after the target. For example, with rows [A, f1 (empty
    /// folder), f2 (folder with children)] and A selected, f2 is selected. Nothing changes when no
    /// such folder follows.
    /// </summary>
    private void SelectNextFolder(SearchSetRowPresenter target)
    {
        var enum_ = GetAllVisiblePresenters();

        bool found = false;
        SearchSetRowPresenter new_selection = null;
        foreach (var item in enum_)
        {
            if (item == target)
            {
                found = true;
                continue;
            }

            if (found)
            {
                if (item.IsFolder && item.children.Count > 0)
                {
                    new_selection = item;
                    break;
                }
            }
        }

        if (new_selection != null)
        {
            SelectionData.Select(new_selection, SSet.SelectionData.ChangesSource.User, false);
            ScrollTo(new_selection);
        }
    }

    /// <summary>
    /// An open row with children is closed; otherwise the selection moves to the row matching the
    /// set's ParentGUID, if there is one.
    /// </summary>
    private void HandleLeftArrow()
    {
        var selected = SelectionData.GetSelectedPresenter();
        if (selected != null)
        {
            if (selected.children.Count > 0 && selected.IsOpen)
            {
                selected.SetIsOpen(false, true);
                listBuilder.SetDirty();
            }
            else
            {
                var parentPresenter = SelectionData.FindRowByGUID(selected.markerSearchSet.ParentGUID);
                if (parentPresenter != null)
                {
                    SelectionData.Select(parentPresenter, SSet.SelectionData.ChangesSource.User, false);
                    ScrollTo(parentPresenter);
                }
            }
        }
    }

    /// <summary>
    /// The target offset is computed now, but it is applied one frame later by the coroutine.
    /// </summary>
    private void ScrollTo(SearchSetRowPresenter row)
    {
        var pos = GetScrollPosition(row);

        if (scrollingCoroutine != null)
        {
            StopCoroutine(scrollingCoroutine);
        }

        scrollingCoroutine = StartCoroutine(ScrollToCrt(pos));
    }

    private System.Collections.IEnumerator ScrollToCrt(float position)
    {
        // Waiting one frame lets the layout settle before the viewport is measured.
        yield return null;

        var currentTopOffset = viewer.mainScroll.TopOffset();
        var currentBottom = currentTopOffset + viewer.mainScroll.viewport.rect.height;
        // A row above the viewport is aligned to its top. A row whose bottom reaches the
        // viewport's bottom is aligned to the bottom: with a row height of 30, a 300-high viewport
        // at offset 0 and a row at 400, the new offset is 430 - 300 = 130.
        if (position < currentTopOffset)
        {
            viewer.linkedScrolls.SetContentTopOffset(position);
        }
        else if (position + HelperV5.UIElementHeight >= currentBottom)
        {
            position = (position + HelperV5.UIElementHeight) - viewer.mainScroll.viewport.rect.height;
            viewer.linkedScrolls.SetContentTopOffset(position);
        }

        scrollingCoroutine = null;
    }

    /// <summary>
    /// Sums the heights of the rows enumerated before the target; if the target is not found, the
    /// total height of all rows is returned.
    /// </summary>
    private float GetScrollPosition(SearchSetRowPresenter target)
    {
        var all = SelectionData.GetRecursiveEnumerationAllReqular();

        float position = 0;
        foreach (var item in all)
        {
            if (item == target)
            {
                break;
            }
            position += item.height;
        }

        return position;
    }

    private void ActivateSet()
    {
        ActivateSelectedSetsRequest();
    }

    private void HandleVerticalArrows(bool down, IReusableData inputData)
    {
        SelectionData.HandleVerticalArrow(down);
    }

    public void Consume(IReusableData inputData)
    {
        // Keys are ignored while the filter text field has focus, so typing does not fire hotkeys.
        if (viewer.SimpliFilterView.TextField.isFocused)
        {
            return;
        }
        arrowConsumer.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    /// <summary>
    /// Clicks inside the expanded window are consumed, so they do not reach handlers behind it.
    /// </summary>
    public bool Click(Vector2 mouse)
    {
        return IsConsumedByWindowRect(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return IsConsumedByWindowRect(mouse);
    }

    /// <summary>
    /// Returns true only when the press lands on a visible row, and only that press is passed to
    /// the drag helper.
    /// </summary>
    public bool Press(Vector2 mouse)
    {
        var isConsumed = IsConsumedByWindowRect(mouse);

        if (isConsumed)
        {
            var presenters = GetAllVisiblePresenters();
            foreach (var item in presenters)
            {
                isConsumed = item.ConsumeHover(mouse);
                if (isConsumed)
                {
                    dragAndDropHelper.OnPress(mouse, false);
                    break;
                }
            }
        }

        return isConsumed;
    }

    public void PressUp()
    {
        dragAndDropHelper.OnPressUp();
    }

    public bool RightClick(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        // Inside the window the cursor is reset, and the hover is reported as consumed only when a
        // visible row claims it.
        var isConsumed = IsConsumedByWindowRect(mouse);
        if (isConsumed)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            isConsumed = false;
            foreach (var item in GetAllVisiblePresenters())
            {
                isConsumed = item.ConsumeHover(mouse);
                if (isConsumed) break;
            }
        }
        return isConsumed;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        dragAndDropHelper.OnDragStart(mouseFrom);

        // Once a drag of rows starts, the scroll view's own drag is ended, so the list stops
        // panning under the pointer.
        if (dragAndDropHelper.State == DragAndDropHelper.StateEnum.Dragging)
        {
            StopMainScrollDrag();
        }
        return dragAndDropHelper.OnDragStart(mouseFrom);
    }

    private bool DragStartHandler(Vector2 mouse)
    {
        var isConsumed = IsConsumedByWindowRect(mouse);

        // Drags start only inside the scroll viewport, and only when the current mode allows drag
        // and drop. The grabbed row is selected if it was not already, and every selected row is
        // dragged along with it.
        if (isConsumed && MouseOverMainScrollViewport(mouse) && currentMode.IsDragAndDropEnabled)
        {
            var enumer = GetAllVisiblePresenters();

            SearchSetRowPresenter hoverItem = null;
            foreach (var item in enumer)
            {
                if (item.ConsumeDragStart(mouse, Vector2.zero))
                {
                    hoverItem = item;
                    break;
                }
            }

            if (hoverItem != null)
            {
                SelectRowIfNotSelected(hoverItem);

                dragNDrop.StartDrag(
                    SelectionData.GetAllSelectedPresenters());
            }
        }

        lastMousePos = mouse;
        return isConsumed;
    }

    private IEnumerable<SearchSetRowPresenter> GetAllVisiblePresenters()
    {
        foreach (var item in topLevelRows)
        {
            foreach (var child in GetSelfAndAllVisibleChilds(item))
            {
                yield return child;
            }
        }
    }
    /// <summary>
    /// Pre-order walk that yields a row and then the children of open rows only, the same order in
    /// which rows are listed.
    /// </summary>
    private IEnumerable<SearchSetRowPresenter> GetSelfAndAllVisibleChilds(SearchSetRowPresenter presenter)
    {
        yield return presenter;
        if (presenter.IsOpen)
        {
            foreach (var item in presenter.children)
            {
                foreach (var i in GetSelfAndAllVisibleChilds(item))
                {
                    yield return i;
                }
            }
        }
    }

    private void StopMainScrollDrag()
    {
        // A synthetic left-button end-drag event stops the scroll view's own dragging.
        viewer.mainScroll.OnEndDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        // During a drag the auto-scroller tracks the pointer, and the hovered row inside the
        // viewport becomes the drop target; outside the viewport the target is null.
        if (dragNDrop.IsDragging)
        {
            scrollWhileDrag.OnMouseHover(mouseFrom);

            SearchSetRowPresenter hoverItem = null;

            if (IsConsumedByWindowRect(mouseFrom) && MouseOverMainScrollViewport(mouseFrom))
            {
                foreach (var item in GetAllVisiblePresenters())
                {
                    if (item.ConsumeHover(mouseFrom))
                    {
                        hoverItem = item;
                        break;
                    }
                }
            }

            lastMousePos = mouseFrom;
            dragNDrop.SetMouseHoverTarget(hoverItem);
        }
    }

    /// <summary>
    /// Drops are handled by EndDragHandler, which the drag helper calls.
    /// </summary>
    public void FinishDrag()
    {
    }

    private void EndDragHandler()
    {
        if (dragNDrop.IsDragging)
        {
            // The end callback has no position, so the last recorded pointer position is used. A
            // drop outside the viewport passes null to OnDrop.
            var mouse = lastMousePos;
            SearchSetRowPresenter hoverItem = null;

            if (IsConsumedByWindowRect(lastMousePos) && MouseOverMainScrollViewport(lastMousePos))
            {
                var enumer = GetAllVisiblePresenters();

                foreach (var item in enumer)
                {
                    if (item.ConsumeDrop(mouse))
                    {
                        hoverItem = item;
                        break;
                    }
                }
            }

            dragNDrop.OnDrop(hoverItem);
        }
    }

    private bool MouseOverMainScrollViewport(Vector2 mousePos)
    {
        // Gesture coordinates are in UI space and are converted to screen space before the hit
        // test.
        mousePos = UnityHelpers.AdoptUIToScreen(mousePos);
        return RectTransformUtility.RectangleContainsScreenPoint(viewer.mainScroll.viewport, mousePos);
    }

    public bool Wheel(Vector2 center, float value)
    {
        // Wheel and zoom gestures are never consumed here.
        return false;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }

    /// <summary>
    /// False for every point while the window is collapsed; otherwise true when the point,
    /// converted to screen space, lies inside the window's rect.
    /// </summary>
    private bool IsConsumedByWindowRect(Vector2 mouse)
    {
        bool consume = false;

        if (!isWindowCollapsed)
        {
            var screenMousePos = UnityHelpers.AdoptUIToScreen(mouse);
            consume = RectTransformUtility.RectangleContainsScreenPoint(viewer.RectTransform, screenMousePos);
        }

        return consume;
    }

    /// <summary>
    /// Switches the chrome between default and share layouts. On tablets the checkbox columns are
    /// hidden in share mode, and the selection is always cleared.
    /// </summary>
    public void SetWindowState(SSet.StateEnum state)
    {
        CurrentState = state;
        isShareModeAndHasFolders.SetCurrentState(state);
        bool is_share = state == SSet.StateEnum.Share;

        if (GlobalObservers.Is_Tablet.Value)
        {
            viewer.CheckboxColumn.SetActive(!is_share);
            viewer.CheckboxHeaderCol.SetActive(!is_share);
        }

        viewer.ToolbarDefault.SetActive(!is_share);
        viewer.ToolbarShare.SetActive(is_share);
        viewer.shareModInfo.gameObject.SetActive(is_share);

        SelectionData.ClearSelection(true);

        listBuilder.SetSharedMode(is_share);
        listBuilder.SetDirty();
    }

    private void EnterToDefaultMode()
    {
        ChangeCurrentMode(() => new SSet.DefaultMode(context));
    }

    private void EnterToShareMode()
    {
        ChangeCurrentMode(() =>
        {
            HasChangesInShareMode.Value = false;
            return new SSet.ShareMode(context);
        });
    }

    private bool IsChangingState;

    /// <summary>
    /// The recursion guard only logs and then continues. The old mode is closed before the new one
    /// is created, and the guard is cleared before Activate, so Activate may switch modes again
    /// without a log.
    /// </summary>
    private void ChangeCurrentMode(Func<SSet.ISetMode> modeGetter)
    {
        if (IsChangingState)
        {
            Debug.LogError("Change ISectionMode recursive");
        }

        IsChangingState = true;
        if (currentMode != null)
        {
            currentMode.Close();
        }

        currentMode = modeGetter();
        IsChangingState = false;
        currentMode.Activate();
    }

    private class RemoveComparer : IComparer<SearchSetRowPresenter>
    {
        public int Compare(SearchSetRowPresenter x, SearchSetRowPresenter y)
        {
            // Descending hierarchy level, so children come before their ancestors.
            return y.HierarchyLevel.CompareTo(x.HierarchyLevel);
        }
    }
    private class AddComparer : IComparer<SearchSetRowPresenter>
    {
        public int Compare(SearchSetRowPresenter x, SearchSetRowPresenter y)
        {
            return x.HierarchyLevel.CompareTo(y.HierarchyLevel);
        }
    }

    /// <summary>
    /// True in share mode when no root row is a folder; Awake uses it to show the "no folders"
    /// layer.
    /// </summary>
    private class IsShareModeAndNoFolders : EventedProperty<bool>
    {
        private SSet.StateEnum currentState;
        private List<SearchSetRowPresenter> topLevelRows;

        public IsShareModeAndNoFolders(List<SearchSetRowPresenter> rows)
        {
            this.topLevelRows = rows;
        }

        public void SetCurrentState(SSet.StateEnum state)
        {
            this.currentState = state;
            Refresh();
        }

        public void OnAddOrRemovedSets()
        {
            Refresh();
        }

        private void Refresh()
        {
            // Recomputed when the mode changes or sets are added or removed; only root rows are
            // checked.
            Value = currentState == SSet.StateEnum.Share && topLevelRows.Find(r => r.IsFolder) == null;
        }
    }

    public void AddSetToFindItemsAndOpen(SearchSetRowPresenter presenter)
    {
        // Selects the row if needed, then sends the whole selection to the find-items view.
        if (!presenter.IsSelected)
        {
            SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
        }
        AddSelectedSetsToFindItems();
    }

    private void AddSelectedSetsToFindItems()
    {
        var sets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
        if (sets.Count > 0)
        {
            LastSelectedSearchSet = sets[sets.Count - 1];
        }

        AddSetsToFindItemsAndOpenRequested?.Invoke(sets);
    }

    public void OpenContextMenuOnCurrentPresenter(SearchSetRowPresenter presenter)
    {
        OnInteracted?.Invoke();

        // The clicked row joins the selection if it was not selected, so the menu always covers
        // it.
        if (!presenter.IsSelected)
        {
            SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
        }

        Init_ContextMenu();
        OpenContextMenu();
    }

    public struct Context
    {
        public SearchSetController controller;
        public SSet.SelectionData selectionData;

        /// <summary>
        /// Lets a mode mark share-mode changes and reveal a row's path without holding other
        /// references to the controller.
        /// </summary>
        public void ShareMode_ChangeHasChangesState()
        {
            controller.ShareMode_SetHasChangedToTrue();
        }

        public void SetExpandPathByUser(SearchSetRowPresenter presenter)
        {
            controller.ExpandPathByUser(presenter);
        }
    }

    private class CanShareSearchSet : EventedProperty<bool>
    {
        private bool hasRighsToManageSearchSet;
        private bool isProjectNotNullAndNotLocal;

        /// <summary>
        /// The value is the user's right to manage search sets combined with whether the project is
        /// non-null and not local. The project flag starts false and is set only by a project
        /// change event.
        /// </summary>
        public CanShareSearchSet()
        {
            var manageSetsRightsObserver = new ProjectRightsObserver(vim.Marker.OP.ManageSearchSets);
            manageSetsRightsObserver.Awake();
            manageSetsRightsObserver.SetHandlerAndRefresh(ManageSetsRightsObserver_ChangeValueHandler);
            LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
        }

        private void LoadedProject_OnProjectWasChanged(Project from, Project to)
        {
            isProjectNotNullAndNotLocal = to != null && !to.IsLocal;
            Refresh();
        }

        private void ManageSetsRightsObserver_ChangeValueHandler(bool value)
        {
            hasRighsToManageSearchSet = value;
            Refresh();
        }

        private void Refresh()
        {
            Value = hasRighsToManageSearchSet && isProjectNotNullAndNotLocal;
        }
    }

    private class CanCreateFolder : EventedProperty<bool>
    {
        private bool blockedByFinding = false;
        /// <summary>
        /// The value is false while filter text is present or the project disables change
        /// operations; a project change recalculates it only when a project is loaded.
        /// </summary>
        public CanCreateFolder()
        {
            LoadedProject.OnProjectWasChanged += LoadedProject_OnChanged;
        }

        public void SetIsBlockedByFilter(bool value)
        {
            blockedByFinding = value;
            Refresh();
        }

        private void LoadedProject_OnChanged(Project from, Project to)
        {
            if (to != null)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            Value = !(blockedByFinding || LoadedProject.AllChangeOperationsDisabled());
        }
    }

    public IGestureHandler GetGestureBlocker()
    {
        return viewer.GestureHandler;
    }

    private FilterImpl<string> filter = new FilterImpl<string>();
    /// <summary>
    /// Set to false on entering share mode and to true on set additions or through Context; it
    /// controls which share toolbar buttons are shown.
    /// </summary>
    private EventedProperty<bool> HasChangesInShareMode = new EventedProperty<bool>();
    /// <summary>
    /// The main checkbox click selects all only in NONE; the enum's integer value is passed to the
    /// checkbox style.
    /// </summary>
    private enum SelectionState
    {
        NONE,
        SOME,
        ALL,
    }
}
