/*
 * Runs a modal picker that shows the project's marker search sets as a folder tree and hands the
 * chosen sets to a caller-supplied callback. Open or OpenAndSelectSets stores the callbacks and
 * mode, reloads every set through DataBridge, builds one presenter per set, nests the presenters
 * under their parents and sorts them. The one presenters list is shared by the selection model,
 * the list builder and the find field, so it is cleared in place and never replaced. While
 * visible, API add, delete and change events patch the tree. The select button, a double click or
 * a single-select click returns the selection and closes. The cancel button closes and calls the
 * cancel callback.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using input2;
using Newtonsoft.Json.Linq;
using SSet;
using UnityEngine;
using vim;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Allows you to select search sets (presenters for them); the selection is passed to the success callback
/// </summary>
public class SearchSetPicker : MonoBehaviour, IInteractableConsumer
{
    public enum DataTypeEnum
    {
        SearchSet,
        Folder
    }

    public enum FocusOptions
    {
        CENTER_ON_ELEMENT,
        ELEMENT_TO_THE_TOP,
        ELEMENT_TO_THE_CLOSEST_EDGE
    }

    /// <summary>
    /// Wraps the chosen sets. An empty or null list is stored as null, so Count is 0 and Set is
    /// null rather than an empty list.
    /// </summary>
    public struct PickerResult
    {
        public List<MarkerSearchSet> Sets;
        public int Count => Sets?.Count ?? 0;

        public MarkerSearchSet Set => (Sets != null && Sets.Count > 0) ? Sets[0] : null;

        public PickerResult(List<MarkerSearchSet> sets)
        {
            if (sets != null && sets.Count > 0)
            {
                Sets = sets;
            }
            else
            {
                Sets = null;
            }
        }
    }

    /// <summary>
    /// Row height in UI units: 32 on tablets, 24 otherwise. ScrollToCrt turns a row index into a
    /// scroll offset with it.
    /// </summary>
    public static float ROW_HEIGHT => GlobalObservers.Is_Tablet.Value ? 32 : 24;

    public event Action OnInteracted;

    public static SearchSetPicker Instance => Singleton<SearchSetPicker>.Instance;

    public bool IsActive => VisibleProp.Value;

    SearchSetPickerView view => SearchSetPickerView.Instance;

    private List<SearchSetPickerData> presenters = new List<SearchSetPickerData>();
    private SearchSetPickerSelection selectionData;
    private SearchSetPickerListBuilder listBuilder;

    private PickerFindField findController;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    /// <summary>
    /// Set at each open. When true, shared sets stay selectable even without the ManageSearchSets
    /// right.
    /// </summary>
    private bool canSelectSharedWithouRight;

    private bool hasRightsToEditSharedSearchSet => LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ManageSearchSets);

    Action<PickerResult> OnSuccess;
    Action OnCancel;
    private bool isMultiselectEnabled;

    TextGenerationSettings presenterNameSettings;
    HeightChangeObserver mainScrollContentHeightObs;
    SearchSetPickerData.Context presenterContext;

    List<MarkerSearchSet> markerSearchSets = new List<MarkerSearchSet>();
    /// <summary>
    /// GUIDs of folders the user has expanded. The list survives close and reopen so SpawnData can
    /// restore expansion. It is emptied only when the loaded project changes.
    /// </summary>
    List<string> openedSearchSets = new List<string>();


    /// <summary>
    /// Wiring order matters: selectionData, listBuilder and findController all take the same
    /// presenters list, so each sees the presenters that LoadData later adds to it. Set API events
    /// are subscribed once here and filtered by IsActive in each handler. presenterContext is first
    /// used by SpawnData, so building it last still comes before any presenter is made.
    /// </summary>
    void Awake()
    {
        VisibleProp.OnChanged += VisibleProp_OnChanged;
        selectionData = new SearchSetPickerSelection(presenters);
        selectionData.OnSelectionChanged += SelectionData_OnSelectionChanged;
        listBuilder = new SearchSetPickerListBuilder(view.scrollRect, presenters);
        listBuilder.SetDirty();
        findController = new PickerFindField(view.Filter, presenters, listBuilder);
        view.btnSelect.onClick.AddListener(BtnSelect_ClickHandler);
        view.btnCancel.onClick.AddListener(BtnCancel_ClickHandler);
        view.noWhereClickArea.onClick.AddListener(OnClickNoWhere);
        vim.Marker.api.SearchSets.OnAdded += SearchSets_OnAddSets;
        vim.Marker.api.SearchSets.OnDeleted += SearchSets_OnRemoveSets;
        vim.Marker.api.SearchSets.OnChanged += SearchSets_OnChangeSets;
        iGUIHelper.RegisterUI5Msg(VisibleProp);
        LoadedProject.OnProjectWasChanged += (was, now) => OnLoadedProjectChange_Handler();

        presenterNameSettings = view.RowPrefab.Name.GetGenerationSettings(new Vector2(0, HelperV5.UIElementHeight));
        mainScrollContentHeightObs = new HeightChangeObserver(view.scrollRect.content);
        mainScrollContentHeightObs.OnChanged += MainScrollContentHeightChanged_Handler;

        LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker);
        LSingleton<Panels3D>.Instance.AddKeyConsumer(this);

        presenterContext = new SearchSetPickerData.Context()
        {
            MainViewParent = view.scrollRect.content,
            MainViewPrefab = view.RowPrefab,
            IconViewPrefab = view.IconLayerPrefab,
            IconViewParent = view.iconScrollRect.content
        };
    }

    /// <summary>
    /// Copies the main list's content height onto the icon column's content, so both scroll rects
    /// cover the same height and their rows stay aligned.
    /// </summary>
    private void MainScrollContentHeightChanged_Handler()
    {
        float height = view.scrollRect.content.rect.height;
        var prevSize = view.iconScrollRect.content.sizeDelta;
        prevSize.y = height;
        view.iconScrollRect.content.sizeDelta = prevSize;
    }

    void OnLoadedProjectChange_Handler()
    {
        openedSearchSets.Clear();
    }

    /// <summary>
    /// The list builder and the height observer are ticked only while the picker is visible.
    /// </summary>
    private void Update()
    {
        if (IsActive == false)
        {
            return;
        }
        listBuilder.Tick();
        mainScrollContentHeightObs.Tick();
    }


    private void VisibleProp_OnChanged(bool value)
    {
        if (value)
        {
            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
        }

        view.SetIsVisible(value);
    }

    #region open
    /// <summary>
    /// Opens a pick-up window for marker search sets.
    /// </summary>
    /// <param name="canSelectSharedWithouRight">Can shared search sets be selected without the right to edit them?</param>
    /// <param name="multiselectEnabled">Is it possible to select more than one search set?</param>
    /// <param name="onSuccess">If successful, this callback will be invoked.</param>
    /// <param name="onCancel">Callback will be invoked on abort.</param>
    public void Open(bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel = null)
    {
        // Show clears the selection again after it resets the mode, so a plain open always starts
        // with nothing selected.
        selectionData.ClearSelection();
        Show(canSelectSharedWithouRight, multiselectEnabled, onSuccess, onCancel);
    }

    /// <summary>
    /// Opens the search set selection window and selects the transferred sets.
    /// </summary>
    /// <param name="selectedSets">List of previously selected sets. Can be null.</param>
    /// <param name="canSelectSharedWithouRight">Can shared search sets be selected without the right to edit them?</param>
    /// <param name="multiselectEnabled">Is it possible to select more than one search set?</param>
    /// <param name="onSuccess">If successful, this callback will be invoked.</param>
    /// <param name="onCancel">Callback will be invoked on abort.</param>
    public void OpenAndSelectSets(List<Guid> selectedSets, bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel = null)
    {
        Show(canSelectSharedWithouRight, multiselectEnabled, onSuccess, onCancel);

        if (selectedSets != null)
        {
            // The index counts positions in selectionData's enumeration of all presenters. After
            // the loop it holds the position of the last matching set, and the scroll centres on
            // that row.
            int indexOfLastPresenterToScrollTo = 0;
            var enumeration = selectionData.GetEnumerationOfAll();
            int index = 0;
            foreach (var item in enumeration)
            {
                if (selectedSets.Contains(item.MarkerSearchSet.GUID))
                {
                    OpenPath(item);
                    // Selection marks respect share rights and the open-time flag, so a shared set the user cannot edit
                    // may stay unselected even though its path is expanded.
                    selectionData.ToggleIsPresenterSelected(item, false, canSelectSharedWithouRight || CanSelect(item.MarkerSearchSet));
                    indexOfLastPresenterToScrollTo = index;
                }
                index++;
            }
            // The scroll runs as a coroutine one frame later, so the SetDirty and RefreshSelection
            // calls below still take effect before the offset is computed.
            ScrollTo(indexOfLastPresenterToScrollTo, FocusOptions.CENTER_ON_ELEMENT);
            listBuilder.SetDirty();
            selectionData.RefreshSelection();
        }
    }
    /// <summary>
    /// Stores the mode and callbacks, then opens. The select button is only shown in multiselect
    /// mode, because in single-select mode a click on a set returns it at once.
    /// </summary>
    private void Show(bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel)
    {
        UIHelper.SetTopOffset(view.scrollRect, 0);
        isMultiselectEnabled = multiselectEnabled;
        view.btnSelect.gameObject.SetActive(multiselectEnabled);
        selectionData.SetIsMultiselectMode(multiselectEnabled);
        findController.ClearFinding();
        this.canSelectSharedWithouRight = canSelectSharedWithouRight;
        selectionData.ClearSelection();
        OnSuccess = onSuccess;
        OnCancel = onCancel;
        Open();
    }

    private SearchSetPickerData FindSet(MarkerSearchSet set)
    {
        SearchSetPickerData r = null;
        foreach (var item in selectionData.GetEnumerationOfAll())
        {
            if (item.MarkerSearchSet.GUID == set.GUID)
            {
                r = item;
                break;
            }
        }
        return r;
    }

    /// <summary>
    /// Expands every ancestor of the item, nearest first, without expanding the item itself. A
    /// top-level item changes nothing.
    /// </summary>
    private void OpenPath(SearchSetPickerData data)
    {
        if (data.Parent != null)
        {
            data.Parent.SetIsExpanded(true, false);
            OpenPath(data.Parent);
            listBuilder.SetDirty();
        }
    }

    private void Open()
    {
        LoadData();
        VisibleProp.Value = true;
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Rebuilds from scratch: the old presenters are released, all sets are reloaded into
    /// markerSearchSets, and a flat list of presenters is created. BuildHierarchy then nests and
    /// sorts them, and folders take their broken state from their children.
    /// </summary>
    private void LoadData()
    {
        ClearOldData();
        DataBridge.LoadSearchSets(markerSearchSets);

        foreach (var item in markerSearchSets)
        {
            SpawnData(item);
        }

        BuildHierarchy();
        RefreshIsBrokenState();
        listBuilder.SetDirty();
    }

    private void RefreshIsBrokenState()
    {
        foreach (var p in presenters)
        {
            RefreshSearchSetIsBrokenState(p);
        }
    }

    /// <summary>
    /// A folder counts as broken if any descendant is broken. For example, a folder holding one Ok
    /// set and one broken set becomes broken. Using |= instead of || makes every child be visited,
    /// so nested folders are refreshed even after a broken child has been found. A leaf keeps the
    /// broken state it already has.
    /// </summary>
    private bool RefreshSearchSetIsBrokenState(SearchSetPickerData data)
    {
        if (data.IsFolder)
        {
            bool r = false;
            foreach (var c in data.children)
            {
                r |= RefreshSearchSetIsBrokenState(c);
            }
            data.SetIsBroken(r);
        }

        return data.IsBroken;
    }

    /// <summary>
    /// Order matters: invalid entries are removed first, so RebindParents never reads a null set.
    /// Only top-level presenters remain in the list to be sorted, and each of them then sorts its
    /// own children.
    /// </summary>
    private void BuildHierarchy()
    {
        if (presenters == null)
        {
            return;
        }

        RemoveNullElements(presenters);
        RebindParents(presenters);

        presenters.Sort(SearchSetController.SearchSetComparer);

        // childs
        foreach (var item in presenters)
        {
            if (item != null)
            {
                item.Sort();
            }
        }
    }

    private void RemoveNullElements(List<SearchSetPickerData> list)
    {
        // Walks backwards so that RemoveAt never shifts an index that has not been visited yet.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] == null || list[i].MarkerSearchSet == null)
            {
                list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Moves each presenter whose parent GUID resolves into that parent's children and removes it
    /// from the top-level list. A presenter whose parent is not found stays at the top level. The
    /// loop runs backwards so removals do not skip entries.
    /// </summary>
    private void RebindParents(List<SearchSetPickerData> list)
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var child = list[i];
            if (child != null && child.MarkerSearchSet != null)
            {
                if (child.MarkerSearchSet.ParentGUID != Guid.Empty)
                {
                    // GetObject looks up the parent through the selection model, which reads the
                    // same presenters list being edited here.
                    SearchSetPickerData parent = GetObject(child.MarkerSearchSet.ParentGUID);

                    if (parent != null)
                    {
                        parent.AddChild(child);
                        list.RemoveAt(i);
                    }
                }
            }
        }
    }

    private SearchSetPickerData SpawnData(MarkerSearchSet data)
    {
        // Selectability is fixed when the presenter is made: it is true if the open-time flag is
        // set or CanSelect allows it. SearchSets_OnChangeSets recomputes it later.
        var instance = new SearchSetPickerData(data, presenterNameSettings, presenterContext, canSelectSharedWithouRight || CanSelect(data), isMultiselectEnabled);
        instance.OnExpandClicked += () => Data_OnExpandClicked(instance);
        instance.OnClick += () => Data_OnClick(instance);
        instance.OnDoubleClick += () => Data_OnDoubleClick(instance);
        instance.OnToggleButtonClicked += () => Data_OnToggleClicked_Handler(instance);

        // Restores the expansion the user left in a previous open of the same project.
        if (openedSearchSets.Contains(data.guid))
        {
            instance.SetIsExpanded(true, true);
        }

        presenters.Add(instance);

        return instance;
    }

    /// <summary>
    /// Refuses only sets shared with Everyone when the project does not enable ManageSearchSets.
    /// Private sets are always selectable.
    /// </summary>
    private bool CanSelect(MarkerSearchSet mss)
    {
        if (mss.share == MarkerSearchSet.ShareEnum.Everyone && !hasRightsToEditSharedSearchSet)
        {
            return false;
        }
        return true;
    }

    private void Data_OnDoubleClick(SearchSetPickerData data)
    {
        if (data.IsFolder == false)
        {
            ReturnSelectedSet();
        }
    }

    /// <summary>
    /// Shift+click selects the range from the stored pivot to this presenter. A plain toggle flips
    /// this presenter and makes it the new pivot for the next shift range.
    /// </summary>
    private void Data_OnToggleClicked_Handler(SearchSetPickerData presenter)
    {
        if (InputHelper.IsAnyShiftPressed)
        {
            selectionData.SelectPresentersBetweenPivotAndTarget(presenter);
        }
        else
        {
            selectionData.ToggleIsPresenterSelected(presenter, true);
            selectionData.SetPivot(presenter);
        }
    }

    private void Data_OnClick(SearchSetPickerData d)
    {
        if (isMultiselectEnabled)
        {
            // While a filter is active, marks the clicked item and every ancestor up to the root
            // as opened by the user.
            if (findController.IsFilterEnabled)
            {
                var next = d;
                while (true)
                {
                    next.SetCurrentIsOpenAsUser();
                    if (next.Parent == null)
                    {
                        break;
                    }
                    next = next.Parent;
                }
            }
            selectionData.ClickOnPresenter(d);
        }
        else
        {
            // In single-select mode a click on a set replaces the selection and returns it at
            // once. Clicks on folders are ignored.
            if (d.IsFolder == false)
            {
                selectionData.ClearSelection();
                selectionData.ToggleIsPresenterSelected(d, true, true);
                ReturnSelectedSet();
            }
        }
    }

    /// <summary>
    /// Toggles expansion and records the new state in openedSearchSets, so a later reload reopens
    /// the same folders.
    /// </summary>
    private void Data_OnExpandClicked(SearchSetPickerData data)
    {
        data.SetIsExpanded(!data.IsExpanded, true);
        if (data.IsExpanded)
        {
            openedSearchSets.Add(data.MarkerSearchSet.guid);
        }
        else
        {
            openedSearchSets.Remove(data.MarkerSearchSet.guid);
        }
        listBuilder.SetDirty();
    }

    private IEnumerable<SearchSetPickerData> GetEnumerationOfAllVisibleElements()
    {
        foreach (var item in presenters)
        {
            var all = GetEnumeartionOfSelfAndVisibleChilds(item);
            foreach (var i in all)
            {
                yield return i;
            }
        }
    }

    private IEnumerable<SearchSetPickerData> GetEnumeartionOfSelfAndVisibleChilds(SearchSetPickerData data)
    {
        yield return data;

        if (data.IsExpanded)
        {
            if (data.children != null)
            {
                foreach (var item in data.children)
                {
                    yield return item;
                }
            }
        }
    }

    #endregion

    #region close actions
    /// <summary>
    /// Enables the select button only when at least one non-folder presenter is selected. Selected
    /// folders alone leave it disabled.
    /// </summary>
    private void SelectionData_OnSelectionChanged()
    {
        bool isSomethingSeleced = false;
        foreach (var item in selectionData.GetEnumerationOfAll())
        {
            if (item.IsFolder == false)
            {
                if (item.IsSelected)
                {
                    isSomethingSeleced = true;
                    break;
                }
            }
        }
        view.btnSelect.interactable = isSomethingSeleced;
    }

    private void BtnSelect_ClickHandler()
    {
        ReturnSelectedSet();
    }

    /// <summary>
    /// Gathers the selected sets and ignores folders. With nothing selected it logs an error and
    /// stays open. If the user has neither the open-time flag nor the edit right and a shared set
    /// is selected, an error box is shown and the picker stays open. Otherwise the success callback
    /// is read before Close, because Close sets OnSuccess to null.
    /// </summary>
    private void ReturnSelectedSet()
    {
        List<MarkerSearchSet> selection = new List<MarkerSearchSet>();
        bool hasSharedElement = false;

        foreach (var item in selectionData.GetEnumerationOfAll())
        {
            if (item.IsFolder == false)
            {
                if (item.IsSelected)
                {
                    selection.Add(item.MarkerSearchSet);
                    if (item.MarkerSearchSet.share == MarkerSearchSet.ShareEnum.Everyone)
                    {
                        hasSharedElement = true;
                    }
                }
            }
        }

        if (selection.Count == 0)
        {
            selectionData.ClearSelection();
            Debug.LogError("Null selection error");
            return;
        }

        bool hasUserRightsToSaveSelectedSets = canSelectSharedWithouRight || hasRightsToEditSharedSearchSet;
        if (hasUserRightsToSaveSelectedSets == false && hasSharedElement)
        {
            MessageBoxPopup.Instance.ShowError(UserText.SSPicker_UserHasntRightsToEditSharedPresets);
        }
        else
        {
            var callback = OnSuccess;
            Close();
            var result = new PickerResult(selection);
            callback?.Invoke(result);
        }
    }

    private void BtnCancel_ClickHandler()
    {
        // The callback is captured before Close, because Close sets OnCancel to null.
        var callback = OnCancel;
        Close();
        callback?.Invoke();
    }

    /// <summary>
    /// Releases all presenters, hides the view and drops both callbacks, so a late click cannot
    /// fire a callback from an earlier open.
    /// </summary>
    private void Close()
    {
        ClearOldData();
        VisibleProp.Value = false;
        OnSuccess = null;
        OnCancel = null;
    }

    #endregion

    #region API handlers

    /// <summary>
    /// Ignored while hidden, because LoadData reloads every set on the next open. New presenters
    /// are added flat and then nested by BuildHierarchy. The search is then run again so the filter
    /// covers them.
    /// </summary>
    private void SearchSets_OnAddSets(List<MarkerSearchSet> sets)
    {
        if (IsActive == false)
        {
            return;
        }

        foreach (var item in sets)
        {
            SpawnData(item);
        }

        BuildHierarchy();
        listBuilder.SetDirty();
        findController.RefreshSearch();
    }

    private void SearchSets_OnRemoveSets(List<MarkerSearchSet> sets)
    {
        if (IsActive == false)
        {
            return;
        }

        // A set that is not found is skipped. A child is detached from its parent's children, and
        // a top-level presenter from the list. It is then released.
        foreach (var item in sets)
        {
            var data = GetObject(item.GUID);
            if (data != null)
            {
                if (data.Parent != null)
                {
                    data.Parent.children.Remove(data);
                }
                else
                {
                    presenters.Remove(data);
                }
                data.Release();
            }
        }

        listBuilder.SetDirty();
        findController.RefreshSearch();
    }

    private void SearchSets_OnChangeSets(List<MarkerSearchSet> sets)
    {
        if (IsActive == false)
        {
            return;
        }

        foreach (var mss in sets)
        {
            var data = GetObject(mss.GUID);
            if (data != null)
            {
                data.SetName(mss.Name);
                data.SetIsBroken(mss.Status != MarkerSearchSet.SearchSetStatus.Ok);
                data.SetIsShared(mss.share == MarkerSearchSet.ShareEnum.Everyone);

                // Uses the same rule as CanSelect plus the open-time flag. For example, a set just
                // changed to Everyone, with no edit right and the flag false, becomes
                // unselectable.
                bool useRightTest = data.IsShared && hasRightsToEditSharedSearchSet == false && canSelectSharedWithouRight == false;
                data.SetIsSelectable(useRightTest == false);
            }
        }

        findController.RefreshSearch();
    }

    private void OnClickNoWhere()
    {
        selectionData.ClearSelection();
    }


    #endregion

    /// <summary>
    /// Returns null for an empty GUID or for no match. Otherwise it returns the first presenter in
    /// the selection model's enumeration whose set has this GUID.
    /// </summary>
    SearchSetPickerData GetObject(Guid guid)
    {
        if (guid == Guid.Empty)
        {
            return null;
        }
        var enumeration = selectionData.GetEnumerationOfAll();
        foreach (var item in enumeration)
        {
            if (item.MarkerSearchSet.GUID == guid)
            {
                return item;
            }
        }
        return null;
    }

    public void ClearOldData()
    {
        foreach (var p in presenters)
        {
            p.Release();
        }
        presenters.Clear();
    }


    public IGestureHandler GetBlocker()
    {
        return view.GestureHandler;
    }

    private Coroutine scrollCrt;
    /// <summary>
    /// Stops any scroll still pending, so only the latest request sets the offset.
    /// </summary>
    private void ScrollTo(int index, FocusOptions opt)
    {
        if (scrollCrt != null)
        {
            StopCoroutine(scrollCrt);
        }
        scrollCrt = StartCoroutine(ScrollToCrt(index, opt));
    }

    /// <summary>
    /// Waits one frame so that Update has ticked the list builder before the offset is computed.
    /// Example with ROW_HEIGHT 24, index 10 and a viewport 200 high: elementPos is 240.
    /// CENTER_ON_ELEMENT gives max(0, 240 − 100) = 140. ELEMENT_TO_THE_TOP gives 240 − 24 = 216,
    /// which leaves one row above. For a row below the view, ELEMENT_TO_THE_CLOSEST_EDGE gives (240
    /// − 200) + 48 = 88.
    /// </summary>
    IEnumerator ScrollToCrt(int index, FocusOptions opt)
    {
        yield return null;
        
        float height = view.scrollRect.viewport.rect.height;

        float elementPos = index * ROW_HEIGHT;
        float elementEnd = elementPos + ROW_HEIGHT;


        float target = 0;

        switch (opt)
        {
            case FocusOptions.CENTER_ON_ELEMENT:
                target = Mathf.Max(0, elementPos - height / 2);
                break;
            case FocusOptions.ELEMENT_TO_THE_TOP:
                target = elementPos - ROW_HEIGHT;
                break;
            case FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE:
                float offset = UIHelper.TopOffset(view.scrollRect);
                float offsetEnd = offset + height;

                if (elementPos < offset)
                {
                    target = elementPos - ROW_HEIGHT;
                }
                else if (elementEnd > offsetEnd)
                {
                    target = (elementPos - height) + (ROW_HEIGHT * 2);
                }
                break;
        }

        UIHelper.SetTopOffset(view.scrollRect, target);
        listBuilder.SetDirty();
        scrollCrt = null;
    }

    /// <summary>
    /// Registered in Awake as a key consumer of Panels3D, and consumes all the input data it is
    /// given.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
    }
}
