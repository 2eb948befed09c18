/*
 * Drives the clash results list by keeping selection, expansion, sorting, filtering, drag-and-drop
 * regrouping and review-status edits of the shared ClashTestsManager clash list in step with the
 * panel view. The constructor wires view, header, drag-drop and application events, and Refresh
 * then subscribes to every clash and child and restores a saved cast or sorts the list. Row events
 * go through selection helpers that set flags on ClashBase objects and end in
 * FireSelectionChangeHandler, while Tick redraws the header toggle and counts later, when
 * isMainCheckboxOrSelectionDirty is set. Edits that may touch many rows run inside
 * ClashSetterLocker scopes, so the 3D view refresh runs once, when the outermost scope closes.
 * Input arrives through the gesture-handler and consumer interfaces, with the view-settings panel
 * and column headers served before row dragging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using aux;
using ClashDetection.TestPanel;
using input2;
using project.settings;
using Evvirel.Clashes;
using vim;
using static ralveto.Project.Props5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.ResultsPanel
{
  using Marker = vim.Marker;
  public class ResultPanelController : IAdvancedGestureHandler, IGestureHandler, IToggleConsumer, IConsumer
  {
    /// <summary>
    /// Built lazily by the Context getter from the singleton instance. It keeps references to
    /// headersPresenters and level2Index rather than copies of their contents.
    /// </summary>
    private static ResultPanelController.ClashContext context;
    /// <summary>
    /// Set before the context is built, so the build runs at most once per process even if the
    /// singleton's lists change later.
    /// </summary>
    private static bool contextInited;
    private bool isActive;
    private ResultPanelView view;
    /// <summary>
    /// Filled and emptied in place by RefreshHeaderPresenters and never reassigned, so the
    /// reference held in the static context and the header builder keeps seeing the current
    /// headers.
    /// </summary>
    private List<ResultsPanelHeaderPresenter> headersPresenters = new List<ResultsPanelHeaderPresenter>();
    /// <summary>
    /// Anchor row for range (shift) selection and arrow-key navigation. Plain and ctrl clicks move
    /// it; shift clicks leave it in place so repeated shift clicks extend from the same row.
    /// </summary>
    private ClashBase pivot;
    private ColumnSortComparer sortComparer = new ColumnSortComparer();
    /// <summary>
    /// The handler that accepted the last DragStart. Drag and FinishDrag forward to it, and stay
    /// no-ops while it is null.
    /// </summary>
    private IDragHandler lastDragHandler;
    private RowsDragNDropController dragNDropComponent;
    private ToggleableGestureHandler togglebaleGestureHandler;
    private List<TriggerData> triggers = new List<TriggerData>();
    /// <summary>
    /// Maps a level name to a sort weight. BuildLevelDict clears and refills this same object, and
    /// the sort comparer and static context share the reference.
    /// </summary>
    private Dictionary<string, int> level2Index = new Dictionary<string, int>();
    /// <summary>
    /// These four counters are recomputed only by RefreshSelectionCaption and are then read by
    /// AllSelectedClashesAreVisible, so that property reflects the state as of the last caption
    /// refresh.
    /// </summary>
    private int selectedVisibleClashes;
    private int selectedVisibleSubClashes;
    private int selectedInvisibleClashes;
    private int selectedInvisibleSubClashes;
    /// <summary>
    /// Coalesces caption and header-toggle redraws: many changes in one frame set it, and Tick does
    /// one redraw and clears it.
    /// </summary>
    private bool isMainCheckboxOrSelectionDirty;
    /// <summary>
    /// Nesting depth of open ClashSetterLocker scopes. A value of zero means no batch is in
    /// progress and view refreshes may run.
    /// </summary>
    private int setCurrentClashesLockers;
    /// <summary>
    /// Accumulated by OR across nested lockers and reset only when the first locker of a new batch
    /// opens. These flags decide whether, and with camera movement or not, the view refreshes when
    /// the depth drops back to zero.
    /// </summary>
    private bool clashesLockerRefreshView;
    private bool clashesLockerMoveCamera;
    private EntityIdNamed lastLevelLinkIdNamed = EntityIdNamed.Empty;
    private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();
    private bool hasAnyFilterEnabled;
    private MultiGestureHandler gestureBlockers;
    private WidthChangeObserver mainContentWidthObs;

    public static ResultPanelController.ClashContext Context
    {
      get
      {
        if (!ResultPanelController.contextInited)
        {
          ResultPanelController.contextInited = true;
          // Reading Context forces the singleton into existence, which runs the constructor, so
          // the view and lists used below are set by then.
          ResultPanelController instance = LSingleton<ResultPanelController>.Instance;
          ResultPanelController.context = new ResultPanelController.ClashContext()
          {
            MainRowPrefab = instance.view.MainRowElement,
            RowPrefab = instance.view.RowElement,
            Headers = instance.headersPresenters,
            ClashStatusDropdown = instance.view.ClashStatusDropdown,
            Level2Index = instance.level2Index
          };
        }
        return ResultPanelController.context;
      }
    }

    public event Action OnApplicationExit;

    public event Action OnSelectionChanged;

    public event Action OnOpenContextMenuRequested;

    public event Action OnRecalculateCurrentTestStatsRequested;

    public event Action OnRefreshFiltersRequested;

    public bool IsActive
    {
      get
      {
        return this.isActive;
      }
    }

    public bool AllSelectedClashesAreVisible
    {
      get
      {
        // True when no selected top-level clash or sub-clash is hidden. Callers use this to decide
        // whether to ask the user to choose between all selected rows and only the visible ones.
        return this.selectedInvisibleClashes + this.selectedInvisibleSubClashes == 0;
      }
    }

    private List<ClashBase> clashes
    {
      get
      {
        // Every access returns the manager's list itself. Sorting and moving therefore change the
        // list that ListBuilder and the drag-drop controller were linked to in the constructor.
        return ClashTestsManager.Instance.Clashes;
      }
    }

    public ResultPanelController()
    {
      // The view comes from the window singleton, so that window must already exist when this
      // controller is first created.
      this.view = Singleton<ClashDetectionWindow>.Instance.resultPanelView;
      this.view.OnTick += new Action(this.Tick);
      ApplicationQuitAndPauseListener.Instance.Event_OnApplicationQuit += new Action(this.OnApplicationQuitHandler);
      ApplicationQuitAndPauseListener.Instance.Event_OnApplicationPause += new Action<bool>(this.OnApplicationPauseHandler);
      // The drag-drop controller gets the same clash list object that this class later sorts and
      // edits in place.
      this.dragNDropComponent = new RowsDragNDropController(this.clashes, this.view.DraggingGhost, this.view.MainScrollRect.viewport, this.view.DragableArea);
      this.dragNDropComponent.OnPresentersDropped += new Action<List<ClashBase>, ClashBase>(this.PresentersDroppedHandler);
      this.dragNDropComponent.SelectClashRequest += new Action<ClashBase>(this.SelectClashRequestHandler);
      // Observed each Tick. A change of the main content width resizes the horizontal scroll
      // container to match.
      this.mainContentWidthObs = new WidthChangeObserver(this.view.MainContentRT);
      this.mainContentWidthObs.OnChanged += new Action(this.RefreshHorizontalScrollSize);
      // ListBuilder and HeadersBuilder are linked to live list objects. The in-place
      // Clear/AddRange and Clear/Add patterns elsewhere in this class keep these links valid.
      this.view.ListBuilder.LinkList(this.clashes);
      this.view.HeadersBuilder.LinkHeadersList(this.headersPresenters);
      this.view.HeadersBuilder.OnSortByNameRequested += new Action(this.StartSortByName);
      this.view.HeadersBuilder.OnMainHeaderWidthChanged += new Action(this.HeadersBuilder_MainHeaderWidthChangeHandler);
      this.view.HeadersBuilder.OnAddHeadersContainerWidthChanged += new Action(this.HeadBuilder_AddColumnWidthChangeHandler);
      this.view.HeadersBuilder.OnHeadersChangedOrder += new Action(this.HeaderBuilder_ChangeColumnOrderHandler);
      this.view.HeadersBuilder.OnHeaderIsEnableChanged += new Action(this.HeaderBuilder_HeaderIsEnableChangeHandler);
      this.view.HeadersBuilder.OnSelectAllVisibleRequest += new Action(this.SelectAllVisibleRequestHandler);
      this.view.HeadersBuilder.OnUnselectAllVisibleRequest += new Action(this.UnselectAllVisibleRequestHandler);
      ((UnityEvent) this.view.ButtonExpandCollapsAllGroup.onClick).AddListener(new UnityAction(this.ExpandCollapseAllGroupButtonClickHandler));
      ((UnityEvent) this.view.UnselectAllClickArea.onClick).AddListener((UnityAction) (() => this.ClearSelection(true)));
      this.view.BodyRightClickArea.onRightClick += new Action(this.RightClickHandler);
      // Headers are created here, before the hotkeys and before the scroll minimum width is taken
      // from the main header width.
      this.LoadHeaders();
      this.InitHotkeys();
      this.view.MainScrollLayoutElement.minWidth = (float) HeadersBuilderHelper.MainHeaderWidth;
      VisualTabModelImpl.Instance.OnModelWasChanged += new Action(this.RefreshLevelList);
      // Hands the still-empty level dictionary to the sort comparer. Because BuildLevelDict
      // refills that same dictionary, the comparer sees levels once the model change event fires.
      this.InitLevelList();
    }

    /// <summary>
    /// Reloads the panel for a test. It resets the pivot, subscribes to events of every top-level
    /// clash and child, then either restores a saved selection cast or applies default sorting,
    /// raises OnSelectionChanged, and finally applies read-only mode.
    /// </summary>
    public void Refresh(ClashTestDataWrapper currentTest, bool runDefaultSortingAndScrollAfterCast)
    {
      this.Clear();
      this.view.ClashSettingsPanel.RefreshSelection(currentTest);
      foreach (ClashBase clash in this.clashes)
      {
        this.SubscribeForClashEvents(clash);
        if (clash.Children != null)
        {
          foreach (ClashBase child in clash.Children)
            this.SubscribeForClashEvents(child);
        }
      }
      // A vertical normalized position of 1 is the top of a Unity ScrollRect, so the list starts
      // at the top unless a cast supplies another position.
      float scrollPosition = 1f;
      if (ResultsSelectionCastManager.HasCast(currentTest.GUID))
      {
        // The saved cast for this test GUID is applied to the clash list and removed. Its scroll
        // position is kept unless the caller asks for default sorting, which also sends the view
        // back to the top.
        ResultsSelectionCastManager.LoadCastAndRemove(currentTest.GUID, this.clashes, out scrollPosition);
        if (runDefaultSortingAndScrollAfterCast)
        {
          this.RunDefaultSorting();
          scrollPosition = 1f;
        }
      }
      else
        this.RunDefaultSorting();
      Action selectionChanged = this.OnSelectionChanged;
      if (selectionChanged != null)
        selectionChanged();
      this.view.MainScrollRect.verticalNormalizedPosition = scrollPosition;
      this.isMainCheckboxOrSelectionDirty = true;
      this.view.ListBuilder.SetIsDirty();
      // The panel becomes view-only when the test is not local or not locked by the current user
      // from this device, or when the loaded project disables all change operations.
      bool readOnly = !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest) || LoadedProject.AllChangeOperationsDisabled();
      this.SetIsViewOnlyMode(readOnly);
    }

    /// <summary>
    /// Called by the view's tick event. It does nothing while the panel is inactive, so width
    /// changes and dirty flags set while inactive wait until activation.
    /// </summary>
    private void Tick()
    {
      if (!this.IsActive)
        return;
      this.mainContentWidthObs.Tick();
      if (!this.isMainCheckboxOrSelectionDirty)
        return;
      this.isMainCheckboxOrSelectionDirty = false;
      this.RefreshMainToggleStateAndSelectionCaption();
    }

    public void ClearSettingsPanel()
    {
      this.view.ClashSettingsPanel.ClearSelection();
    }

    public void RefreshSettingsPanel(ClashTestDataWrapper test)
    {
      this.view.ClashSettingsPanel.ProcessTestChanged(test);
    }

    public void SetIsViewOnlyMode(bool value)
    {
      // Drag-drop is in edit mode exactly when the panel is not view-only. Every presenter,
      // including hidden children, gets the flag.
      this.dragNDropComponent.SetIsEditMode(!value);
      foreach (ClashBase clashPresenter in this.GetEnumerationOfAllClashPresenters())
        clashPresenter.SetIsViewOnlyMode(value);
    }

    /// <summary>
    /// A null presenter is ignored. Otherwise the scroll runs as a coroutine on the view, by
    /// default one frame later.
    /// </summary>
    public void ScrollToClash(ClashBase presenter, bool scrollOnCurrentFram = false)
    {
      if (presenter == null)
        return;
      this.view.StartCoroutine(this.ScrollToClashCrt(presenter, scrollOnCurrentFram));
    }

    /// <summary>
    /// Computes the target row's top by adding up the heights of the visible rows above it, then
    /// scrolls only if the row top lies above the viewport or at or below its bottom edge. A row
    /// whose top is already inside the viewport is left where it is.
    /// </summary>
    private IEnumerator ScrollToClashCrt(ClashBase target, bool scrollOnThisFrame = false)
    {
      // Without scrollOnThisFrame the coroutine yields once, so the position sum is taken a frame
      // later.
      if (!scrollOnThisFrame)
        yield return null;
      // Expanding the parent puts a sub-clash into the visible enumeration; without this, a child
      // of a collapsed group would never match and no scroll would occur.
      if (target.Parent != null)
        target.Parent.SetIsExpanded(true, false);
      float viewportTop = UIHelper.TopOffset(this.view.ScrollRect);
      float viewportBottom = viewportTop + this.view.ScrollRect.viewport.rect.height;
      float newPositionY = 0.0f;
      foreach (ClashBase clash in this.GetEnumerationOfAllVisibleClashes())
      {
        if (clash.GUID.Equals(target.GUID))
        {
          if (viewportTop > newPositionY)
          {
            // The row is above the viewport, so its top becomes the new top offset. Both scroll
            // rects get the same offset so the fixed and the scrolling columns stay aligned.
            UIHelper.SetTopOffset(this.view.ScrollRect, newPositionY);
            UIHelper.SetTopOffset(this.view.MainScrollRect, newPositionY);
            break;
          }
          else if (viewportBottom <= newPositionY)
          {
            // Aligns the row's bottom with the viewport's bottom. Example: viewport height 400,
            // row at 500 with height 20 gives a top offset of 500 - 380 = 120, so the row spans
            // 500 to 520 inside 120 to 520.
            newPositionY -= this.view.ScrollRect.viewport.rect.height - clash.Height;
            UIHelper.SetTopOffset(this.view.ScrollRect, newPositionY);
            UIHelper.SetTopOffset(this.view.MainScrollRect, newPositionY);
            break;
          }
          else
            break;
        }
        else
        {
          newPositionY += clash.Height;
          if (clash.BoldLineEnabled)
            newPositionY += 3f;
        }
      }
    }

    /// <summary>
    /// Returns the index in the top-level list (children are not counted) of the first row that has
    /// a view and whose last laid-out Y is at or below the scroll top offset, or -1 if there is
    /// none.
    /// </summary>
    public int GetIndexOfFirstVisibleClashOrGroup()
    {
      float topOffset = UIHelper.TopOffset(this.view.MainScrollRect);
      for (int index = 0; index < this.clashes.Count; ++index)
      {
        if (this.clashes[index].IsViewExist && this.clashes[index].LastPositionY >= topOffset)
          return index;
      }
      return -1;
    }

    /// <summary>
    /// Returns the index of the first top-level entry that is selected or has a selected child, or
    /// -1. Hidden rows count as well, since filtering is not checked here.
    /// </summary>
    public int GetIndexOfFirstSelectedClashOrGroup()
    {
      for (int index = 0; index < this.clashes.Count; ++index)
      {
        if (this.clashes[index].IsSelected || this.IsAnyChildSelected(this.clashes[index]))
          return index;
      }
      return -1;
    }

    /// <summary>
    /// One pass answers both questions: the first selected entry wins as soon as it is met;
    /// otherwise the first visible index recorded on the way is returned, or -1.
    /// </summary>
    public int GetIndexOfFirstSelectedOrFirstVisibleClashOrGroup()
    {
      int firstVisibleIndex = -1;
      float topOffset = UIHelper.TopOffset(this.view.MainScrollRect);
      for (int index = 0; index < this.clashes.Count; ++index)
      {
        if (this.clashes[index].IsViewExist && this.clashes[index].LastPositionY >= topOffset && firstVisibleIndex == -1)
          firstVisibleIndex = index;
        if (this.clashes[index].IsSelected || this.IsAnyChildSelected(this.clashes[index]))
          return index;
      }
      return firstVisibleIndex;
    }

    private bool IsAnyChildSelected(ClashBase clash)
    {
      if (clash.Children == null)
        return false;
      foreach (ClashBase child in clash.Children)
      {
        if (child.IsSelected)
          return true;
      }
      return false;
    }

    public IGestureHandler GetGestureBlockers()
    {
      // Created on first request and reused, combining the blockers of the list view and the clash
      // settings panel.
      if (this.gestureBlockers == null)
        this.gestureBlockers = new MultiGestureHandler(new IGestureHandler[] { this.view.GestureBlockers, this.view.ClashSettingsPanel.gestureBlockers });
      return this.gestureBlockers;
    }

    public void SetIsEnabledViewSettings(bool value)
    {
      LSingleton<RuntimeClashViewSettingsController>.Instance.SetVisbile(value);
    }

    public bool IsEnabledViewSettings()
    {
      return LSingleton<RuntimeClashViewSettingsController>.Instance.IsVisbile();
    }

    public void SetIsEnabledClashSettings(bool value)
    {
      this.view.ClashSettingsPanel.Visible = value;
    }

    public bool IsEnabledClashSettings()
    {
      return this.view.ClashSettingsPanel.Visible;
    }

    /// <summary>
    /// Only top-level names are collected, so a sub-clash with the same name does not affect the
    /// generated group name.
    /// </summary>
    public string GetUniqueNewGroupName()
    {
      string captionTemplate = "New group";
      List<string> existingNames = new List<string>();
      foreach (ClashBase clash in this.clashes)
        existingNames.Add(clash.Name);
      return DocumentHelper.GenerateNewName(captionTemplate, existingNames);
    }

    public void SetListBuilderDirty()
    {
      this.view.ListBuilder.SetIsDirty();
    }

    public void OnApplicationQuitHandler()
    {
      this.TryToSaveHeadersData();
      Action applicationExit = this.OnApplicationExit;
      // Headers are saved before the exit event is raised, whether or not anyone subscribed to it.
      if (applicationExit == null)
        return;
      applicationExit();
    }

    public void OnApplicationPauseHandler(bool pause)
    {
      // Only the transition into pause saves header data; resuming does nothing.
      if (!pause)
        return;
      this.TryToSaveHeadersData();
    }

    public void CreateCastFromClashTest(Guid guid)
    {
      ResultsSelectionCastManager.CreateCast(guid, this.view.MainScrollRect.verticalNormalizedPosition, this.clashes);
    }

    /// <summary>
    /// Lazy iterator: selection is read while the caller enumerates. With onlyVisible it skips
    /// filtered rows and children of collapsed groups.
    /// </summary>
    public IEnumerable<ClashBase> GetSelectedPresenters(bool onlyVisible = false)
    {
      IEnumerable<ClashBase> presenters = onlyVisible ? this.GetEnumerationOfAllVisibleClashes() : this.GetEnumerationOfAllClashPresenters();
      foreach (ClashBase clashBase in presenters)
      {
        if (clashBase.IsSelected)
          yield return clashBase;
      }
    }

    /// <summary>
    /// Records that a filter is on, which switches the total caption to its viewing text. Each
    /// group is expanded only when a subclash filter is active, the group's own IsFiltered is false
    /// and at least one child has IsFiltered set; all other entries are collapsed.
    /// </summary>
    public void ApplyFilterHandler(bool anySubclashFilterActive)
    {
      this.hasAnyFilterEnabled = true;
      foreach (ClashBase clash in this.clashes)
      {
        bool expand = anySubclashFilterActive && !clash.IsFiltered && clash.Children != null && clash.Children.Any<ClashBase>(x => x.IsFiltered);
        // The second argument is false here, in contrast to user expand clicks, and
        // EndFilteringHandler later calls RestoreExpandedByUserStatus on each clash.
        clash.SetIsExpanded(expand, false);
      }
      this.view.ListBuilder.SetIsDirty();
      this.TryRefreshClashView();
    }

    public void EndFilteringHandler()
    {
      this.hasAnyFilterEnabled = false;
      foreach (ClashBase clash in this.clashes)
        clash.RestoreExpandedByUserStatus();
      this.view.ListBuilder.SetIsDirty();
      this.TryRefreshClashView();
    }

    /// <summary>
    /// async void, so callers cannot await it. It refreshes the 3D view only when the panel is
    /// active, no ClashSetterLocker is open, a current test exists and the clash automation
    /// operation exists.
    /// </summary>
    private async void TryRefreshClashView()
    {
      if (this.isActive && this.setCurrentClashesLockers == 0 && ClashTestsManager.Instance.GetCurrentTest() != null && LSingleton<ClashOperation>.Instance.ExistsClashAutomationOperation)
        await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(true);
    }

    public IGestureHandler GetGestureHandler()
    {
      // Created on first call. SetIsActive writes to this handler, so GetGestureHandler must have
      // run before SetIsActive.
      if (this.togglebaleGestureHandler == null)
        this.togglebaleGestureHandler = new ToggleableGestureHandler(this);
      return this.togglebaleGestureHandler;
    }

    public void SetIsActive(bool value)
    {
      this.isActive = value;
      this.view.ListBuilder.IsActive = value;
      this.view.HeadersBuilder.SetIsActive(value);
      this.togglebaleGestureHandler.IsActive = value;
    }

    /// <summary>
    /// If every group shares one expand state it is flipped; any mix collapses all. Examples: open,
    /// open gives collapse; closed, closed gives expand; open, closed gives collapse. With no
    /// groups the value stays true.
    /// </summary>
    private void ExpandCollapseAllGroupButtonClickHandler()
    {
      bool isExpanded = true;
      bool isFirstGroupExpanded = false;
      bool checkIfExpanded = true;
      foreach (ClashBase clash in this.clashes)
      {
        if (clash.IsGroup)
        {
          if (checkIfExpanded)
          {
            checkIfExpanded = false;
            isFirstGroupExpanded = clash.IsExpanded;
            isExpanded = !isFirstGroupExpanded;
          }
          else if (isFirstGroupExpanded != clash.IsExpanded)
          {
            isExpanded = false;
            break;
          }
        }
      }
      foreach (ClashBase clash in this.clashes)
        clash.SetIsExpanded(isExpanded, true);
      this.view.ListBuilder.SetIsDirty();
      this.isMainCheckboxOrSelectionDirty = true;
    }

    public void RunDefaultSorting()
    {
      // OrderBy is a stable sort, so equal items keep their relative order. Clear plus AddRange
      // then writes the result back into the same list object that other components are linked to.
      List<ClashBase> list = this.clashes.OrderBy<ClashBase, ClashBase>(p => p, this.sortComparer.DefaultSortComparer).ToList<ClashBase>();
      this.clashes.Clear();
      this.clashes.AddRange(list);
      foreach (ClashBase clash in this.clashes)
      {
        // Children are sorted inside their groups with the same default comparer; StartSortByName
        // and StartSortByHeader do not sort children.
        if (clash is ClashDetectionGroupDataWrapper detectionGroupDataWrapper)
          detectionGroupDataWrapper.SortChildren(this.sortComparer.DefaultSortComparer);
      }
    }

    /// <summary>
    /// Acts as a toggle: a list already ordered in either direction is reversed, and anything else
    /// is sorted ascending by natural name order. Only top-level entries move.
    /// </summary>
    private void StartSortByName()
    {
      bool isAscOrder;
      if (this.IsCurrentDataOrdered<string>(p => p.Name, NaturalOrderComparer.Instance, out isAscOrder))
      {
        this.clashes.Reverse();
      }
      else
      {
        List<ClashBase> list = this.clashes.OrderBy<ClashBase, string>(p => p.Name, NaturalOrderComparer.Instance).ToList<ClashBase>();
        this.clashes.Clear();
        this.clashes.AddRange(list);
      }
      this.view.ListBuilder.SetIsDirty();
      Statistics.AddStat(StatActionType.ClashDetection_SortResults, new Dictionary<string, string>()
      {
        { "SortBy", "Name" },
        { "Direction", isAscOrder ? "Ascending" : "Descending" }
      });
    }

    /// <summary>
    /// Returns true when all adjacent pairs that are not equal compare in the same direction;
    /// isAscOrder is set from the first such pair. Example: A, B, B, C gives -1, 0, -1, so the
    /// result is true with ascending; A, C, B gives -1 then 1, so false. Empty, single-item or
    /// all-equal lists give true with ascending.
    /// </summary>
    private bool IsCurrentDataOrdered<T>(
      Func<ClashBase, T> GetValue,
      IComparer<T> comparer,
      out bool isAscOrder)
    {
      isAscOrder = true;
      bool isFirstDifference = true;
      bool isOrdered = true;
      for (int index = 0; index < this.clashes.Count - 1; ++index)
      {
        T x = GetValue(this.clashes[index]);
        T y = GetValue(this.clashes[index + 1]);
        int num = comparer.Compare(x, y);
        if (num != 0)
        {
          // Any negative comparer result counts as ascending, so comparers that return values
          // other than -1 are handled too.
          bool isPairAsc = num <= -1;
          if (isFirstDifference)
          {
            isFirstDifference = false;
            isAscOrder = isPairAsc;
          }
          else if (isPairAsc != isAscOrder)
          {
            isOrdered = false;
            break;
          }
        }
      }
      return isOrdered;
    }

    private void StartSortByHeader(ResultsPanelHeaderPresenter header)
    {
      // The comparer's column type must be set before the order check below, because that check
      // compares through the same comparer.
      this.sortComparer.CurrentType = header.Type;
      bool isAscOrder;
      if (this.IsCurrentDataOrdered<ClashBase>(p => p, this.sortComparer, out isAscOrder))
      {
        this.clashes.Reverse();
      }
      else
      {
        List<ClashBase> list = this.clashes.OrderBy<ClashBase, ClashBase>(p => p, this.sortComparer).ToList<ClashBase>();
        this.clashes.Clear();
        this.clashes.AddRange(list);
      }

      // Maps a header type to its statistics caption. Group reports as AutoManual and Clashes as
      // Count; other values log an error and report UnhandledType.
      string ConvertHeaderTypeToStatsCaption(eHeaderType type)
      {
        switch (type)
        {
          case eHeaderType.Group:
                  return "AutoManual";
          case eHeaderType.Viewpoint:
                  return "Viewpoint";
          case eHeaderType.Number:
                  return "Number";
          case eHeaderType.Clashes:
                  return "Count";
          case eHeaderType.Clashing:
                  return "Clashing";
          case eHeaderType.New:
                  return "New";
          case eHeaderType.Status:
                  return "Status";
          case eHeaderType.Stamp:
                  return "Stamp";
          case eHeaderType.Priority:
                  return "Priority";
          case eHeaderType.Level:
                  return "Level";
          case eHeaderType.Grid:
                  return "Grid";
          case eHeaderType.Room:
                  return "Room";
          case eHeaderType.Area:
                  return "Area";
          case eHeaderType.Zone:
                  return "Zone";
          case eHeaderType.Space:
                  return "Space";
          case eHeaderType.ApprovedBy:
                  return "ApprovedBy";
          case eHeaderType.ApprovedAt:
                  return "ApprovedAt";
          case eHeaderType.FoundAt:
                  return "FoundAt";
          case eHeaderType.Assignee:
                  return "Assignee";
          case eHeaderType.Deadline:
                  return "Deadline";
          default:
                  Debug.LogError("Unhandled header type " + type.ToString());
                  return "UnhandledType";
        }
      }

      this.view.ListBuilder.SetIsDirty();
      Statistics.AddStat(StatActionType.ClashDetection_SortResults, new Dictionary<string, string>()
      {
        { "SortBy", ConvertHeaderTypeToStatsCaption(header.Type) },
        { "Direction", isAscOrder ? "Ascending" : "Descending" }
      });
    }

    public void AddedClashHandler(ClashBase clash)
    {
      this.SubscribeForClashEvents(clash);
    }

    /// <summary>
    /// Each lambda captures the clash, so the shared handlers know which row raised the event.
    /// Filter changes need no sender and use a plain method.
    /// </summary>
    private void SubscribeForClashEvents(ClashBase clash)
    {
      clash.OnClicked += (Action) (() => this.Presenter_ClickHandler(clash));
      clash.OnDropdownMenuClicked += (Action) (() => this.Presenter_DropdownMenuClickedHandler(clash));
      clash.OnExpandClicked += (Action) (() => this.Presenter_ExpandClickHandler(clash));
      clash.OnToggleClicked += (Action) (() => this.Presenter_ToggleClickHandler(clash));
      clash.OnIsFilteredChanged += new Action(this.Presenter_IsFilteredChangedHandler);
      clash.OnRightClicked += (Action) (() => this.Presenter_RightClickedHandler(clash));
      clash.OnChangeClashReviewStatusRequested += (Action<eReviewStatus>) (value => this.Presenter_ChangeReviewStatusRequestHandler(clash, value));
      clash.OnChangeSubClashIgnoreStateRequested += (Action<bool>) (value => this.Presenter_ChangeSubClashIgnoreStateRequestedHandler(clash, value));
      clash.OnIssueLinkClicked += (Action) (() => this.Presenter_IssueLinkClickedHandler(clash));
    }

    /// <summary>
    /// Opening a row's dropdown on an unselected row selects it as a click would; on a selected row
    /// the current multi-selection is kept.
    /// </summary>
    private void Presenter_DropdownMenuClickedHandler(ClashBase presenter)
    {
      if (presenter.IsSelected)
        return;
      this.Presenter_ClickHandler(presenter);
    }

    private void Presenter_IssueLinkClickedHandler(ClashBase presenter)
    {
      Marker targetMarker = presenter.TargetMarker;
      if (targetMarker == null)
        return;
      // The issue is found by matching the clash's target marker GUID against the loaded marker
      // components. Nothing happens if the clash has no target marker or no component matches.
      MarkerComponent markerComponent = Singleton<Markers2>.Instance.markers.Find(mrk => mrk.data.GUID == targetMarker.GUID);
      if (markerComponent == null)
        return;
      Singleton<Markers2>.Instance.OpenIssue(markerComponent, new Markers2.ApplyIssueView?(Markers2.ApplyIssueView.ViewByLockAndCameraImmediately()));
    }

    private void Presenter_RightClickedHandler(ClashBase presenter)
    {
      // The viewpoint of the current clash is saved before the selection moves away from it; a
      // right-click on an already selected row keeps the selection and saves nothing.
      if (!presenter.IsSelected)
        ResultPanelController.SaveViewForCurrentClashBySetting();
      if (!presenter.IsSelected)
      {
        this.ClearSelection(false);
        this.ToggleIsSelected(presenter, true, true);
      }
      Action contextMenuRequested = this.OnOpenContextMenuRequested;
      if (contextMenuRequested == null)
        return;
      contextMenuRequested();
    }

    private void Presenter_ToggleClickHandler(ClashBase presenter)
    {
      if (!presenter.IsSelected)
        ResultPanelController.SaveViewForCurrentClashBySetting();
      // Shift gives a range selection that keeps the existing selection, as if ctrl were held.
      // Without shift only this row flips and becomes the new pivot.
      if (InputHelper.IsAnyShiftPressed)
      {
        this.ShiftSelection(presenter, true);
      }
      else
      {
        this.ToggleIsSelected(presenter, true);
        this.pivot = presenter;
      }
    }

    private void Presenter_ChangeSubClashIgnoreStateRequestedHandler(
      ClashBase presenter,
      bool isIgnored)
    {
      this.SetIsIgnoredForSelectedSubClashPresenters(presenter, isIgnored);
    }

    /// <summary>
    /// If some selected rows are hidden, the user first picks all or only visible rows and the work
    /// runs in the dialog callback; otherwise it runs at once over all presenters.
    /// </summary>
    private void SetIsIgnoredForSelectedSubClashPresenters(ClashBase presenter, bool isApproved)
    {
      if (!this.AllSelectedClashesAreVisible)
        ClashHelper.OpenSelectionAllOrOnlyVisibleClashesWindow(state => method(state == ClashHelper.eAllOrOnlyVisibleState.OnlyVisible));
      else
        method(false);

      void method(bool onlyVisible)
      {
        // The 3D view is refreshed at the end of the batch only when the selected-clash color mode
        // is A_B_SOLVED; the camera is not moved.
        bool refreshView = LSingleton<RuntimeClashViewSettingsController>.Instance.SelectedClashColor == ClashHelper.SelectedClashColor.A_B_SOLVED;
        using (new ResultPanelController.ClashSetterLocker(this, false, refreshView))
        {
          if (!presenter.IsSelected)
          {
            this.ClearSelection(false);
            this.ToggleIsSelected(presenter, true, true);
          }
          HashSet<ClashDetectionGroupDataWrapper> detectionGroupDataWrapperSet = new HashSet<ClashDetectionGroupDataWrapper>();
          foreach (ClashBase visibleClash in onlyVisible ? this.GetEnumerationOfAllVisibleClashes() : this.GetEnumerationOfAllClashPresenters())
          {
            // Eligible rows are sub-clashes, or top-level entries whose marker is NotExist or
            // Deleted, meaning entries without a live linked issue.
            bool flag1 = visibleClash.Parent != null || visibleClash.MarkerState == eMarkerState.NotExist || visibleClash.MarkerState == eMarkerState.Deleted;
            if (visibleClash.IsSelected & flag1)
            {
              // Ignoring sets a standalone top-level clash to Approved and marks sub-clashes
              // ignored. Un-ignoring only clears the flag on sub-clashes, leaving top-level
              // clashes and groups unchanged.
              if (isApproved)
              {
                if (visibleClash.Parent == null && !visibleClash.IsGroup)
                  this.SetClashReviewStatusAndRemoveIssueIfExist(visibleClash, eReviewStatus.Approved);
                else if (visibleClash.Parent != null)
                {
                  visibleClash.SetIsIgnored(isApproved);
                  detectionGroupDataWrapperSet.Add(visibleClash.Parent);
                }
              }
              else if (!visibleClash.IsGroup && visibleClash.Parent != null)
              {
                visibleClash.SetIsIgnored(isApproved);
                detectionGroupDataWrapperSet.Add(visibleClash.Parent);
              }
            }
          }
          // The HashSet makes each affected group recalculate its review state once, however many
          // of its children changed.
          foreach (ClashDetectionGroupDataWrapper testGroupData in detectionGroupDataWrapperSet)
            testGroupData.RecalculateReviewState();
          Action recalculateStatsRequested = this.OnRecalculateCurrentTestStatsRequested;
          if (recalculateStatsRequested != null)
            recalculateStatsRequested();
          Action refreshFiltersRequested = this.OnRefreshFiltersRequested;
          if (refreshFiltersRequested != null)
            refreshFiltersRequested();
          // Stats are recalculated and filters refreshed before the current test's changes are
          // flushed, all while the locker still defers the view refresh.
          ClashTestsManager.Instance.CurrentTest_FlushChanges();
        }
      }
    }

    /// <summary>
    /// Does nothing when the clash has a marker in any state other than Deleted or NotExist. A
    /// Deleted marker's link is removed before the new status is set.
    /// </summary>
    private void SetClashReviewStatusAndRemoveIssueIfExist(ClashBase clash, eReviewStatus newStatus)
    {
      if (clash.MarkerState != eMarkerState.Deleted && clash.MarkerState != eMarkerState.NotExist)
        return;
      if (clash.MarkerState == eMarkerState.Deleted)
        clash.RemoveLinkedIssue();
      clash.SetReviewStatus(newStatus);
    }

    private void Presenter_ChangeReviewStatusRequestHandler(ClashBase presenter, eReviewStatus status)
    {
      this.SelectIfNotSelectedAndChangeReviewStatusForSelectedPresenters(presenter, status);
    }

    /// <summary>
    /// Applies a review status to the clicked row, or to the whole selection if the clicked row is
    /// part of it. Eligibility matches the ignore handler: sub-clashes, or top-level entries
    /// without a live marker.
    /// </summary>
    private void SelectIfNotSelectedAndChangeReviewStatusForSelectedPresenters(
      ClashBase presenter,
      eReviewStatus status)
    {
      if (!this.AllSelectedClashesAreVisible)
        ClashHelper.OpenSelectionAllOrOnlyVisibleClashesWindow(state => method(state == ClashHelper.eAllOrOnlyVisibleState.OnlyVisible));
      else
        method(false);

      void method(bool onlyVisible)
      {
        bool refreshView = LSingleton<RuntimeClashViewSettingsController>.Instance.SelectedClashColor == ClashHelper.SelectedClashColor.A_B_SOLVED;
        using (new ResultPanelController.ClashSetterLocker(this, false, refreshView))
        {
          HashSet<ClashDetectionGroupDataWrapper> wrapperSet = new HashSet<ClashDetectionGroupDataWrapper>();
          if (!presenter.IsSelected)
          {
            this.ClearSelection(false);
            this.ToggleIsSelected(presenter, true, true);
          }
          foreach (ClashBase visibleClash in onlyVisible ? this.GetEnumerationOfAllVisibleClashes() : this.GetEnumerationOfAllClashPresenters())
          {
            bool flag1 = visibleClash.Parent != null || visibleClash.MarkerState == eMarkerState.NotExist || visibleClash.MarkerState == eMarkerState.Deleted;
            if (visibleClash.IsSelected & flag1)
            {
              switch (status)
              {
                case eReviewStatus.NotReviewed:
                case eReviewStatus.Reviewed:
                  // For groups, leaving Approved clears the ignore flag on all children before the
                  // group status changes; the group is then queued for review-state recalculation.
                  if (visibleClash.IsGroup)
                  {
                    if (visibleClash.ReviewStatus == eReviewStatus.Approved && visibleClash.Children != null)
                    {
                      foreach (ClashBase child in visibleClash.Children)
                        child.SetIsIgnored(false);
                    }
                    this.SetClashReviewStatusAndRemoveIssueIfExist(visibleClash, status);
                    wrapperSet.Add(visibleClash as ClashDetectionGroupDataWrapper);
                    continue;
                  }
                  // NotReviewed and Reviewed are not applied to sub-clashes directly; their state
                  // follows their group.
                  if (visibleClash.Parent != null)
                    continue;
                  this.SetClashReviewStatusAndRemoveIssueIfExist(visibleClash, status);
                  continue;
                case eReviewStatus.Approved:
                  if (visibleClash.IsGroup)
                  {
                    // Approving a group that was not yet approved marks all its children ignored;
                    // re-approving an approved group leaves the children as they are.
                    if (visibleClash.ReviewStatus != eReviewStatus.Approved && visibleClash.Children != null)
                    {
                      foreach (ClashBase child in visibleClash.Children)
                        child.SetIsIgnored(true);
                    }
                    this.SetClashReviewStatusAndRemoveIssueIfExist(visibleClash, status);
                    wrapperSet.Add(visibleClash as ClashDetectionGroupDataWrapper);
                    continue;
                  }
                  if (visibleClash.Parent == null)
                  {
                    this.SetClashReviewStatusAndRemoveIssueIfExist(visibleClash, status);
                    continue;
                  }
                  // An approved sub-clash becomes ignored, and its parent is queued so the group's
                  // review state is recalculated.
                  if (visibleClash.Parent != null)
                  {
                    visibleClash.SetIsIgnored(true);
                    wrapperSet.Add(visibleClash.Parent);
                    continue;
                  }
                  continue;
                default:
                    continue;
              }
            }
          }
          foreach (ClashDetectionGroupDataWrapper testGroupData in wrapperSet)
            testGroupData.RecalculateReviewState();
          Action recalculateStatsRequested = this.OnRecalculateCurrentTestStatsRequested;
          if (recalculateStatsRequested != null)
            recalculateStatsRequested();
          Action refreshFiltersRequested = this.OnRefreshFiltersRequested;
          if (refreshFiltersRequested != null)
            refreshFiltersRequested();
          ClashTestsManager.Instance.CurrentTest_FlushChanges();
        }
      }
    }

    private void Presenter_ClickHandler(ClashBase presenter)
    {
      this.ClickOnPresenter(presenter);
    }

    private void Presenter_ExpandClickHandler(ClashBase presenter)
    {
      this.SetIsExpanded(presenter, !presenter.IsExpanded, true);
    }

    /// <summary>
    /// Used for user expand and collapse actions; list rebuild and caption refresh are both marked
    /// dirty because visible and hidden counts change.
    /// </summary>
    private void SetIsExpanded(ClashBase group, bool value, bool byUser)
    {
      group.SetIsExpanded(value, byUser);
      this.view.ListBuilder.SetIsDirty();
      this.isMainCheckboxOrSelectionDirty = true;
    }

    private void Presenter_IsFilteredChangedHandler()
    {
      this.view.ListBuilder.SetIsDirty();
      this.isMainCheckboxOrSelectionDirty = true;
    }

    /// <summary>
    /// Only the pivot is reset; selection flags on the clashes are left as they are.
    /// </summary>
    public void Clear()
    {
      this.pivot = null;
    }

    private void RefreshHorizontalScrollSize()
    {
      // Copies the main content width into the horizontal scroll container while keeping its
      // height.
      this.view.HorizontalScrollContainerRT.sizeDelta = new Vector2(this.view.MainContentRT.rect.width, this.view.HorizontalScrollContainerRT.sizeDelta.y);
    }

    /// <summary>
    /// A right-click on the empty body area clears the whole selection and notifies listeners
    /// before the context menu opens.
    /// </summary>
    private void RightClickHandler()
    {
      this.ClearSelection(true);
      Action contextMenuRequested = this.OnOpenContextMenuRequested;
      if (contextMenuRequested == null)
        return;
      contextMenuRequested();
    }

    /// <summary>
    /// Plain click selects only this row; ctrl-click flips it and keeps the rest; shift-click
    /// selects a range from the pivot, keeping the rest only with ctrl. Non-shift clicks make this
    /// row the pivot.
    /// </summary>
    private void ClickOnPresenter(ClashBase presenter)
    {
      if (!presenter.IsSelected)
        ResultPanelController.SaveViewForCurrentClashBySetting();
      bool isAnyControlPressed = InputHelper.IsAnyControlPressed;
      if (InputHelper.IsAnyShiftPressed)
      {
        this.ShiftSelection(presenter, isAnyControlPressed);
      }
      else
      {
        if (!isAnyControlPressed)
          this.ClearSelection(false);
        this.ToggleIsSelected(presenter, true);
        this.pivot = presenter;
      }
    }

    /// <summary>
    /// Without ctrl the selection is cleared first, so toggleValue is then always true. Indexes are
    /// positions in the visible enumeration, and every row from the smaller index to the larger
    /// one, both included, gets toggleValue.
    /// </summary>
    private void ShiftSelection(ClashBase presenter, bool isCtrl)
    {
      if (!isCtrl)
        this.ClearSelection(false);
      int pivotIndex = -1;
      int targetIndex = -1;
      // Only the smaller and larger of the two returned indexes are used, so which out variable
      // holds which index does not change the range.
      this.FoundPivotAndTargetIndex(presenter, out targetIndex, out pivotIndex);
      // If the pivot is null or not visible its index is -1, so the range starts at the first
      // visible row. Example: pivot at 5 and target at 2 touch rows 2, 3, 4 and 5, after which the
      // index becomes 6 and the loop stops.
      int fromIndex = Mathf.Min(pivotIndex, targetIndex);
      int toIndex = Mathf.Max(pivotIndex, targetIndex);
      IEnumerable<ClashBase> enumerationOfAllVisibleClashes = this.GetEnumerationOfAllVisibleClashes();
      int index = 0;
      bool toggleValue = !presenter.IsSelected;
      foreach (ClashBase clash in enumerationOfAllVisibleClashes)
      {
        if (fromIndex <= index)
          this.ToggleIsSelected(clash, false, toggleValue);
        ++index;
        if (index > toIndex)
          break;
      }
      this.FireSelectionChangeHandler();
    }

    /// <summary>
    /// Scans visible rows by reference and stops once both positions are known, or once the target
    /// is found while there is no pivot. Either output stays -1 if its row is not visible.
    /// </summary>
    private void FoundPivotAndTargetIndex(
      ClashBase target,
      out int pivotIndex,
      out int targetIndex)
    {
      pivotIndex = -1;
      targetIndex = -1;
      int visiblePosition = 0;
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
      {
        if ((object) visibleClash == (object) target)
          targetIndex = visiblePosition;
        if ((object) visibleClash == (object) this.pivot)
          pivotIndex = visiblePosition;
        ++visiblePosition;
        if (targetIndex >= 0)
        {
          if (pivotIndex >= 0)
            break;
          if (this.pivot == null)
            break;
        }
      }
    }

    /// <summary>
    /// Yields each top-level entry followed by its children, one level deep, whatever their filter
    /// or expansion state.
    /// </summary>
    private IEnumerable<ClashBase> GetEnumerationOfAllClashPresenters()
    {
      foreach (ClashBase clash in this.clashes)
      {
        yield return clash;
        if (clash.Children != null)
        {
          foreach (ClashBase child in clash.Children)
            yield return child;
        }
      }
    }

    /// <summary>
    /// Yields rows in the same sequence as the position sums in ScrollToClashCrt and the range
    /// selection use. Filtered entries and their children are skipped, and children appear only
    /// under expanded groups and only when unfiltered.
    /// </summary>
    private IEnumerable<ClashBase> GetEnumerationOfAllVisibleClashes()
    {
      foreach (ClashBase clash in this.clashes)
      {
        if (!clash.IsFiltered)
        {
          yield return clash;
          if (clash.IsExpanded && clash.Children != null)
          {
            foreach (ClashBase child in clash.Children)
            {
              if (!child.IsFiltered)
                yield return child;
            }
          }
        }
      }
    }

    public void SetMainCheckboxOrSelectionDirty()
    {
      this.isMainCheckboxOrSelectionDirty = true;
    }

    /// <summary>
    /// Clears selection on every presenter, hidden ones included; listeners are notified only when
    /// refreshSelection is true.
    /// </summary>
    public void ClearSelection(bool refreshSelection)
    {
      foreach (ClashBase clashPresenter in this.GetEnumerationOfAllClashPresenters())
        clashPresenter.SetIsSelected(false);
      if (!refreshSelection)
        return;
      this.FireSelectionChangeHandler();
    }

    public void SelectPresenterAndChangePivot(ClashBase clash, bool refreshSelection)
    {
      this.ToggleIsSelected(clash, refreshSelection, true);
      this.pivot = clash;
    }

    public void ToggleIsSelected(ClashBase clash, bool refreshSelection)
    {
      this.ToggleIsSelected(clash, refreshSelection, !clash.IsSelected);
    }

    public void ToggleIsSelected(ClashBase clash, bool refreshSelection, bool value)
    {
      clash.SetIsSelected(value);
      if (!refreshSelection)
        return;
      this.FireSelectionChangeHandler();
    }

    /// <summary>
    /// Opens a locker that requests a view refresh with camera movement. Alone it refreshes when
    /// disposed; inside an outer locker the refresh is deferred until that locker closes. The early
    /// return still disposes the locker.
    /// </summary>
    public void FireSelectionChangeHandler()
    {
      using (new ResultPanelController.ClashSetterLocker(this, true, true))
      {
        this.isMainCheckboxOrSelectionDirty = true;
        Action selectionChanged = this.OnSelectionChanged;
        if (selectionChanged == null)
          return;
        selectionChanged();
      }
    }

    private async void TryRefreshViewByClashesLocker()
    {
      // Runs the deferred view refresh only at depth zero and only if some locker in the finished
      // batch asked for it.
      if (this.setCurrentClashesLockers == 0 && this.clashesLockerRefreshView)
        await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(this.clashesLockerMoveCamera);
    }

    public static void SaveViewForCurrentClashBySetting()
    {
      // Saves only when the auto-save setting allows it, the camera is not in a fly animation and
      // a last calculated clash exists.
      if (!LSingleton<RuntimeClashViewSettingsController>.Instance.AutoSaveViewpointAndTestEditable() || Singleton<AdvancedCamera>.Instance.IsFlyCoroutineRunning || !ClashHelper.lastCalculated.HasValue)
        return;
      ClashHelper.TrySaveCameraAndBoxForCurrentClash(true, ClashHelper.lastCalculated);
    }

    private void SelectAllVisibleRequestHandler()
    {
      // Affects visible rows only; selection on hidden rows stays as it was.
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
        visibleClash.SetIsSelected(true);
      this.FireSelectionChangeHandler();
    }

    private void UnselectAllVisibleRequestHandler()
    {
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
        visibleClash.SetIsSelected(false);
      this.FireSelectionChangeHandler();
    }

    /// <summary>
    /// Counts visible and selected rows and stops early once they differ after a selected row,
    /// since by then the state is known to be partial. Example: selected, unselected, selected
    /// stops at 3 visible and 2 selected, giving SomeSelecte. No rows or no selection gives
    /// NoneSelected.
    /// </summary>
    private void RefreshMainSelectionToggleState()
    {
      int visibleCount = 0;
      int selectedCount = 0;
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
      {
        ++visibleCount;
        if (visibleClash.IsSelected)
        {
          ++selectedCount;
          if (visibleCount != selectedCount)
            break;
        }
      }
      MainHeader.eToggleState newState = MainHeader.eToggleState.NoneSelected;
      if (visibleCount > 0 && selectedCount > 0)
        newState = selectedCount != visibleCount ? MainHeader.eToggleState.SomeSelecte : MainHeader.eToggleState.AllSelected;
      this.view.HeadersBuilder.SetMainSelectionToggleState(newState);
    }

    private void RefreshMainToggleStateAndSelectionCaption()
    {
      this.RefreshSelectionCaption();
      this.RefreshMainSelectionToggleState();
    }

    /// <summary>
    /// Recounts selected rows split into visible and hidden, plus totals of visible top-level
    /// entries and sub-clashes, then shows the selection lines only when their counts are above
    /// zero.
    /// </summary>
    private void RefreshSelectionCaption()
    {
      this.selectedVisibleClashes = 0;
      this.selectedVisibleSubClashes = 0;
      this.selectedInvisibleClashes = 0;
      this.selectedInvisibleSubClashes = 0;
      int clashes = 0;
      int subClashes = 0;
      foreach (ClashBase clash in this.clashes)
      {
        if (!clash.IsFiltered)
          ++clashes;
        if (clash.IsSelected)
        {
          if (clash.IsFiltered)
            ++this.selectedInvisibleClashes;
          else
            ++this.selectedVisibleClashes;
        }
        // Sub-clash counts come from the static helper, which counts a selected child as hidden
        // when its parent is filtered or collapsed or the child itself is filtered.
        ResultPanelController.GetStatsForClash(clash, ref this.selectedVisibleSubClashes, ref this.selectedInvisibleSubClashes, ref subClashes);
      }
      StringBuilder sb = new StringBuilder();
      // Builds the count text in a shared StringBuilder. Without showAll, zero parts and the
      // separator are left out. Example: 3 clashes and 0 sub-clashes give only the clash part;
      // showAll always shows both with the separator.
      string GetCountCaption(int clashes, int subClashes, bool showAll)
      {
        sb.Clear();
        if (showAll || clashes > 0)
          sb.AppendFormat(clashes == 1 ? UserText.ClashDetection_ResultPanel_XClashFormat : UserText.ClashDetection_ResultPanel_XClashesFormat, clashes);
        if (showAll || clashes > 0 && subClashes > 0)
          sb.Append(" | ");
        if (showAll || subClashes > 0)
          sb.AppendFormat(subClashes == 1 ? UserText.ClashDetection_ResultPanel_XSubClashFormat : UserText.ClashDetection_ResultPanel_XSubClashesFormat, subClashes);
        return sb.ToString();
      }
      if (this.selectedVisibleClashes + this.selectedVisibleSubClashes > 0)
      {
        this.view.VisibleSelectionTextObject.SetActive(true);
        this.view.VisibleSelectionCaption.text = GetCountCaption(this.selectedVisibleClashes, this.selectedVisibleSubClashes, false);
      }
      else
        this.view.VisibleSelectionTextObject.SetActive(false);
      if (this.selectedInvisibleClashes + this.selectedInvisibleSubClashes > 0)
      {
        this.view.InvisibleSelectionTextObject.SetActive(true);
        this.view.InvisibleSelectionCaption.text = GetCountCaption(this.selectedInvisibleClashes, this.selectedInvisibleSubClashes, false);
      }
      else
        this.view.InvisibleSelectionTextObject.SetActive(false);
      // The caption reads as viewing while a filter is applied and as total otherwise, based on
      // the flag set by the filter handlers.
      this.view.TotalCaption.text = this.hasAnyFilterEnabled ? UserText.ClashDetection_ResultPanel_Viewing : UserText.ClashDetection_ResultPanel_Total;
      this.view.TotalElementsCaption.text = GetCountCaption(clashes, subClashes, true);
    }

    /// <summary>
    /// Casts the integers 0 to 19 to eHeaderType, so the list holds one entry per value in that
    /// range, ordered by each type's stored position.
    /// </summary>
    private void LoadHeaders()
    {
      List<eHeaderType> headers = new List<eHeaderType>();
      int headersCount = 20;
      for (int index = 0; index < headersCount; ++index)
        headers.Add((eHeaderType) index);
      headers.Sort((a, b) => HeadersBuilderHelper.GetPosition(a).CompareTo(HeadersBuilderHelper.GetPosition(b)));
      this.RefreshHeaderPresenters(headers);
    }

    private void RefreshHeaderPresenters(List<eHeaderType> headers)
    {
      // Old presenters are released before the list is emptied, and the list object is reused so
      // linked holders keep the same reference.
      this.headersPresenters.ForEach(h => h.Release());
      this.headersPresenters.Clear();
      foreach (eHeaderType headerType in headers)
      {
        HeaderData<eHeaderType> data = HeadersBuilderHelper.GetData(headerType);
        ResultsPanelHeaderPresenter panelHeaderPresenter = this.SpawnHeaderPresenter(data);
        this.headersPresenters.Add(panelHeaderPresenter);
      }
      this.view.HeadersBuilder.RebuildHeaders();
    }

    private ResultsPanelHeaderPresenter SpawnHeaderPresenter(HeaderData<eHeaderType> data)
    {
      ResultsPanelHeaderPresenter presenter = new ResultsPanelHeaderPresenter(data, data.Type, this.view.HeadersBuilder.HeaderPrefab);
      // The lambda captures this presenter, so a sort click sorts by that column's type.
      presenter.OnSortButtonClicked += (Action) (() => this.StartSortByHeader(presenter));
      return presenter;
    }

    private void HeadersBuilder_MainHeaderWidthChangeHandler()
    {
      this.view.MainScrollLayoutElement.minWidth = this.view.HeadersBuilder.MainHeaderWidth;
    }

    private void HeadBuilder_AddColumnWidthChangeHandler()
    {
      // Only the width of the additional-columns content changes. Visible rows refresh their
      // column views, while hidden rows are not refreshed here.
      this.view.ScrollRect.content.sizeDelta = new Vector2(this.view.HeadersBuilder.AddHeaderContentWidth, this.view.ScrollRect.content.sizeDelta.y);
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
        visibleClash.RefreshAddColumnView();
    }

    private void HeaderBuilder_HeaderIsEnableChangeHandler()
    {
      // Enabled flags are copied from HeadersBuilderHelper data for each header; headers are then
      // rebuilt, and columns on every presenter, hidden ones included.
      foreach (ResultsPanelHeaderPresenter headersPresenter in this.headersPresenters)
        headersPresenter.IsEnabled = HeadersBuilderHelper.GetData(headersPresenter.Type).IsEnabled;
      this.view.HeadersBuilder.RebuildHeaders();
      foreach (ClashBase clashPresenter in this.GetEnumerationOfAllClashPresenters())
        clashPresenter.RebuildColumns();
    }

    private void HeaderBuilder_ChangeColumnOrderHandler()
    {
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
        visibleClash.RefreshAddColumnView();
      this.view.ListBuilder.SetIsDirty();
    }

    private void TryToSaveHeadersData()
    {
      HeadersBuilderHelper.SaveData(this.headersPresenters);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
      return false;
    }

    public bool Click(Vector2 mouse)
    {
      return false;
    }

    public bool DoubleClick(Vector2 mouse)
    {
      return false;
    }

    public bool Press(Vector2 mouse)
    {
      // The view-settings panel gets the first chance at the gesture while it is visible;
      // otherwise the headers builder decides.
      return this.HandledGestureByRuntimeViewSettings(g => g.Hover(mouse)) || this.view.HeadersBuilder.Press(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
      if (this.HandledGestureByRuntimeViewSettings(g => g.Hover(mouse)))
        return true;
      // Body hover shows a drag cursor and border hover a horizontal resize cursor. Any consumer
      // value other than zero counts as handled.
      eHeaderGestureConsumer headerGestureConsumer = this.view.HeadersBuilder.GetHoverConsumer(mouse);
      switch (headerGestureConsumer)
      {
        case eHeaderGestureConsumer.HeaderBody:
          CursorManager.SetCursor(CursorManager.CURSOR.eDRAG);
          break;
        case eHeaderGestureConsumer.HeaderBorder:
          CursorManager.SetCursor(CursorManager.CURSOR.eDRAG_HORIZONTAL);
          break;
      }
      return headerGestureConsumer != 0;
    }

    /// <summary>
    /// Priority order: view-settings panel, then column headers, then row drag-and-drop. The
    /// accepted handler is stored for Drag and FinishDrag; if none accepts, false is returned and
    /// the stored handler becomes null.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
      if (this.HandledGestureByRuntimeViewSettings(g => g.DragStart(mouseFrom, delta)))
        return true;
      IDragHandler idragHandler = null;
      if (this.view.HeadersBuilder.ConsumeDragStart(mouseFrom))
        idragHandler = this.view.HeadersBuilder;
      if (idragHandler == null && this.dragNDropComponent.DragStart(mouseFrom))
      {
        idragHandler = this.dragNDropComponent;
        // When a row drag starts, both scroll rects receive an end-drag event so they stop
        // following the pointer while rows are being dragged.
        this.SendEndDragToScrolls();
      }
      this.lastDragHandler = idragHandler;
      return idragHandler != null;
    }

    private void SendEndDragToScrolls()
    {
      // A synthetic left-button pointer event for the current EventSystem, used only to end drags
      // on the two scroll rects.
      PointerEventData eventData = new PointerEventData(EventSystem.current);
      eventData.button = PointerEventData.InputButton.Left;
      this.view.ScrollRect.OnEndDrag(eventData);
      this.view.MainScrollRect.OnEndDrag(eventData);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
      if (this.lastDragHandler == null)
        return;
      this.lastDragHandler.DragHandle(mouseFrom);
    }

    public void FinishDrag()
    {
      if (this.lastDragHandler == null)
        return;
      this.lastDragHandler.DragFinishHandle();
    }

    public bool Wheel(Vector2 center, float value)
    {
      return false;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
      return false;
    }

    public void PressUp()
    {
      this.view.HeadersBuilder.PressUp();
    }

    public bool RightClick(Vector2 mouse)
    {
      return false;
    }

    private bool HandledGestureByRuntimeViewSettings(Func<IGestureHandler, bool> action)
    {
      // Returns false while the view-settings panel is hidden or no action is given, so the
      // gesture falls through to this panel's own handling.
      if (!this.IsEnabledViewSettings() || action == null)
        return false;
      return action(LSingleton<RuntimeClashViewSettingsController>.Instance.GetGestureHandler());
    }

    private void InitHotkeys()
    {
      // Left and right arrows and Ctrl+A go through the trigger list; up and down arrows go
      // through the separate vertical-arrow consumer.
      this.triggers.Add(new TriggerData("Right Arrow", new Action(this.KeyRightArrowHandler), new HotKeyConfig[] { new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.Default, Array.Empty<KeyCode>()) }));
      this.triggers.Add(new TriggerData("Left Arrow", new Action(this.KeyLeftArrowHandler), new HotKeyConfig[] { new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.Default, Array.Empty<KeyCode>()) }));
      this.triggers.Add(new TriggerData("Select all", new Action(this.SelectAll), new HotKeyConfig[] { new HotKeyConfig(KeyCode.A, HotkeyOptions.Default, new KeyCode[] { KeyCode.LeftControl }) }));
      this.verticalArrowsConsumer.HandleArrow += new Action<bool, IReusableData>(this.VerticalArrowHandled);
    }

    /// <summary>
    /// Clears selection on all rows, hidden ones included, then selects the visible ones and
    /// notifies once at the end.
    /// </summary>
    private void SelectAll()
    {
      this.ClearSelection(false);
      foreach (ClashBase visibleClash in this.GetEnumerationOfAllVisibleClashes())
        this.ToggleIsSelected(visibleClash, false, true);
      this.FireSelectionChangeHandler();
    }

    /// <summary>
    /// Right arrow only expands a collapsed group that is the pivot, then scrolls to it in the same
    /// frame.
    /// </summary>
    private void KeyRightArrowHandler()
    {
      if (this.clashes.Count <= 0 || this.pivot == null || !this.pivot.IsGroup || this.pivot.IsExpanded)
        return;
      this.SetIsExpanded(this.pivot, true, true);
      this.ScrollToClash(this.pivot, true);
    }

    /// <summary>
    /// On an expanded group, left arrow collapses it; on a sub-clash, selection and pivot move to
    /// its parent. A collapsed group or a top-level clash is left alone.
    /// </summary>
    private void KeyLeftArrowHandler()
    {
      if (this.clashes.Count <= 0 || this.pivot == null)
        return;
      if (this.pivot.IsGroup)
      {
        if (!this.pivot.IsExpanded)
          return;
        this.SetIsExpanded(this.pivot, false, true);
        this.ScrollToClash(this.pivot, true);
      }
      else
      {
        if (this.pivot.Parent == null)
          return;
        this.ClearSelection(false);
        this.ToggleIsSelected(this.pivot.Parent, true, true);
        this.pivot = this.pivot.Parent;
        this.ScrollToClash(this.pivot, true);
      }
    }

    /// <summary>
    /// Moves the single selection one visible row up or down from the pivot. Example: visible A, B,
    /// C with pivot B gives C for down and A for up. At either end the pivot stays, and with no
    /// pivot, or a pivot that is not visible, the first visible row is chosen.
    /// </summary>
    private void VerticalArrowHandled(bool isDown, IReusableData inputData)
    {
      if (this.clashes == null || this.clashes.Count <= 0)
        return;
      bool pivotFound = false;
      IEnumerable<ClashBase> enumerationOfAllVisibleClashes = this.GetEnumerationOfAllVisibleClashes();
      bool takeNext = this.pivot == null;
      ClashBase previous = null;
      ClashBase newPivot = null;
      foreach (ClashBase clash in enumerationOfAllVisibleClashes)
      {
        if (takeNext)
        {
          newPivot = clash;
          break;
        }
        if ((object) clash == (object) this.pivot)
        {
          pivotFound = true;
          if (isDown)
          {
            takeNext = true;
          }
          else
          {
            newPivot = previous;
            break;
          }
        }
        previous = clash;
      }
      if (pivotFound && newPivot == null)
        newPivot = this.pivot;
      if (!pivotFound && newPivot == null)
      {
        // The lazy enumeration is run a second time here just to take its first visible row.
        foreach (ClashBase clash in enumerationOfAllVisibleClashes)
        {
          newPivot = clash;
          break;
        }
      }
      if (newPivot == null)
        return;
      this.ClearSelection(false);
      this.ToggleIsSelected(newPivot, true, true);
      this.pivot = newPivot;
      this.ScrollToClash(newPivot, true);
    }

    public void Consume(IReusableData inputData)
    {
      // The settings panel gets input while it is active; vertical arrows are skipped while an
      // input field has focus, and the hotkey triggers are processed in every case.
      if (this.view.ClashSettingsPanel.IsActive)
        this.view.ClashSettingsPanel.Consume(inputData);
      if (!inputData.anyInputFocused)
        this.verticalArrowsConsumer.Consume(inputData);
      Strategy.Consume(inputData, this.triggers);
    }

    public void Fill(Input2Log log)
    {
    }

    /// <summary>
    /// Handles a row drop. If some selected rows are hidden, the user picks all or only visible
    /// first, and the only-visible choice removes invisible rows from the dragged list.
    /// </summary>
    private void PresentersDroppedHandler(List<ClashBase> dragged, ClashBase target)
    {
      if (!this.AllSelectedClashesAreVisible)
        ClashHelper.OpenSelectionAllOrOnlyVisibleClashesWindow(state => method(state == ClashHelper.eAllOrOnlyVisibleState.OnlyVisible));
      else
        method(false);

      void method(bool onlyVisible)
      {
        if (onlyVisible)
          dragged.RemoveAll(c => !c.IsVisible);
        if (dragged.Count == 0)
          return;
        bool movedIntoGroup = false;
        int index = 0;
        ClashDetectionGroupDataWrapper testGroupData = null;
        // Target resolution: a group target inserts at its start; a sub-clash target inserts into
        // its parent before it; a top-level target inserts into the root before it; a null target
        // appends to the root.
        if (target != null)
        {
          if (target.IsGroup)
            testGroupData = target as ClashDetectionGroupDataWrapper;
          else if (target.Parent != null)
          {
            testGroupData = target.Parent;
            index = this.GetDropIndex(target.Parent.Children, target);
          }
          else if (target.Parent == null)
            index = this.GetDropIndex(this.clashes, target);
        }
        // GetDropIndex returns -1 when the target is not found, and clamping turns that into 0.
        index = Mathf.Max(0, index);
        // A target group with a linked issue rejects the whole drop. Individual dragged rows with
        // a linked issue, their own or their parent's, are skipped below.
        if (testGroupData != null && this.HasLinkedIssue(testGroupData))
          return;
        HashSet<ClashDetectionGroupDataWrapper> detectionGroupDataWrapperSet = new HashSet<ClashDetectionGroupDataWrapper>();
        if (testGroupData != null)
          detectionGroupDataWrapperSet.Add(testGroupData);
        foreach (ClashBase clashBase in dragged)
        {
          if (!this.HasLinkedIssue(clashBase))
          {
            if (clashBase.Parent != null)
              detectionGroupDataWrapperSet.Add(clashBase.Parent);
            if (testGroupData != null)
            {
              // Rows already in the target group are neither moved nor reordered.
              if (clashBase.Parent != testGroupData)
              {
                this.RemoveFromPreviousHolder(clashBase);
                this.MoveClashTestIntoTheGroup(clashBase, testGroupData, index);
                movedIntoGroup = true;
              }
            }
            else
              this.MoveClashToRoot(clashBase, target == null, index);
          }
        }
        // A group that received rows becomes a manual group. Every source and target group is then
        // told its children changed, once each through the HashSet.
        if (movedIntoGroup && testGroupData != null)
          testGroupData.SetGroupAsManual();
        foreach (ClashDetectionGroupDataWrapper changedGroup in detectionGroupDataWrapperSet)
          changedGroup.ChildrenChangedHandler();
        this.FireSelectionChangeHandler();
        Action recalculateStatsRequested = this.OnRecalculateCurrentTestStatsRequested;
        if (recalculateStatsRequested != null)
          recalculateStatsRequested();
        ClashTestsManager.Instance.CurrentTest_FlushChanges();
      }
    }

    /// <summary>
    /// Detaches the clash from its current parent or from the root list, re-parents it and inserts
    /// it at insertPosition, appending when that is negative or not below the child count. The
    /// ignore flag then follows the group's Approved status.
    /// </summary>
    public void MoveClashTestIntoTheGroup(ClashBase clash, ClashBase group, int insertPosition)
    {
      if (!group.IsGroup)
      {
        Debug.LogError("Trying move the clash into the another clash");
      }
      else
      {
        if (clash.Parent != null)
          clash.Parent.RemoveChild(clash);
        else
          this.clashes.Remove(clash);
        clash.Release();
        if (group is ClashDetectionGroupDataWrapper testGroupData)
        {
          clash.SetParent(testGroupData);
          clash.Release();
          // With a null Children list the lifted comparison is false, so a non-negative position
          // goes to InsertChild.
          if (insertPosition < 0 || insertPosition >= group.Children?.Count)
            testGroupData.AddChild(clash, true);
          else
            testGroupData.InsertChild(insertPosition, clash, true);
          if (group.ReviewStatus == eReviewStatus.Approved)
            clash.SetIsIgnored(true);
          else
            clash.SetIsIgnored(false);
        }
        else
          Debug.LogError("Trying drop to not-group clash!");
        this.view.ListBuilder.SetIsDirty();
      }
    }

    private void RemoveFromPreviousHolder(ClashBase clash)
    {
      if (clash.Parent != null)
        this.SetCurrentParentToNull(clash);
      else
        this.clashes.Remove(clash);
    }

    /// <summary>
    /// Counts only unselected rows before the target, so the index holds once the selected, dragged
    /// rows leave the list. Example: A selected, B, C selected, D with target D gives 1, and after
    /// removing A and C the list B, D receives the insert before D. Returns -1 if the target is
    /// missing.
    /// </summary>
    private int GetDropIndex(List<ClashBase> list, ClashBase target)
    {
      int dropIndex = 0;
      for (int index = 0; index < list.Count; ++index)
      {
        if ((object) list[index] == (object) target)
          return dropIndex;
        if (!list[index].IsSelected)
          ++dropIndex;
      }
      return -1;
    }

    /// <summary>
    /// Sub-clashes defer to their parent; groups and top-level clashes count as linked for any
    /// marker state other than NotExist, Deleted included. A null target counts as not linked.
    /// </summary>
    private bool HasLinkedIssue(IClashData target)
    {
      if (target == null)
        return false;
      return !target.IsGroup && target.Parent != null ? this.HasLinkedIssue(target.Parent) : target.MarkerState != eMarkerState.NotExist;
    }

    private void SetCurrentParentToNull(ClashBase clash)
    {
      if (clash.Parent == null)
        return;
      clash.Parent.RemoveChild(clash);
      clash.SetParent(null);
      clash.Release();
    }

    public void MoveClashToRoot(ClashBase clash, bool add, int insertIndex = -1)
    {
      // The parent is checked before RemoveFromPreviousHolder clears it, so a sub-clash promoted
      // to the root has its review status reset to NotReviewed.
      if (clash.Parent != null)
        clash.SetReviewStatus(eReviewStatus.NotReviewed);
      this.RemoveFromPreviousHolder(clash);
      // add appends to the root; otherwise insertIndex must be a valid index into the root list.
      if (add)
        this.clashes.Add(clash);
      else
        this.clashes.Insert(insertIndex, clash);
      this.view.ListBuilder.SetIsDirty();
    }

    private void SelectClashRequestHandler(ClashBase clash)
    {
      this.ClearSelection(false);
      this.ToggleIsSelected(clash, true, true);
    }

    private void InitLevelList()
    {
      this.sortComparer.SetLevelOrderDict(this.level2Index);
    }

    /// <summary>
    /// Runs on visual model changes. Sort order and each top-level clash's level list are refreshed
    /// only when BuildLevelDict reports a rebuilt dictionary.
    /// </summary>
    public void RefreshLevelList()
    {
      if (!this.BuildLevelDict())
        return;
      this.sortComparer.SetLevelOrderDict(this.level2Index);
      foreach (ClashBase clash in this.clashes)
        clash.RefreshLevelsList();
    }

    /// <summary>
    /// The level link comes from the current test's revision customization, or else from the visual
    /// tab model when that link is valid and non-empty. The dictionary is rebuilt only for a valid
    /// link that differs from lastLevelLinkIdNamed and has an entry in the scene's level map.
    /// </summary>
    private bool BuildLevelDict()
    {
      if (SceneBuilder.Instance == null)
        return false;
      ClashesAPI.ClashesTestLevelModel? clashesLevelModel = ClashesAPI.Instance?.currentTest?.Revision?.Customization?.LevelModel;
      LevelModel? nullable = VisualTabModelImpl.Instance?.Level;
      EntityIdNamed lbp = EntityIdNamed.Empty;
      if (clashesLevelModel.HasValue && clashesLevelModel.Value.LinkIdNamed.HasValue)
        lbp = clashesLevelModel.Value.LinkIdNamed.Value;
      else if (nullable.HasValue && nullable.Value.LinkIdNamed.EntityId.IsValid && !nullable.Value.LinkIdNamed.EntityId.IsEmpty)
        lbp = nullable.Value.LinkIdNamed;
      if (lbp.EntityId.IsValid && !lbp.EntityId.IsEmpty && !lbp.Equals(this.lastLevelLinkIdNamed))
      {
        this.level2Index.Clear();
        IReadOnlyList<SceneBuilder.LevelMem> source;
        if (SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(lbp.EntityId, out source))
        {
          SceneBuilder.LevelMem[] orderedLevelsList = DBScenesManager.FormOrderedLevelsList(source);
          for (int index = 0; index < orderedLevelsList.Length; ++index)
          {
            if (orderedLevelsList[index].name != null)
              this.level2Index[orderedLevelsList[index].name] = orderedLevelsList.Length - index;
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Adds one group's child counts to the caller's running totals. allVisible counts children
    /// that are unfiltered under an unfiltered parent, even when the group is collapsed.
    /// </summary>
    internal static void GetStatsForClash(
      ClashBase presenter,
      ref int selectedVisible,
      ref int selectedInvisible,
      ref int allVisible)
    {
      if (presenter.Children == null)
        return;
      foreach (ClashBase child in presenter.Children)
      {
        if (child.IsSelected)
        {
          if (presenter.IsFiltered || !presenter.IsExpanded || child.IsFiltered)
            ++selectedInvisible;
          else
            ++selectedVisible;
        }
        if (!presenter.IsFiltered && !child.IsFiltered)
          ++allVisible;
      }
    }

    /// <summary>
    /// Shared by row presenters: the prefabs, the live header list, the status dropdown and the
    /// live level weight map.
    /// </summary>
    public struct ClashContext
    {
      public MainRowElement MainRowPrefab;
      public RowElement RowPrefab;
      public List<ResultsPanelHeaderPresenter> Headers;
      public AppProfiler.Dropdown ClashStatusDropdown;
      public Dictionary<string, int> Level2Index;
    }

    /// <summary>
    /// Batches selection and review edits: each instance raises the panel's lock depth, and the
    /// refresh flags are ORed. Example: an outer locker (false, false) plus a nested
    /// FireSelectionChangeHandler give depth 2 with both flags true; the inner dispose leaves depth
    /// 1 without refreshing, and the outer dispose refreshes with camera movement.
    /// </summary>
    private class ClashSetterLocker : IDisposable
    {
      private ResultPanelController panel;

      public ClashSetterLocker(
        ResultPanelController panel,
        bool moveCamera,
        bool refreshView = true)
      {
        // The first locker of a batch clears flags left from the previous batch, so earlier
        // requests do not carry over.
        if (panel.setCurrentClashesLockers == 0)
        {
          panel.clashesLockerMoveCamera = false;
          panel.clashesLockerRefreshView = false;
        }
        this.panel = panel;
        ++panel.setCurrentClashesLockers;
        panel.clashesLockerMoveCamera |= moveCamera;
        panel.clashesLockerRefreshView |= refreshView;
      }

      public void Dispose()
      {
        // Each dispose lowers the depth and tries the refresh, which runs only once the depth is
        // zero.
        --this.panel.setCurrentClashesLockers;
        this.panel.TryRefreshViewByClashesLocker();
      }
    }
  }
}
