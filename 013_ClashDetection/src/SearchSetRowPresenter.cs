/*
 * Presents one row of the search-set tree, which is either a folder with child rows or a single
 * set. The presenter keeps the tree links and all row state (level, open, selected, shared, drag,
 * broken), while three viewers for the checkbox, main and activate columns exist only between
 * Create and Release. Each setter stores its state and pushes it to the viewers only when they
 * exist, and Create reapplies the stored state to new viewers. Viewer clicks are re-raised as the
 * presenter's events. Broken status flows upward: nodes compute their own reason, folders gather
 * their children's, and a preorder stack lets callers refresh children before parents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PropsHelper;
using ui6;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class SearchSetRowPresenter : IDrawableCustomHeight, IFilterable, ISearchSetSortingData, PropsHelper.IGestureDragHandler
{
    public event Action ActivateBtnClicked;

    public int HierarchyLevel;
    public List<SearchSetRowPresenter> children = new List<SearchSetRowPresenter>();

    private string name;

    //Блок, с редактируемыми атрибутами
    public MarkerSearchSet markerSearchSet { get; protected set; }
    /// <summary>
    /// Empty GUID when no set is attached; several methods read markerSearchSet.GUID directly and
    /// need it set.
    /// </summary>
    public Guid GUID => markerSearchSet == null ? Guid.Empty : markerSearchSet.GUID;
    public bool IsFolder { get; set; }
    public string Name
    {
        get { return name; }
        set
        {
            name = value;
            if (IsViewExist)
                mainViewer.SetName(value);
        }
    }
    /// <summary>
    /// IsOpen is the current, possibly automatic state; the user's own choice is kept apart in
    /// isOpenByUser for ReturnToUserOpenState.
    /// </summary>
    public bool IsOpen => isOpenAuto;
    public bool isShared { get; private set; }
    public bool WasShared { get; private set; }

    /// <summary>
    /// A row is broken when it has any reason; folders take their reasons from their children.
    /// </summary>
    public bool IsBroken => IsBrokenReasons.Count > 0;
    public List<string> IsBrokenReasons = new List<string>();
    public string BrokenStatusString { get; private set; }

    private float lastYPos;
    public float LastYPos { get => lastYPos; set => lastYPos = value; }

    public bool IsSelected { get; private set; }
    /// <summary>
    /// All three viewers must be present; methods that push state to the view check this first.
    /// </summary>
    public bool IsViewExist => checkboxViewer != null && mainViewer != null && activateViewer != null;

    //Viewers
    public SearchSetElementCheckbox checkboxViewer;
    public SearchSetElementMain mainViewer;
    public SearchSetElementActivate activateViewer;

    //Links
    public SearchSetRowPresenter Parent;

    //Settings
    bool isOpenByUser;
    /// <summary>
    /// isOpenByUser changes only through SetIsOpen with byUser set; isOpenAuto follows every
    /// SetIsOpen call.
    /// </summary>
    bool isOpenAuto;
    bool isShareMode;
    bool isDraggedMode;
    bool hasRightsForDropIn;

    private float width = 200;
    /// <summary>
    /// Уже отфильтрован или нет через поиск строки
    /// </summary>
    public bool isFilteredBySearching = false;

    public bool isFilteredByShareMode = false;
    /// <summary>
    /// Computed from the two filter flags; assignments are ignored.
    /// </summary>
    public bool isFiltered { get => isFilteredBySearching || isFilteredByShareMode; set { } }

    public event Action OnDoubleClick;
    public event Action OnExpandClicked;
    public event Action OnCheckboxClicked;
    public event Action OnClick;
    public event Action OnRightClick;

    /// <summary>
    /// Set when the creation animation is requested before the views exist; Create plays it and
    /// clears the flag.
    /// </summary>
    bool playCreationAnimationOnCreate;
    SearchSetFactory factory;
    /// <summary>
    /// Builder handed in by the constructor and reused by RefreshIsBroken, which clears it before
    /// and after each use.
    /// </summary>
    StringBuilder brokenStatusStringBuilder;

    /// <summary>
    /// Every row has the same fixed height taken from the controller.
    /// </summary>
    public float height => SearchSetController.ROW_HEIGHT;

    //constructors
    #region constructors
    public SearchSetRowPresenter(MarkerSearchSet sset, SearchSetFactory factory, float width, StringBuilder sb)
    {
        // Only a folder shared with everyone starts as shared; a node always starts unshared.
        brokenStatusStringBuilder = sb;
        this.markerSearchSet = sset;
        IsFolder = sset.Role == MarkerSearchSet.NodeRole.Folder;
        isShared = IsFolder && sset.share == MarkerSearchSet.ShareEnum.Everyone;
        Name = sset.Name;
        this.factory = factory;
        this.width = width;
    }
    #endregion

    //methods
    #region methods
    public void PlayCreateAnimation()
    {
        if (IsViewExist)
            mainViewer.PlayCreatingAnimation();
        else
            playCreationAnimationOnCreate = true;
    }

    /// <summary>
    /// Unlike the constructor, the shared flag here follows the set's share value without checking
    /// the role.
    /// </summary>
    public void UpdateSet(MarkerSearchSet set)
    {
        this.markerSearchSet = set;
        isShared = set.share == MarkerSearchSet.ShareEnum.Everyone;
        Name = set.Name;
    }

    /// <summary>
    /// Adds this row and all its descendants to the set, depth-first.
    /// </summary>
    public void CallRemove(SortedSet<SearchSetRowPresenter> setList)
    {
        setList.Add(this);
        foreach (var item in children)
            item.CallRemove(setList);
    }

    //view
    #region view creation
    /// <summary>
    /// Создает визуальную модель, принимает компонент для родителя
    /// </summary>
    /// <param name="parent"></param>
    public void Create(Transform parent)
    {
        // Calling Create on a row that already has views does nothing.
        if (IsViewExist) return;

        // The code below uses all three viewers, so SpawnElement must leave them assigned to this
        // row.
        factory.SpawnElement(this);

        if (playCreationAnimationOnCreate)
        {
            playCreationAnimationOnCreate = false;
            mainViewer.PlayCreatingAnimation();
        }

        // Stored state is applied to the new viewers before any event handlers are attached.
        RefreshIsSelected();
        // The shared badge shows only on top-level rows.
        activateViewer.SetIsShared(HierarchyLevel == 0 && isShared);
        activateViewer.SetIsShareMode(isShareMode);

        RefreshIsDraggedMode();

        mainViewer.SetLevel(this.HierarchyLevel);

        RefreshIsBroken();
        mainViewer.SetIsOpenState(IsOpen);

        SubscribeToEvents();
    }

    /// <summary>
    /// Selection visuals are reset and handlers detached before the viewers go back to the factory.
    /// </summary>
    public void Release()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsSelected(false);
            activateViewer.SetIsSelected(false);

            UnsubscribeFromEvents();

            factory.Recycle(this);
        }
    }

    void SubscribeToEvents()
    {
        checkboxViewer.OnClick += CheckBox_ClickHandler;
        mainViewer.OnRightClick += RightClickHandler;
        mainViewer.OnClick += mainViewer_ClickHandler;
        mainViewer.OnDoubleClick += mainViewer_DoubleClickHandler;
        mainViewer.OnExpandClick += ExpandButton_ClickHandler;
        activateViewer.OnActivateClick += ActivateBtn_ClickHandler;
        activateViewer.OnClick += mainViewer_ClickHandler;
        activateViewer.OnRightClick += RightClickHandler;
    }
    /// <summary>
    /// Must remove exactly the handlers SubscribeToEvents adds.
    /// </summary>
    void UnsubscribeFromEvents()
    {
        checkboxViewer.OnClick -= CheckBox_ClickHandler;
        mainViewer.OnRightClick -= RightClickHandler;
        mainViewer.OnClick -= mainViewer_ClickHandler;
        mainViewer.OnDoubleClick -= mainViewer_DoubleClickHandler;
        mainViewer.OnExpandClick -= ExpandButton_ClickHandler;
        activateViewer.OnActivateClick -= ActivateBtn_ClickHandler;
        activateViewer.OnClick -= mainViewer_ClickHandler;
        activateViewer.OnRightClick -= RightClickHandler;
    }

    /// <summary>
    /// The checkbox and main viewers take both coordinates; the activate viewer is anchored at x 0
    /// with y negated, e.g. y 60 gives (0, -60).
    /// </summary>
    public void SetPosition(float x, float y)
    {
        checkboxViewer.SetPosition(x, y);
        mainViewer.SetPosition(x, y);
        (activateViewer.transform as RectTransform).anchoredPosition = new Vector2(0, -y);
    }

    protected virtual void RefreshVisual()
    {

    }

    void ExpandButton_ClickHandler()
    {
        OnExpandClicked?.Invoke();
    }

    void ActivateBtn_ClickHandler()
    {
        ActivateBtnClicked?.Invoke();
    }
    /// <summary>
    /// Collects the sets under a row: folders recurse into their children, leaves add their own
    /// set, and the HashSet drops duplicates.
    /// </summary>
    void BuildListToActivate(HashSet<MarkerSearchSet> sets, SearchSetRowPresenter presenter)
    {
        if (presenter.IsFolder)
            foreach (var item in presenter.children)
                this.BuildListToActivate(sets, item);
        else sets.Add(presenter.markerSearchSet);
    }
    void CheckBox_ClickHandler() => OnCheckboxClicked?.Invoke();
    public void mainViewer_ClickHandler() => OnClick?.Invoke();

    void mainViewer_DoubleClickHandler() => OnDoubleClick?.Invoke();

    void RightClickHandler() => OnRightClick?.Invoke();

    #endregion

    #region Updates
    /// <summary>
    /// Levels go down the subtree one per generation: setting 1 here gives children 2 and
    /// grandchildren 3.
    /// </summary>
    public void SetHierarchyLevel(int level)
    {
        HierarchyLevel = level;
        foreach (var item in children)
            item.SetHierarchyLevel(HierarchyLevel + 1);
        if (IsViewExist)
            mainViewer.SetLevel(HierarchyLevel);
    }

    /// <summary>
    /// Preorder walk; a null action does nothing. With onlyOpened, a closed row still gets the
    /// action but its children are skipped.
    /// </summary>
    public void RunActionRecursive(Action<SearchSetRowPresenter> action, bool onlyOpened = false)
    {
        if (action == null)
            return;

        action(this);
        if (this.IsOpen || !onlyOpened)
        {
            foreach (var item in children)
                item.RunActionRecursive(action, onlyOpened);
        }
    }

    /// <summary>
    /// Depth-first search of this subtree including this row; Guid.Empty always gives null.
    /// </summary>
    public SearchSetRowPresenter FindRowByGUID(Guid guid)
    {
        if (Guid.Empty == guid)
            return null;
        if (this.markerSearchSet.GUID == guid)
            return this;
        foreach (var item in children)
        {
            if (item.GUID == guid)
                return item;
            var find = item.FindRowByGUID(guid);
            if (find != null)
                return find;
        }
        return null;
    }

    /// <summary>
    /// Shows the expand arrow and re-levels the whole added subtree one below this row.
    /// </summary>
    public void AddChild(SearchSetRowPresenter child)
    {
        this.children.Add(child);
        if (IsViewExist)
            this.mainViewer.SetArrowVisible(true);
        child.SetHierarchyLevel(this.HierarchyLevel + 1);
    }

    /// <summary>
    /// The arrow is hidden only when the last child is removed.
    /// </summary>
    public void RemoveChild(SearchSetRowPresenter child)
    {
        this.children.Remove(child);
        if (this.children.Count == 0 && IsViewExist)
            this.mainViewer.SetArrowVisible(false);
    }

    /// <summary>
    /// Also true when the guid is this row's own; the loop stops at the first matching child
    /// subtree.
    /// </summary>
    public bool HasChildRecursive(Guid guid)
    {
        var check = false;
        if (this.markerSearchSet.GUID == guid)
            check = true;
        if (check == false)
            foreach (var item in children)
            {
                check = item.HasChildRecursive(guid);
                if (check) break;
            }

        return check;
    }

    /// <summary>
    /// Reverts any automatic open or close to the state the user last chose.
    /// </summary>
    public void ReturnToUserOpenState()
    {
        SetIsOpen(isOpenByUser, true);
    }

    /// <summary>
    /// Only folders open or close. When byUser is set the choice is also recorded for
    /// ReturnToUserOpenState. An open folder hides its broken badge; closing recomputes it.
    /// </summary>
    public void SetIsOpen(bool value, bool byUser)
    {
        if (IsFolder == false) return;
        if (byUser) isOpenByUser = value;
        isOpenAuto = value;
        if (IsViewExist)
        {
            mainViewer.SetIsOpenState(IsOpen);
            if (value)
                activateViewer.SetIsBroken(false, "");
            else RefreshIsBroken();
        }
    }

    public void SetIsDraggedMode(bool value, bool HasRights)
    {
        isDraggedMode = value;
        hasRightsForDropIn = HasRights;
        RefreshIsDraggedMode();
    }
    /// <summary>
    /// While dragging without drop-in rights, both the main and activate viewers are made inactive;
    /// otherwise only the activate viewer is set back to active.
    /// </summary>
    void RefreshIsDraggedMode()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsDraggedMode(isDraggedMode);
            if (isDraggedMode && !hasRightsForDropIn)
            {
                mainViewer.SetInnactive();
                activateViewer.SetInnactive(true);
            }
            else
            {
                activateViewer.SetInnactive(false);
            }
        }
    }

    /// <summary>
    /// Turning share mode on copies the current shared state into WasShared; turning it off leaves
    /// that copy as it was.
    /// </summary>
    public void SetIsSharedMode(bool value)
    {
        isShareMode = value;
        if (IsViewExist)
            activateViewer.SetIsShareMode(value);
        if (value)
            WasShared = isShared;
    }

    /// <summary>
    /// Pushes this row, then its descendants in preorder. Popping gives every child before its
    /// parent, which RefreshIsBrokenReasons needs because a folder copies its children's current
    /// reasons.
    /// </summary>
    public void StartBuildIsBrokenStack(Stack<SearchSetRowPresenter> stack)
    {
        stack.Push(this);
        foreach (var row in children)
            row.StartBuildIsBrokenStack(stack);
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;
        RefreshIsSelected();
    }

    void RefreshIsSelected()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsSelected(IsSelected);
            activateViewer.SetIsSelected(IsSelected);
            checkboxViewer.SetIsSelected(IsSelected);
        }
    }

    public void SetIsShared(bool value)
    {
        isShared = value;
        if (IsViewExist)
            activateViewer.SetIsShared(HierarchyLevel == 0 && value);
    }

    /// <summary>
    /// A node takes at most one reason from the status helper; a folder concatenates its children's
    /// lists, so it holds every reason in its subtree once the children were refreshed first.
    /// </summary>
    public void RefreshIsBrokenReasons()
    {
        IsBrokenReasons.Clear();
        if (markerSearchSet.Role == MarkerSearchSet.NodeRole.Node)
        {
            var statusString = HelperV5.searchSetStatusUtil.GetNodeStatusString(markerSearchSet);
            if (!string.IsNullOrEmpty(statusString))
                IsBrokenReasons.Add(statusString);
        }
        else
        {
            foreach (var child in children)
                IsBrokenReasons.AddRange(child.IsBrokenReasons);
        }

        RefreshIsBroken();
    }
    /// <summary>
    /// More than one reason gives the count header, at most ten reasons on new lines, and "..."
    /// beyond ten; e.g. 12 reasons give the header, 10 lines and "...". One reason is shown alone
    /// for a node or wrapped in the folder message; none gives an empty string.
    /// </summary>
    public void RefreshIsBroken()
    {
        brokenStatusStringBuilder.Clear();
        if (IsBrokenReasons.Count > 1)
        {
            brokenStatusStringBuilder.AppendFormat(aux.UserText.SS_FolderWithFewProblematicSets, IsBrokenReasons.Count);
            for (int i = 0; i < Mathf.Min(10, IsBrokenReasons.Count); i++)
                brokenStatusStringBuilder.Append($"\r\n{ IsBrokenReasons[i]}");
            if (IsBrokenReasons.Count > 10)
                brokenStatusStringBuilder.Append("...");
        }
        else if (IsBrokenReasons.Count == 1)
        {
            if (markerSearchSet.Role == MarkerSearchSet.NodeRole.Folder)
                brokenStatusStringBuilder.AppendFormat(aux.UserText.SS_FolderWithOneProblematicSet, IsBrokenReasons[0]);
            else
                brokenStatusStringBuilder.AppendFormat(IsBrokenReasons[0]);

        }

        // BrokenStatusString and the badge are updated only while views exist; the badge shows
        // only when the row is broken and not open.
        if(IsViewExist)
        {
            BrokenStatusString = brokenStatusStringBuilder.ToString();
            activateViewer.SetIsBroken(IsBroken && !IsOpen, BrokenStatusString);
        }

        brokenStatusStringBuilder.Clear(); //No matter less GC alloc. We can clear again to avoid any future issues.

    }
    #endregion

    #region Gestures
    public bool ConsumeHover(Vector2 mouse)
    {
        if (!IsViewExist)
            return false;

        return IsConsume(mouse);
    }

    /// <summary>
    /// A top-level shared row cannot be dragged; other rows start a drag only when the pointer is
    /// over the main click area.
    /// </summary>
    public bool ConsumeDragStart(Vector2 mousePos, Vector2 delta)
    {
        if (!IsViewExist)
            return false;
        if (this.isShared && this.HierarchyLevel == 0)
            return false;
        return IsConsume(mousePos);
    }

    /// <summary>
    /// The row never consumes the drag movement itself.
    /// </summary>
    public bool ConsumeDrag(Vector2 mouse, Vector2 delta)
    {
        return false;
    }

    public bool ConsumeDrop(Vector2 mouse)
    {
        if (!IsViewExist)
            return false;
        return IsConsume(mouse);
    }

    /// <summary>
    /// Converts UI coordinates to screen coordinates before hit-testing the main viewer's click
    /// area.
    /// </summary>
    bool IsConsume(Vector2 mouse)
    {
        mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);
        return RectTransformUtility.RectangleContainsScreenPoint(mainViewer.ClickAreaRT, mouse);
    }
    #endregion
    #endregion
}
