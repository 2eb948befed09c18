/*
 * Runs the 2D sheet mode in which stamp issues are drawn as markups over the sheet and one of them
 * can be selected by clicking. The constructor takes OpenData, shows the stamp UI, selects the
 * requested issue, opens the chat or info panel, and subscribes to sheet, marker and button
 * events. Close undoes all of this and has to be called to drop those subscriptions. The wanted
 * selection is kept in issueThatShouldBeSelected and in a forced GUID that keeps it drawn even
 * when the stamp filters would hide it. Refresh redraws markups and matches the markers list's
 * selection against the markup manager and the right panel. Buttons mostly raise public events,
 * and hotkeys go through a queue holding the right panel.
 */
using markup;
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class SelectStampMode : EmptyGestureHandler, IStampMode2D, input2.IConsumer
{
  public class OpenData
  {
    public SheetFullscreenLogic.SharedData shared { get; private set; }
    public ISheetStampSelectUI stampsUI { get; private set; }

    public MarkerComponent stampIssueToSelect;
    public IAttachId attachIdToFocus;
    public ChatMessageController.Data? inputData;

    public bool openChat;
    public bool openInfo;

    public OpenData(SheetFullscreenLogic.SharedData shared, ISheetStampSelectUI stampsUI)
    {
      this.shared = shared;
      this.stampsUI = stampsUI;
    }
  }

  public bool IsOfflineCanBeVisible => true;

  /// <summary>
  /// This is the issue the mode wants selected. RefreshSelectedIssue highlights it only when it is
  /// the same object as the markers list's selected stamp on this sheet.
  /// </summary>
  private MarkerComponent issueThatShouldBeSelected;
  private SheetFullscreenLogic.SharedData shared;
  private HoverBuffer hoverBuffer;
  private ISheetStampSelectUI stampsUI;
  private StampsMarkupShapeDrawer5 markupsManager;
  private StampModeRightPanel rightPanel;
  /// <summary>
  /// This GUID is let through the stamp predicate in RefreshMarkups even when the filters would
  /// exclude it. SelectIssue sets it, and selecting null clears it.
  /// </summary>
  private Guid? forcePassFilterIssue;
  private input2.tools.ConsumersQueueAll queue;

  /// <summary>
  /// This flag is true only inside SelectIssue, so refreshes triggered by its MarkerClicked call
  /// skip the selection step; SelectIssue then runs a single Refresh of its own.
  /// </summary>
  private bool blockRefreshSelectedIssue;

  /// <summary>
  /// Returns null when there is no sheet, no selection, or when the selection is not a stamp
  /// created on the current sheet's UUID.
  /// </summary>
  private MarkerComponent GetSelectedStampIssueOnCurrentSheet()
  {
    if (sheetDocument != null)
    {
      var issue = markersList.selectedIssue;
      if (issue != null &&
          StampsHelper.IsStamp(issue.selectedData) &&
          MarkersHelper.IsMarkerCreatedOnSheet(issue.selectedData, sheetDocument.UUID))
      {
        return issue;
      }
    }
    return null;
  }

  /// <summary>
  /// Every event starts with an empty delegate, so the click handlers can call Invoke without a
  /// null check.
  /// </summary>
  public event Action OnManage = () => { };
  public event Action OnCreateStampTemplate = () => { };
  public event Action OnClose = () => { };
  public event Action OnNext = () => { };
  public event Action OnPrev = () => { };
  public event Action OnBack = () => { };
  public event Action OnForward = () => { };
  public event Action OnGallery = () => { };
  public event Action<MarkerComponent> OnEditMarkup = (a) => { };

  public SelectStampMode(OpenData openData)
  {
    hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
    shared = openData.shared;
    stampsUI = openData.stampsUI;
    rightPanel = stampsUI.rightPanel;
    markupsManager = stampsUI.markupsManager;

    RefreshMarkupsVisibility(false);
    stampsUI.ToggleVisible(true);

    var issue = openData.stampIssueToSelect;
    // With input data, the chat panel is switched to before selecting and filled after. With an
    // attachment to focus, the focus is set before selecting. Otherwise the issue, possibly null,
    // is simply selected.
    if (issue != null && openData.inputData != null)
    {
      rightPanel.ChangeCurrentPanelToChat();
      SelectIssue(issue, true);
      rightPanel.FillInputData(openData.inputData.Value);
    }
    else if (issue != null && openData.attachIdToFocus != null)
    {
      rightPanel.ChangeCurrentPanelToChat();
      rightPanel.SetChatFocusAttach(openData.attachIdToFocus);
      SelectIssue(issue, true);
    }
    else
    {
      SelectIssue(issue, true);
    }
    // These flags are applied after selection; if both are set, chat wins.
    if (openData.openChat)
    {
      rightPanel.ChangeCurrentPanelToChat();
    }
    else if (openData.openInfo)
    {
      rightPanel.ChangeCurrentPanelToInfo();
    }
    // Subscriptions are made only after the initial selection, so events raised while it runs do
    // not reach this mode's handlers.
    SubscribeOnEnter();
    UpdateSheetName();
    InitHotkeys();
  }

  private void UpdateSheetName()
  {
    stampsUI.documentName.text = DocumentHelper.GetFullName(sheetDocument);
  }

  public void Close()
  {
    Unsubscribe();
    markupsManager.Clear();
    // Passing true hides markups whatever the compare-loading state is.
    RefreshMarkupsVisibility(true);
    // Selecting null clears the forced GUID, and its Refresh deselects the markup and closes the
    // right panel.
    SelectIssue(null, false);
    stampsUI.ToggleVisible(false);
  }

  private void SubscribeOnEnter()
  {
    view.presenter.HasContent.OnChanged += HandleLoadedChanged;

#pragma warning disable 0618

    markersList.OnStateChanged += MarkersList_OnStateChanged;
    markers2.OnMarkersChanged += HandleMarkersChanged;

#pragma warning restore 0618

    rightPanel.SetHandlerForEditMarkup(RightPanel_OnEdit);
    stampsUI.manageStamps.onClick.AddListener(ManageClick);
    stampsUI.close.onClick.AddListener(CloseClick);
    stampsUI.next.onClick.AddListener(NextClick);
    stampsUI.prev.onClick.AddListener(PrevClick);
    stampsUI.zoomIn.onClick.AddListener(ZoomInClick);
    stampsUI.zoomOut.onClick.AddListener(ZoomOutClick);
    stampsUI.zoomFit.onClick.AddListener(ZoomFitClick);
    stampsUI.back.onClick.AddListener(HistoryBack);
    stampsUI.forward.onClick.AddListener(HistoryForward);
    stampsUI.gallery.onClick.AddListener(OpenGallery);
    stampsUI.createStamp.onClick.AddListener(CreateStampTemplateClick);
    shared.CompareSheetLoadNotFinished.OnChanged += CompareSheetLoadNotFinished_OnChanged;

    GlobalObservers.manageStampsInteractableFlags.OnChanged += RefreshManageStampsInteractable;
    // The current flag value is applied immediately, so the buttons match it from the start and
    // not only after its next change.
    RefreshManageStampsInteractable(GlobalObservers.manageStampsInteractableFlags.Value);
  }

  private void CompareSheetLoadNotFinished_OnChanged(bool obj)
  {
    RefreshMarkupsVisibility(false);
  }

  private void RefreshMarkupsVisibility(bool exiting)
  {
    if (exiting)
    {
      markupsManager.Visible = false;
      return;
    }
    // Markups stay hidden while the compare sheet is still loading;
    // CompareSheetLoadNotFinished_OnChanged re-evaluates this whenever that flag changes.
    markupsManager.Visible = !shared.CompareSheetLoadNotFinished.Value;
  }

  private void Unsubscribe()
  {
    view.presenter.HasContent.OnChanged -= HandleLoadedChanged;

#pragma warning disable 0618

    markersList.OnStateChanged -= MarkersList_OnStateChanged;
    markers2.OnMarkersChanged -= HandleMarkersChanged;

#pragma warning restore 0618

    rightPanel.SetHandlerForMove(null);
    stampsUI.manageStamps.onClick.RemoveListener(ManageClick);
    stampsUI.close.onClick.RemoveListener(CloseClick);
    stampsUI.next.onClick.RemoveListener(NextClick);
    stampsUI.prev.onClick.RemoveListener(PrevClick);
    stampsUI.zoomIn.onClick.RemoveListener(ZoomInClick);
    stampsUI.zoomOut.onClick.RemoveListener(ZoomOutClick);
    stampsUI.zoomFit.onClick.RemoveListener(ZoomFitClick);
    stampsUI.back.onClick.RemoveListener(HistoryBack);
    stampsUI.forward.onClick.RemoveListener(HistoryForward);
    stampsUI.gallery.onClick.RemoveListener(OpenGallery);
    stampsUI.createStamp.onClick.RemoveListener(CreateStampTemplateClick);
    shared.CompareSheetLoadNotFinished.OnChanged -= CompareSheetLoadNotFinished_OnChanged;
    GlobalObservers.manageStampsInteractableFlags.OnChanged -= RefreshManageStampsInteractable;
  }

  private void HandleLoadedChanged(bool loaded)
  {
    Refresh(true, true);
  }

  private void InitHotkeys()
  {
    // The right panel is the only consumer registered, so Consume and Fill forward all hotkey
    // input to it.
    queue = new input2.tools.ConsumersQueueAll("Select Stamp Mode");
    queue.Register(rightPanel);
  }

  void input2.IConsumer.Consume(input2.IReusableData inputData)
  {
    queue.Consume(inputData);
  }

  void input2.IConsumer.Fill(input2.Input2Log log)
  {
    queue.Fill(log);
  }

  private void RefreshManageStampsInteractable(bool value)
  {
    stampsUI.manageStamps.interactable = value;
    stampsUI.createStamp.interactable = value;
  }

  #region IStampMode2D

  public bool IsListVisible => true;

  public bool IsFiltersVisible => true;

  public bool IsHalftoneAllowed => true;

  public void SetImageRect(Rect rect)
  {
    markupsManager.SetImageRect(rect);
  }

  #endregion IStampMode2D

  private void CloseClick()
  {
    OnClose.Invoke();
  }

  private void NextClick()
  {
    OnNext.Invoke();
  }

  private void PrevClick()
  {
    OnPrev.Invoke();
  }

  private void ZoomInClick()
  {
    view.ZoomIn();
  }

  private void ZoomOutClick()
  {
    view.ZoomOut();
  }

  private void ZoomFitClick()
  {
    view.Fit();
  }

  private void HistoryBack()
  {
    OnBack.Invoke();
  }

  private void HistoryForward()
  {
    OnForward.Invoke();
  }

  private void OpenGallery()
  {
    OnGallery.Invoke();
  }

  private void ManageClick()
  {
    OnManage.Invoke();
  }

  private void CreateStampTemplateClick()
  {
    OnCreateStampTemplate.Invoke();
  }

  private void RightPanel_OnEdit(MarkerComponent issue)
  {
    OnEditMarkup.Invoke(issue);
  }

  private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
  {
    Refresh(change.visibleMarkersListChanged, change.selectedIssueChanged);
  }

  private void HandleMarkersChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
  {
    // Markups are redrawn if every position changed or if any change touches markups. Selection is
    // refreshed only when an issue is wanted and either everything moved or that issue's GUID
    // appears among the changes.
    bool refreshMarkups = allIssuesPositionChanged || changes.Exists(change => Markers2.IssueChange.IsMarkupsChanged(change));
    bool refreshSelection = issueThatShouldBeSelected != null && (allIssuesPositionChanged || changes.Exists(change => change.issue.data.GUID == issueThatShouldBeSelected.data.GUID));

    Refresh(refreshMarkups, refreshSelection);
  }

  /// <summary>
  /// A markup redraw always triggers a selection refresh as well (unless blocked), so the highlight
  /// is reapplied to the new drawing. Example: (false,false) does nothing; (true,false) redraws and
  /// then reselects.
  /// </summary>
  private void Refresh(bool refreshMarkups = true, bool refreshSelectedIssue = true)
  {
    if (refreshMarkups)
    {
      RefreshMarkups();
    }
    if (!blockRefreshSelectedIssue && (refreshMarkups | refreshSelectedIssue))
    {
      RefreshSelectedIssue();
    }
  }

  private void RefreshMarkups()
  {
    var view = this.view.GetView();
    if (sheetDocument != null && view != null)
    {
      Rect viewRect = view.GetDocumentRect();
      // The stamp predicate filters the sheet's markups, while the force-include predicate still
      // lets the selected issue through.
      var issuesPacks = SheetsHelper.GetMarkupsOnCurrentSheet(
        sheetDocument,
        exception: null,
        predicate: StampsHelper.GetIsStampPredicate(),
        predicateForceInclude: GetForceIncludePredicate());
      Vector2 extents = view.SheetExtents;
      var issues = issuesPacks.ConvertAll(pack => pack.Unpack(extents));
      markupsManager.Show(issues, view.GetVectorTexureView(), viewRect, extents.x);
    }
    else
    {
      // With no sheet or no loaded view, everything drawn is cleared.
      markupsManager.Clear();
    }
  }

  /// <summary>
  /// A highlight is kept only when the wanted issue equals the markers list's selection and the
  /// markup manager can select it. In every other case, including a null wanted issue, the markup
  /// is deselected and the right panel closes.
  /// </summary>
  private void RefreshSelectedIssue()
  {
    bool foundSelectedIssue = false;
    var selectedStampIssueOnCurrentSheet = GetSelectedStampIssueOnCurrentSheet();
    if (issueThatShouldBeSelected != null && selectedStampIssueOnCurrentSheet != null && issueThatShouldBeSelected == selectedStampIssueOnCurrentSheet)
    {
      if (markupsManager.SelectMarkup(selectedStampIssueOnCurrentSheet))
      {
        rightPanel.RefreshCurrentPanel(selectedStampIssueOnCurrentSheet);
        foundSelectedIssue = true;
      }
    }
    if (!foundSelectedIssue)
    {
      markupsManager.SelectMarkup(null);
      rightPanel.Close();
    }
  }

  private Predicate<MarkerComponent> GetForceIncludePredicate()
  {
    return issue => forcePassFilterIssue != null && forcePassFilterIssue.Value == issue.data.GUID;
  }

  /// <summary>
  /// Returns whether the forced GUID changed; SelectIssue does not use the result.
  /// </summary>
  private bool SetForcePassIssue(MarkerComponent stampIssue)
  {
    var prevForcePassIssue = forcePassFilterIssue;
    if (stampIssue != null)
    {
      forcePassFilterIssue = stampIssue.data.GUID;
    }
    else
    {
      forcePassFilterIssue = null;
    }
    return prevForcePassIssue != forcePassFilterIssue;
  }

  private void SelectIssue(MarkerComponent issue, bool refreshMarkups)
  {
    blockRefreshSelectedIssue = true;

    issueThatShouldBeSelected = issue;
    SetForcePassIssue(issueThatShouldBeSelected);

    if (issue != null)
    {
      // RefreshSelectedIssue later requires the markers list's selected issue to be this same
      // object. Deselecting makes no click call.
      markers2.MarkerClicked(new Markers2.IssueClick(issue, false), null);
    }

    blockRefreshSelectedIssue = false;

    Refresh(refreshMarkups, refreshSelectedIssue: true);
  }

  /// <summary>
  /// Hit-tests the markups, selects what is under the mouse (or nothing), and, when a different
  /// issue had been selected before, tries to stop drawing it. Always returns true, so the click
  /// counts as handled.
  /// </summary>
  public override bool Click(Vector2 mouse)
  {
    var prevSelected = issueThatShouldBeSelected;
    var stampIssue = IsMouseOverIssueMarkup(mouse);
    SelectIssue(stampIssue, refreshMarkups: false);

    if (prevSelected != null && prevSelected != issueThatShouldBeSelected && TryRemoveIssueMarkup(prevSelected))
    {
      Debug.LogError("unselected issue markup removed");
    }
    return true;
  }

  private bool TryRemoveIssueMarkup(MarkerComponent issue)
  {
    // deselected issue could not be removed if deselected issue was forcefully added to the list
    if (forcePassFilterIssue != null && forcePassFilterIssue.Value == issue.data.GUID)
    {
      return false;
    }
    else if (sheetDocument != null && !SheetsHelper.IsIssueMarkupVisibleOnSheet(issue, sheetDocument, exception: null, predicate: StampsHelper.GetIsStampPredicate(), predicateForceInclude: elem => false))
    {
      return markupsManager.RemoveIssueMarkup(issue);
    }
    return false;
  }

  private MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
  {
    var result = markupsManager.IsMouseOverIssueMarkup(mouse);
    if (result != null)
      return result;
    return null;
  }

  /// <summary>
  /// A double click behaves exactly like a single click.
  /// </summary>
  public override bool DoubleClick(Vector2 mouse)
  {
    return Click(mouse);
  }

  public override bool Hover(Vector2 mouse)
  {
    // Hover and press go through HoverBuffer, which was built with UpdateHoveringCursor as its
    // callback.
    return hoverBuffer.Hover(mouse);
  }

  public override bool Press(Vector2 mouse)
  {
    return hoverBuffer.Press(mouse);
  }

  /// <summary>
  /// Shows the selectable cursor over a stamp markup and reports whether it did.
  /// </summary>
  private bool UpdateHoveringCursor(Vector2 mouse)
  {
    if (IsMouseOverIssueMarkup(mouse) != null)
    {
      CursorManager.SetCursor(CursorManager.CURSOR.eCAN_SELECT);
      return true;
    }
    return false;
  }

  private IssueTrackerScreen issueTracker => aux.Singleton<IssueTrackerScreen>.Instance;
  private Markers2 markers2 => aux.Singleton<Markers2>.Instance;
  private GUIMarkersList markersList => IssueTrackerScreen.markersList;

  /// <summary>
  /// The sheet and the view are read from the shared data on each access, so they follow whatever
  /// that data currently holds.
  /// </summary>
  private ralveto.Project.Sheet sheetDocument => shared.sheetDoc;
  private SheetFullViewScreen view => shared.view;
}
