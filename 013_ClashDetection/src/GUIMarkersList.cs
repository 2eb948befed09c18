/*
 * Keeps the on-screen list of issue rows (MarkerElement2) built from Markers2's marker components,
 * holds it in MarkerComparer order, and hides rows through connected filter requests. It tracks
 * one selected issue and, while that issue's clash group is open, the selected clash from
 * clashList. Clicks, arrow keys and clash-list events are passed on to Markers2 and do not set the
 * selection here: selectedIssueElem is assigned only in SelectMarkerInternal, which the public
 * Select, Toggle and Clear methods reach. Changes to the selection, the list contents or the
 * filters end in OnStateChanged, with a ChangeData saying which parts changed. Delete, export,
 * metatag and multi-edit modes switch the rows' state and the top bars. A coroutine polls the 3D
 * camera to set the selected row's highlight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;
using input2;
using input2.tools;
using aux;


public class GUIMarkersList : MonoBehaviour
        , input2.IToggleConsumer
        , input2.IConsumer
{
    public static GUIMarkersList Instance => Singleton<GUIMarkersList>.Instance;
    [SerializeField] iGUIElement container;

    [SerializeField] iGUIElement searchBar;

    [SerializeField] GUIIssuesListBar issuesCountLabel;

    [SerializeField] iGUIElement scrollContainer;

    [SerializeField] MarkerListViewBuilder viewBuilder;


    [SerializeField] iGUIScrollView scrollView;
    [SerializeField] iGUILabel noElementsLabel;

    [SerializeField] iGUIElement barMetatagSelectMarkers;
    [SerializeField] ui.common.Element metaDoneButton;
    [SerializeField] ui.common.Element metaUnselectButton;
    [SerializeField] ui.common.Element metaCancelButton;

    [SerializeField] iGUIElement barExportSelectMarkers;
    [SerializeField] ui.common.Element exportDoneButton;
    [SerializeField] ui.common.Element exportUnselectButton;
    [SerializeField] ui.common.Element exportCancelButton;

    [SerializeField] iGUIElement barMultiSelectMarkers;
    [SerializeField] ui.common.Element multiSelectStartEditButton;
    [SerializeField] ui.common.Element multiSelectPickAllButton;
    [SerializeField] ui.common.Element multiSelectCancelButton;

    [SerializeField] ui.common.Element blockArea;

    [SerializeField] iGUIElement barDeleteMarkers;
    [SerializeField] ui.common.Element deleteSelectedButton;
    [SerializeField] ui.common.Element deleteCancelButton;
    [SerializeField] ui.common.Element deleteSelectAllButton;

    [SerializeField] ui.common.Element issuesIsLoadingIndicator;

    [SerializeField] iGUIPanel issuesFilterContainer;
    [SerializeField] iGUIPanel clashesFilterContainer;
    [SerializeField] ui.clashgroup.GUIClashList clashList;

    /// <summary>
    /// Height given to scrollView while a clash group is open (SelectMarkerInternal). Outside clash
    /// mode the height is set to 1 instead.
    /// </summary>
    const float elemHeight = 117f;

    /// <summary>
    /// Built once in InitHotkeys. IConsumer.Consume and Fill hand all input to it, so nothing
    /// reaches the arrow handler or the key triggers before Awake has run.
    /// </summary>
    ConsumersQueueAll queue;
    List<TriggerData> triggers;

    /// <summary>
    /// Stays NORMAL unless one of the Show*View methods switches it. HideCurrentMode is the only
    /// place that sets it back to NORMAL.
    /// </summary>
    public MarkerElement2.State currentMode { get; private set; } = MarkerElement2.State.NORMAL;

    /// <summary>
    /// Display order of the rows. It is passed to viewBuilder.LinkList once in Awake and afterwards
    /// is only changed in place (Clear, Sort, Insert, RemoveAt). The field is never reassigned.
    /// </summary>
    List<MarkerElement2> markers = new List<MarkerElement2>();
    /// <summary>
    /// Combines the FilterRequests added through AddFilter. Its PassFilter result becomes each
    /// row's isFiltered, and any change in its requests calls OnFilterChanged.
    /// </summary>
    FilterImpl<MarkerElement2> filter = new FilterImpl<MarkerElement2>();
    /// <summary>
    /// Anchor for shift-click range toggling. It is set by a row's select checkbox, by a
    /// shift-click, and to the newly selected row on every SelectMarkerInternal call, including
    /// clearing the selection to null.
    /// </summary>
    public MarkerElement2 lastMarkerToggled { get; private set; }

    public event Action OnDeleteDone;
    public event Action OnExportDone;
    public event Action OnMetatagDone;

    public event Action OnMultiSelectStartEdit;
    public event Action OnMultiSelectCancel;
    public event Action OnMultiSelectedMarkersChanged;

    public event Action<ChangeData> OnStateChanged;

    /// <summary>
    /// Snapshot sent with OnStateChanged. Its flags let listeners tell a selection change, a
    /// clash-mode switch, or a change in the visible rows or the clash list from one another.
    /// </summary>
    public class ChangeData
    {
        public MarkerElement2 issue { get; private set; }
        public ClashPair? clashId { get; private set; }
        public bool selectedIssueChanged { get; private set; }
        public bool selectedClashChanged { get; private set; }
        public bool clashModeChanged { get; private set; }
        public bool visibleMarkersListChanged { get; private set; }
        public bool visibleClashListChanged { get; private set; }
        public bool sameIssueClicked { get; private set; }
        /// <summary>
        /// Left as a plain field and set only by SelectMarkerInternal after construction. Events
        /// built by FireListChanged and ClashList_OnListFilterChanged leave it false.
        /// </summary>
        public bool previousIssueWasNull;

        public bool SelectedChanged
        {
            get
            {
                return selectedIssueChanged || selectedClashChanged;
            }
        }

        public ChangeData(MarkerElement2 issue, ClashPair? clashId, bool selectedIssueChanged, bool selectedClashChanged, bool clashModeChanged, bool visibleMarkersListChanged, bool visibleClashListChanged, bool sameIssueClicked = false)
        {
            this.issue = issue;
            this.clashId = clashId;
            this.selectedIssueChanged = selectedIssueChanged;
            this.selectedClashChanged = selectedClashChanged;
            this.clashModeChanged = clashModeChanged;
            this.visibleMarkersListChanged = visibleMarkersListChanged;
            this.visibleClashListChanged = visibleClashListChanged;
            this.sameIssueClicked = sameIssueClicked;
        }
    }


    public issue.sorting.MarkerComparer MarkerComparer { get; private set; }


    public MarkerElement2 selectedIssueElem { get; private set; }

    public MarkerComponent selectedIssue
    {
        get
        {
            if (selectedIssueElem == null)
            {
                return null;
            }

            return selectedIssueElem.markerComponent;
        }
    }


    /// <summary>
    /// Returns the selected component's selectedData, or null when no issue is selected.
    /// </summary>
    public vim.Marker GetSelectedNotHistoryIssueData()
    {
        if (selectedIssue == null)
        {
            return null;
        }

        return selectedIssue.selectedData;
    }

    /// <summary>
    /// Returns false and sets guid to Guid.Empty when nothing is selected.
    /// </summary>
    public bool TryGetSelectedIssueGuid(out System.Guid guid)
    {
        guid = System.Guid.Empty;
        if (selectedIssueElem != null)
        {
            guid = selectedIssueElem.markerComponent.data.GUID;
            return true;
        }

        return false;
    }

    public List<MarkerElement2> MarkersList
    {
        get
        {
            return markers;
        }
    }


    /// <summary>
    /// Derived on each read and never stored: it is true only when an issue is selected and its row
    /// has the clash group open. For that reason selectedClash, selectedClashId and ClashesList all
    /// return null outside clash mode.
    /// </summary>
    public bool isClashGroupMode
    {
        get
        {
            return selectedIssueElem != null && selectedIssueElem.isClashGroupOpened;
        }
    }

    public ui.clashgroup.ClashModel selectedClash
    {
        get
        {
            if (isClashGroupMode)
            {
                return clashList.SelectedClash;
            }
            return null;
        }
    }

    /// <summary>
    /// Null either outside clash mode or when the group is open but no single clash in it is
    /// selected.
    /// </summary>
    public ClashPair? selectedClashId
    {
        get
        {
            if (isClashGroupMode)
            {
                if (clashList.SelectedClash != null)
                {
                    return clashList.SelectedClash.id;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Null outside clash mode. RefreshIssuesCountText reads Count from it only in its clash-mode
    /// branch.
    /// </summary>
    public List<ui.clashgroup.ClashModel> ClashesList
    {
        get
        {
            if (isClashGroupMode)
            {
                return clashList.ClashesList;
            }

            return null;
        }
    }



    /// <summary>
    /// Checks only container.enabled. The hotkey gate in CanUseHotkeys also needs the tracker
    /// screen to be visible and the block area to be off.
    /// </summary>
    public bool isVisible()
    {
        return container.enabled;
    }



    void Awake()
    {
        MarkerComparer = new issue.sorting.MarkerComparer();

        // Links the list before anything fills it, so rows added later by RebuildList or
        // AddNewMarkers go into the list the view builder was given.
        viewBuilder.LinkList(markers);

        SceneLoader.Instance.SceneClosed += OnBeforeSceneUnload;
        metaDoneButton.clickCallback += OnMetatagDoneClicked;
        metaUnselectButton.clickCallback += OnMetatagUnselectClicked;
        metaCancelButton.clickCallback += OnMetatagCancelClicked;

        exportDoneButton.clickCallback += OnExportDoneClicked;
        exportUnselectButton.clickCallback += OnExportUnselectClicked;
        exportCancelButton.clickCallback += OnExportCancelClicked;

        deleteCancelButton.clickCallback += OnDeleteCancel;
        deleteSelectedButton.clickCallback += DeleteSelected;
        deleteSelectAllButton.clickCallback += HandleDeleteSelectAll;

        multiSelectPickAllButton.clickCallback += FireMultiSelectPickAllClicked;
        multiSelectStartEditButton.clickCallback += FireMultiSelectStartEdit;
        multiSelectCancelButton.clickCallback += FireMultiSelectCancelClicked;

        filter.OnFilterChanged += OnFilterChanged;

        // The block area gets a click handler that does nothing. While the area is enabled,
        // CanUseHotkeys returns false.
        blockArea.clickCallback += () => { };


        // Starts the highlight poll, which loops for as long as this component runs coroutines.
        StartCoroutine(CheckThatUserStillInMarkerPosition());

        // Every list sync from the marker API refreshes the empty/loading label.
        // RefreshNoElementsLabel picks the loading indicator or the "no issues" text from
        // IsSyncingList.
        vim.Marker.api.OnSyncList += (amazon.lib.ResultInfo arg1, int arg2) =>
        {
            RefreshNoElementsLabel();
        };

        clashList.OnClashClicked += ClashList_OnClashClicked;
        clashList.OnListFilterChanged += ClashList_OnListFilterChanged;
        clashList.OnClashDoubleClicked += ClashList_OnClashDoubleClicked;

        issuesCountLabel.OnClashClickBack += HandleClashClickBack;

        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;

        InitHotkeys();
    }

    bool input2.IToggleConsumer.IsActive
    {
        get
        {
            return isVisible();
        }
    }

    /// <summary>
    /// Arrow keys go through a ConsumerWrapper gated by CanUseHotkeys. The Page Up/Down, Home and
    /// End triggers are registered in a plain TriggersContainer in the same queue.
    /// </summary>
    private void InitHotkeys()
    {
        UpDownArrowsConsumer consumer = new UpDownArrowsConsumer();
        consumer.HandleArrow += HandleArrow;


        queue = new ConsumersQueueAll("Issues List");
        queue.Register(new ConsumerWrapper(consumer, CanUseHotkeys));

        triggers = new List<TriggerData>();
        triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(
            KeysPageUpDownHandler));

        triggers.Add(new TriggerData(
            "Key Home",
            KeyHomeHandler,
            KeyCode.Home));

        triggers.Add(new TriggerData(
            "Key End",
            KeyEndHandler,
            KeyCode.End));


        queue.Register(new TriggersContainer("Common", triggers));
    }

    /// <summary>
    /// The target position comes from PageUpPageDownHelper, using the current vertical scroll
    /// offset and the visible height of the scroll view.
    /// </summary>
    private void KeysPageUpDownHandler(bool down)
    {
        float toPosY = PageUpPageDownHelper.GetNextPagePos(
            down,
            scrollView.scrollPosition.y,
            scrollView.rect.height);

        scrollView.scrollToVertical(toPosY);
    }

    private void KeyHomeHandler()
    {
        scrollView.scrollToTop();
    }

    private void KeyEndHandler()
    {
        scrollView.scrollToBottom();
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }


    /// <summary>
    /// All three must hold: the issue tracker screen is visible, the list container is visible, and
    /// the list is not blocked by ToggleBlock.
    /// </summary>
    private bool CanUseHotkeys()
    {
        return
            Singleton<IssueTrackerScreen>.Instance.Visible
            && iGUIHelper.IsVisible(container)
            && !blockArea.enabled
            ;
    }

    /// <summary>
    /// While a message box with its own scroll is visible, the list's scroll container is made
    /// passive.
    /// </summary>
    private void HandleMessageBoxWithScroll(bool visible)
    {
        viewBuilder.SetScrollsContainerPassive(visible);
    }

    /// <summary>
    /// In clash mode the arrows step through the clashes of the open group. Otherwise they step
    /// through the issue rows.
    /// </summary>
    private void HandleArrow(bool down, IReusableData inputData)
    {
        if (isClashGroupMode)
        {
            HandleArrowsInClashGroupMode(down);
            return;
        }

        HandleArrowsInNormalMode(down);
    }

    /// <summary>
    /// Finds the next or previous unfiltered row relative to the current selection and sends a
    /// click for it to Markers2. selectedIssueByArrow is set first so that SelectMarkerInternal, if
    /// the click reaches it, focuses with a 0 second argument and passes the arrow flag to
    /// FocusOnElem.
    /// </summary>
    void HandleArrowsInNormalMode(bool down)
    {
        Predicate<MarkerElement2> w = (m) => { return !m.isFiltered; };
        var elem = aux.ListUtil.FindConsecutiveElem<MarkerElement2>(markers, selectedIssueElem, down, w);
        if (elem != null)
        {
            selectedIssueByArrow = true;
            Markers2.IssueClick click = new Markers2.IssueClick(elem.markerComponent);
            Singleton<Markers2>.Instance.MarkerClicked(click, Markers2.ApplyIssueView.ViewByLockAndCameraFly());
        }
    }

    /// <summary>
    /// While blocked, the block area is enabled, which also turns off the arrow hotkeys through
    /// CanUseHotkeys.
    /// </summary>
    public void ToggleBlock(bool blocked)
    {
        blockArea.setEnabled(blocked);
        container.refreshRect();
    }

    public void ConnectClashFilerRequest(FilterRequest<ui.clashgroup.ClashModel> request)
    {
        clashList.ConnectFilerRequest(request);
    }

    public void AddFilter(FilterRequest<MarkerElement2> request)
    {
        filter.ConnectRequest(request);
    }

    public void RemoveFilter(FilterRequest<MarkerElement2> request)
    {
        filter.DisconnectRequest(request);
    }

    /// <summary>
    /// Clear empties the rows and clears the selection first, which fires OnStateChanged if an
    /// issue was selected. CreateMarker skips components whose GUID is already listed, so only the
    /// first of two equal GUIDs gets a row. Sorting does not fire an event because the branch below
    /// does.
    /// </summary>
    public void RebuildList()
    {
        Clear();

        var issues = Singleton<Markers2>.Instance.markers;
        for (int i = 0; i < issues.Count; i++)
        {
            var marker = CreateMarker(issues[i]);
            if (marker != null)
            {
                markers.Add(marker);
            }
        }

        SortMarkers(false);

        RefreshNoElementsLabel();

        // Clear has just set the selection to null, so this branch is the usual path: it selects
        // the first unfiltered row and reports the list change through that selection's event.
        if (selectedIssueElem == null)
        {
            SelectFirstMarker(markersListChanged: true);
        }
        else
        {
            FireListChanged();
        }
    }

    /// <summary>
    /// Marks the view dirty, then sends an event in which only visibleMarkersListChanged is true
    /// and the current selection is repeated unchanged.
    /// </summary>
    void FireListChanged()
    {
        viewBuilder.SetDirty();

        if (OnStateChanged != null)
        {
            ChangeData ev = new ChangeData(
                    selectedIssueElem,
                    selectedClashId,
                    selectedIssueChanged: false,
                    selectedClashChanged: false,
                    clashModeChanged: false,
                    visibleMarkersListChanged: true,
                    visibleClashListChanged: false,
                    sameIssueClicked: false
            );

            OnStateChanged(ev);
        }
    }


    void RefreshAllIssuesFilteredState(bool fireListChanged)
    {
        RefreshIssuesFilteredState(markers);

        RefreshNoElementsLabel();
        if (fireListChanged)
        {
            FireListChanged();
        }
    }


    /// <summary>
    /// Records whether the selected row was on screen before re-filtering. If it was, the view is
    /// refocused on it afterwards, so rows appearing or disappearing above it do not scroll it
    /// away.
    /// </summary>
    void OnFilterChanged()
    {
        bool selViewVisible = false;

        if (selectedIssueElem != null)
        {
            selViewVisible = viewBuilder.IsElemVisible(selectedIssueElem);
        }

        RefreshAllIssuesFilteredState(fireListChanged: true);

        if (selectedIssueElem != null && selViewVisible)
        {
            viewBuilder.FocusOnElem(selectedIssueElem, 0, false);
        }
    }


    /// <summary>
    /// Three outcomes. If rows exist but all are filtered, the label shows the active filters. If
    /// there are no rows and a sync is running, only the loading indicator shows. If there are no
    /// rows and no sync, the label shows the "no issues" text. Otherwise both are hidden. The
    /// container is re-laid out only if either element's enabled state actually changed.
    /// </summary>
    void RefreshNoElementsLabel()
    {
        bool oldNoElementsLabelEnabled = noElementsLabel.enabled;
        bool oldissuesIsLoadingIndicatorEnabled = issuesIsLoadingIndicator.enabled;

        bool noShowedIssues;
        if (markers.Any())
        {
            noShowedIssues = markers.TrueForAll((m) => { return m.isFiltered; });
        }
        else
        {
            noShowedIssues = true;
        }

        bool syncingList = vim.Marker.api.IsSyncingList();

        if (noShowedIssues)
        {
            if (markers.Any())
            {
                noElementsLabel.label.text = Singleton<GUIMarkers>.Instance.GetFiltersString();
                noElementsLabel.setEnabled(true);
                issuesIsLoadingIndicator.setEnabled(false);
            }
            else
            {
                if (syncingList)
                {
                    issuesIsLoadingIndicator.setEnabled(true);
                    noElementsLabel.setEnabled(false);
                }
                else
                {
                    noElementsLabel.label.text = aux.UserText.ThereAreNoIssues;
                    noElementsLabel.setEnabled(true);
                    issuesIsLoadingIndicator.setEnabled(false);
                }
            }
        }
        else
        {
            issuesIsLoadingIndicator.setEnabled(false);
            noElementsLabel.setEnabled(false);
        }


        bool shouldRefreshRect = !(
            oldNoElementsLabelEnabled == noElementsLabel.enabled
            && oldissuesIsLoadingIndicatorEnabled == issuesIsLoadingIndicator.enabled
            );
        if (shouldRefreshRect)
        {
            container.refreshRect();
        }
    }


    /// <summary>
    /// Writes the filter result to both the component's IsPassedFilter value and the row's
    /// isFiltered flag. The count text is then recounted over all rows, even when only one row is
    /// passed in.
    /// </summary>
    void RefreshIssuesFilteredState(List<MarkerElement2> pmarkers)
    {
        foreach (var marker in pmarkers)
        {
            bool passedFilter = filter.PassFilter(marker);
            marker.markerComponent.IsPassedFilter.Value = passedFilter;
            marker.isFiltered = passedFilter == false;
        }

        RefreshIssuesCountText();
    }

    /// <summary>
    /// A clash counts as viewed when the tracker is visible and the clash is either the selected
    /// clash or, in clash mode with no clash selected, any clash. With the 2D bubble setting on, a
    /// clash that passes the filter also shows. Example: clash mode, group open, no clash picked,
    /// tracker visible: every clash returns true whatever passedFilter is.
    /// </summary>
    public bool IsSubClashBubbleVisibleIn2d(ui.clashgroup.ClashModel clash, bool passedFilter, bool showBubble2dSettingIsOn, bool issueTrakerVisible)
    {
        bool viewedClashGroup =
            issueTrakerVisible
            &&
            (
                clash == selectedClash
                || (isClashGroupMode && selectedClash == null)
            )
        ;
        if (showBubble2dSettingIsOn)
        {
            return viewedClashGroup || passedFilter;
        }
        else
        {
            return viewedClashGroup;
        }
    }


    /// <summary>
    /// Resets the scroll to the top when the scene closes.
    /// </summary>
    void OnBeforeSceneUnload()
    {
        scrollView.scrollPosition = Vector2.zero;
    }


    /// <summary>
    /// Every 0.4 s, compares the 3D camera with the expected view of the selected issue: first
    /// Markers2's best look position, otherwise the camera stored in the marker data. When the
    /// camera is on that view, a WEAK highlight becomes STRONG. When it has moved away, STRONG
    /// becomes WEAK. A NONE highlight, as set while a clash is selected, is left alone.
    /// </summary>
    IEnumerator CheckThatUserStillInMarkerPosition()
    {
        float checkTime = 0.4f;
        while (true)
        {
            if (SceneBuilder.Instance != null && selectedIssueElem != null && selectedIssueElem.markerComponent != null
                && aux.UnityHelpers.Camera3d != null)
            {
                bool wasChanged = false;

                Transform ctransform = aux.UnityHelpers.Camera3d.transform;

                vim.Marker data = selectedIssueElem.markerComponent.selectedData;
                vim.Marker.CameraTransform vim3dcam = data.Camera;


                BestLookAt2DIssue.LookTransform expectedPosOnLook = Singleton<Markers2>.Instance.TryGetBestIssueLookPosition(selectedIssueElem.markerComponent);
                if (expectedPosOnLook == null && vim3dcam != null)
                {
                    expectedPosOnLook = new BestLookAt2DIssue.LookTransform()
                    {
                        bestPos = aux.TypeHelper.ToV3(vim3dcam.Position),
                        forward = aux.TypeHelper.ToV3(vim3dcam.Forward),
                    };
                }

                // With no expected view at all, wasChanged stays false, so a WEAK highlight is
                // raised to STRONG.
                if (expectedPosOnLook != null)
                {
                    bool essentiallySamePosition = SamePostion(ctransform, expectedPosOnLook);
                    bool essentiallySameOrientation = SameRotation(ctransform, expectedPosOnLook);

                    wasChanged = !essentiallySamePosition || !essentiallySameOrientation;
                }

                if (selectedIssueElem.highlight == MarkerElement2.eHighlight.WEAK && wasChanged == false)
                {
                    selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.STRONG);
                }
                else if (selectedIssueElem.highlight == MarkerElement2.eHighlight.STRONG && wasChanged)
                {
                    selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.WEAK);
                }
            }

            yield return new WaitForSeconds(checkTime);
        }
    }

    /// <summary>
    /// Position matches only when each axis differs by less than 0.0001. A camera off by 0.001 on x
    /// counts as moved.
    /// </summary>
    bool SamePostion(Transform ctransform, BestLookAt2DIssue.LookTransform look)
    {
        float epsilon = 0.0001f;

        Vector3 diff = ctransform.position - look.bestPos;
        bool essentiallySamePosition = (Mathf.Abs(diff.x) < epsilon) && (Mathf.Abs(diff.y) < epsilon) && (Mathf.Abs(diff.z) < epsilon);
        return essentiallySamePosition;
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the result is true whenever the expected forward's
    /// vertical component has a magnitude above 0.864, whatever the camera's forward is. Example:
    /// expected forward (0,-1,0) gives 1, so it always matches. Expected forward (1,0,0) gives 0,
    /// so every axis of the forward difference must be under 0.0001.
    /// </summary>
    bool SameRotation(Transform ctransform, BestLookAt2DIssue.LookTransform look)
    {
        Vector3 forwardDiff = ctransform.forward - look.forward;

        float epsilon = 0.0001f;
        float epsilon2 = Mathf.Abs(Vector3.Dot(look.forward, Vector3.up));

        bool essentiallySameOrientation = epsilon2 > 0.864f || (Mathf.Abs(forwardDiff.x) < epsilon) && (Mathf.Abs(forwardDiff.y) < epsilon) && (Mathf.Abs(forwardDiff.z) < epsilon);
        return essentiallySameOrientation;
    }





    /// <summary>
    /// Outside clash mode it counts the unfiltered rows and, in any selection mode, the selected
    /// ones among them. Example: 10 rows, 3 filtered, export mode, 2 visible rows selected plus 1
    /// hidden selected row: ShowSelectedView(2, 7). In clash mode it shows the clash count instead.
    /// </summary>
    void RefreshIssuesCountText()
    {
        if (!isClashGroupMode)
        {
            int shownSelectedCount = 0;
            int shownCount = 0;
            int all = markers.Count;

            bool calcSelected = currentMode != MarkerElement2.State.NORMAL;

            for (int i = 0; i < markers.Count; i++)
            {
                var issue = markers[i];
                if (!issue.isFiltered)
                {
                    shownCount++;
                    if (calcSelected && issue.IsSelected())
                    {
                        shownSelectedCount++;
                    }
                }
            }

            if (calcSelected)
            {
                issuesCountLabel.ShowSelectedView(shownSelectedCount, shownCount);
            }
            else
            {
                issuesCountLabel.ShowNormalView(shownCount);
            }

        }
        else
        {
            issuesCountLabel.ShowClashView(ClashesList.Count);
        }
    }

    /// <summary>
    /// Component and frame of the last single click on a row, used to spot a double click.
    /// </summary>
    MarkerComponent lastMarkerClick = null;
    int lastFrameCountClick = 0;
    /// <summary>
    /// Set just before an arrow key sends a click. SelectMarkerInternal reads it and clears it once
    /// an issue is selected.
    /// </summary>
    bool selectedIssueByArrow;
    /// <summary>
    /// Raised around the MarkerClicked call when the already selected row is clicked.
    /// SelectMarkerInternal folds it into the event's sameIssueClicked and clears it.
    /// </summary>
    bool sameIssueClicked = false;
    /// <summary>
    /// Scroll offset saved when a clash group is opened from normal mode, and restored when the
    /// group closes.
    /// </summary>
    float lastScrollposWhenOpenClashGroup = 0f;

    /// <summary>
    /// A second click on the same component counts as a double click only on the very next frame.
    /// Example: clicks at frames 500 and 501 form a double click. Clicks at 500 and 502 are two
    /// single clicks. The double-click path does not update the stored frame, so a third click at
    /// 502 is again compared with 500.
    /// </summary>
    private void OnMarkerAreaClicked(MarkerElement2 marker)
    {
        if (lastMarkerClick == marker.markerComponent && Time.frameCount - lastFrameCountClick == 1)
        {
            HandleonAreaDoubleClicked(marker);
            return;
        }

        lastFrameCountClick = Time.frameCount;
        lastMarkerClick = marker.markerComponent;

        if (selectedIssueElem == marker)
        {
            sameIssueClicked = true;
        }

        {
            var click = new Markers2.IssueClick(marker.markerComponent, clickedClashGroup: isClashGroupMode);
            Singleton<Markers2>.Instance.MarkerClicked(click, Markers2.ApplyIssueView.ViewByLockAndCameraFly());
        }

        // Cleared after the call as well, so a later selection from another source does not report
        // a same-issue click.
        sameIssueClicked = false;
    }

    private void HandleonAreaDoubleClicked(MarkerElement2 marker)
    {
        Singleton<Markers2>.Instance.MarkerDoubleClickedInGUI(marker.markerComponent);
    }

    /// <summary>
    /// In clash mode, this acts like clicking the selected issue's clash group icon, which requests
    /// closing the group.
    /// </summary>
    private void HandleClashClickBack()
    {
        if (isClashGroupMode)
        {
            if (selectedIssueElem != null)
            {
                HandleClashGroupClicked(selectedIssueElem);
            }
        }
    }

    /// <summary>
    /// A different issue is selected, with its clash group closed, before the scene opens. The same
    /// flag tells the scene logic whether to add a view history item. With no current selection the
    /// ?. gives null, so the flag is true.
    /// </summary>
    void HandleOpenSelectedNamesClicked(MarkerElement2 issueElem)
    {
        bool shouldAddViewHistoryItem = selectedIssueElem?.markerComponent != issueElem.markerComponent;


        if (shouldAddViewHistoryItem)
        {
            SelectMarkerInternalNoClash(issueElem, false);
        }

        aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenScene_AndTryOpenSelectedNamesByIssue(issueElem.markerComponent, shouldAddViewHistoryItem);
    }

    /// <summary>
    /// Sends an open request when no group is open and a close request when one is, whichever row's
    /// icon was clicked.
    /// </summary>
    private void HandleClashGroupClicked(MarkerElement2 marker)
    {
        bool toClashGroup = !isClashGroupMode;
        Singleton<Markers2>.Instance.MarkerClashGroupIconClickedInGUI(marker.markerComponent, openClashMode: toClashGroup);
    }

    /// <summary>
    /// Matches by component reference, not by GUID.
    /// </summary>
    public bool Contains(MarkerComponent comp)
    {
        return (markers.FindIndex((m) => m.markerComponent == comp) >= 0);
    }

    /// <summary>
    /// Ignored when the component has no row. Otherwise the row is redrawn from the component and
    /// its notifications checkpoint is refreshed.
    /// </summary>
    public void HandleCommentsReaded(MarkerComponent comp)
    {
        var marker = FindBy(comp);
        if (marker != null)
        {
            marker.Refresh(comp);
            comp.RefreshLastCheckedNotifications();
        }
    }

    /// <summary>
    /// Components without a row, including a second copy of one already removed, are skipped. Views
    /// are removed before the rows are. If the selected row is deleted, the selection is cleared
    /// without a list-changed flag because FireListChanged follows. The multi-select event fires
    /// only if a removed row was selected in multi-edit mode.
    /// </summary>
    public void DeleteMarkers(List<MarkerComponent> comps)
    {
        bool selectedOnDeleteArea = false;
        bool anySelectedInMultiSelect = false;

        foreach (var comp in comps)
        {
            int index = markers.FindIndex((m) => m.markerComponent == comp);
            if (index >= 0)
            {
                var mark = markers[index];

                viewBuilder.RemoveView(mark);

                if (selectedIssueElem == mark)
                {
                    selectedOnDeleteArea = true;
                }

                if (IsInMultiSelectMode() && mark.IsSelected())
                {
                    anySelectedInMultiSelect = true;
                }

                markers.RemoveAt(index);
            }
        }

        if (selectedOnDeleteArea)
        {
            ClearSelectedMarkerInternal(markersListChanged: false);
        }

        RefreshNoElementsLabel();
        FireListChanged();

        if (anySelectedInMultiSelect && OnMultiSelectedMarkersChanged != null)
        {
            OnMultiSelectedMarkersChanged();
        }

        RefreshIssuesCountText();
    }



    /// <summary>
    /// Searches forward from the selected row for the first unfiltered row not in excludeMarkers,
    /// then backward from the row before it. Example: rows A B C D, B selected, exclude [B, C], D
    /// filtered: nothing qualifies after B, so A is picked. With no selection, or a selected row no
    /// longer listed, it searches from the top. If nothing qualifies, the selection stays as it is.
    /// </summary>
    public void SelectNextMarker(List<MarkerComponent> excludeMarkers)
    {
        Predicate<MarkerElement2> wrppr = (m) =>
        {
            return excludeMarkers.Contains(m.markerComponent) == false && m.isFiltered == false;
        };

        MarkerElement2 markerToSelect = null;
        if (selectedIssueElem == null)
        {
            markerToSelect = markers.Find(wrppr);
        }
        else
        {
            var indexelem = markers.FindIndex((m) => { return m == selectedIssueElem; });
            if (indexelem >= 0)
            {
                int after = markers.FindIndex(indexelem + 1, wrppr);
                if (after >= 0)
                {
                    markerToSelect = markers[after];
                }
                else if (indexelem > 0)
                {
                    int before = markers.FindLastIndex(indexelem - 1, wrppr);
                    if (before >= 0)
                    {
                        markerToSelect = markers[before];
                    }
                }
            }
            else
            {
                markerToSelect = markers.Find(wrppr);
            }
        }

        if (markerToSelect != null)
        {
            SelectMarkerInternalNoClash(markerToSelect, false);
        }
    }

    /// <summary>
    /// lastFiltered holds each changed row's isFiltered from before re-filtering, at the same index
    /// as changedMarkers. A row that became hidden or shown counts as a move, like a row lifted by
    /// TryMoveChangedElementsUpInList.
    /// </summary>
    public void HandleMarkersChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
    {
        List<MarkerElement2> changedMarkers = new List<MarkerElement2>();
        List<bool> lastFiltered = new List<bool>();
        foreach (var change in changes)
        {
            var marker = FindBy(change.issue);
            if (marker != null)
            {
                marker.Refresh(change.issue);
                changedMarkers.Add(marker);
                lastFiltered.Add(marker.isFiltered);
            }
        }

        if (changedMarkers.Count > 0)
        {

            RefreshIssuesFilteredState(changedMarkers);

            bool somethingMoved = false;

            for (int i = 0; i < changedMarkers.Count; i++)
            {
                if (changedMarkers[i].isFiltered != lastFiltered[i])
                {
                    somethingMoved = true;
                    break;
                }
            }

            RefreshNoElementsLabel();

            somethingMoved |= TryMoveChangedElementsUpInList(changedMarkers);

            bool forcedSortingClashes = false;

            // If the selected issue's Clash or RClash fields changed while its group is open, it
            // is re-selected with the same clash and a forced clash list refresh. That call sends
            // its own event, so FireListChanged is skipped.
            if (TryGetSelectedIssueGuid(out System.Guid selectedIssueGuid))
            {
                if (isClashGroupMode)
                {
                    var currentClashSelectedIssuechange = changes.Find((ch) => ch.issue.data.GUID == selectedIssueGuid);
                    if (currentClashSelectedIssuechange != null)
                    {
                        if ((currentClashSelectedIssuechange.fields & (vim.Marker.Field.Clash | vim.Marker.Field.RClash)) != 0)
                        {
                            SelectMarkerInternal(selectedIssueElem, isClashGroupMode, selectedClashId, forceRefreshClashList: true, markersListChanged: somethingMoved);
                            forcedSortingClashes = true;
                        }
                    }
                }
            }

            if (somethingMoved && !forcedSortingClashes)
            {
                FireListChanged();
            }
        }
    }


    /// <summary>
    /// Works only while the tracker screen and this list are visible, and only when the sort order
    /// is unread-first, last update date or last comment date. The selected row is skipped
    /// entirely, including its RefreshCheckableValuesFromData call. For every other row, the Check
    /// results are taken before that refresh is called on it.
    /// </summary>
    public bool TryMoveChangedElementsUpInList(List<MarkerElement2> elems)
    {
        bool somethingMoved = false;
        if (Singleton<IssueTrackerScreen>.Instance.Visible && isVisible())
        {
            bool moveUnread = MarkerComparer.IsUnreadFirst();
            bool moveUpdateDate = MarkerComparer.HasSortingOfType(issue.sorting.SortingType.LastUpdateDate);
            bool moveCommentDate = MarkerComparer.HasSortingOfType(issue.sorting.SortingType.LastCommentDate);
            if (!(moveUnread || moveUpdateDate || moveCommentDate))
            {
                return false;
            }

            for (int i = 0; i < elems.Count; i++)
            {
                var elem = elems[i];
                if (elem != selectedIssueElem)
                {
                    bool hasToMoveUp =
                        (moveUnread && elem.markerComponent.CheckHasNotificationsChanged())
                        || (moveUpdateDate && elem.markerComponent.CheckUpdateDateChanged())
                        || (moveCommentDate && elem.markerComponent.CheckCommentDateChanged());

                    elem.markerComponent.RefreshCheckableValuesFromData();

                    if (hasToMoveUp)
                    {
                        somethingMoved |= TryMoveIssueHigherInTheList(elem);
                    }
                }
            }
        }

        return somethingMoved;
    }

    /// <summary>
    /// Walks from the top and stops at the first row the marker sorts before or equal to. Reaching
    /// the marker itself first returns false, so a row is only ever moved up. Example: rows [A, B,
    /// C, D], marker D, Compare(D, A) &gt; 0, Compare(D, B) &lt;= 0: D moves to index 1, giving [A,
    /// D, B, C].
    /// </summary>
    private bool TryMoveIssueHigherInTheList(MarkerElement2 marker)
    {
        var comp = marker.markerComponent;

        for (int i = 0; i < markers.Count; i++)
        {
            var otherMarker = markers[i];
            if (otherMarker == marker)
            {
                return false;
            }

            if (MarkerComparer.Compare(marker, otherMarker) <= 0)
            {
                return MoveMarkerToPosition(marker, i);
            }
        }

        return false;
    }

    /// <summary>
    /// The target index is always below selfpos here, so removing first does not shift it. The
    /// clamp keeps Insert within range. If the moved row is the selected one, the view is focused
    /// on it. Otherwise the view compensates for the move from selfpos to i.
    /// </summary>
    private bool MoveMarkerToPosition(MarkerElement2 marker, int i)
    {
        var comp = marker.markerComponent;

        int selfpos = markers.IndexOf(marker);

        if (selfpos >= 0)
        {
            markers.RemoveAt(selfpos);
            i = Mathf.Clamp(i, 0, markers.Count);
            markers.Insert(i, marker);
            if (marker == selectedIssueElem)
            {
                viewBuilder.FocusOnElem(marker, 0, false);
            }
            else
            {
                viewBuilder.CompensateFromElementMove(selfpos, i);
            }
            return true;
        }

        return false;
    }



    /// <summary>
    /// Records the toggled row as the shift-click anchor. Only multi-edit mode announces the change
    /// to listeners.
    /// </summary>
    private void OnMarkerSelectClick(MarkerElement2 marker, bool isSelected)
    {
        lastMarkerToggled = marker;

        RefreshIssuesCountText();

        if (IsInMultiSelectMode())
        {
            if (OnMultiSelectedMarkersChanged != null)
            {
                OnMultiSelectedMarkersChanged();
            }
        }
    }

    /// <summary>
    /// Rows that are selected but filtered out are left out, so delete and metatag act only on rows
    /// the user can see.
    /// </summary>
    public List<MarkerElement2> GetSelected()
    {
        return markers.FindAll((m) => { return !m.isFiltered && m.IsSelected(); });
    }


    public bool IsInDeleteMode()
    {
        return (currentMode == MarkerElement2.State.DELETE);
    }

    /// <summary>
    /// Turns on the delete bar and the compact top layout, then switches every row to the delete
    /// state.
    /// </summary>
    public void ShowDeleteView()
    {
        currentMode = MarkerElement2.State.DELETE;

        barDeleteMarkers.setEnabled(true);
        barDeleteMarkers.container.refreshRect();


        ToggleTopSelecViewPart(true);

        markers.ForEach((m) => { m.RefreshState(MarkerElement2.State.DELETE, false); });
    }

    /// <summary>
    /// Selects every row, including filtered ones. The count text and GetSelected still ignore the
    /// filtered ones.
    /// </summary>
    private void HandleDeleteSelectAll()
    {
        markers.ForEach((m) => { m.ToggleSelect(MarkerElement2.State.DELETE, true); });
        RefreshIssuesCountText();
    }

    private void OnDeleteCancel()
    {
        if (OnDeleteDone != null)
        {
            OnDeleteDone();
        }
    }

    /// <summary>
    /// The rows to delete are captured when Delete is pressed. OnDeleteDone fires in every path:
    /// after the delete request on confirm, on cancel, or at once when nothing is selected.
    /// </summary>
    private void DeleteSelected()
    {
        List<MarkerElement2> dmarkers = GetSelected();

        System.Action<bool> onOk = (ok) =>
        {
            if (ok)
            {
                List<MarkerComponent> comps = dmarkers.ConvertAll((m) => m.markerComponent);
                Singleton<Markers2>.Instance.DeleteMarkers(comps);
            }

            if (OnDeleteDone != null)
            {
                OnDeleteDone();
            }
        };

        if (dmarkers.Count > 0)
        {
            string text = string.Format(aux.UserText.DeleteIssues, dmarkers.Count);

            MessageBoxPopup.Instance.ShowConfirmation(text, onOk);
        }
        else
        {
            if (OnDeleteDone != null)
            {
                OnDeleteDone();
            }
        }
    }




    public bool IsInMultiSelectMode()
    {
        return currentMode == MarkerElement2.State.MULTI_EDIT;
    }

    /// <summary>
    /// Multi-edit starts with every row unselected, unlike export and metatag, which start with
    /// every row selected.
    /// </summary>
    public void ShowMultiSelectView()
    {
        currentMode = MarkerElement2.State.MULTI_EDIT;

        barMultiSelectMarkers.setEnabled(true);
        ToggleTopSelecViewPart(true);
        barMultiSelectMarkers.container.refreshRect();

        markers.ForEach((m) => { m.ToggleSelect(currentMode, false); });

        RefreshIssuesCountText();
    }

    /// <summary>
    /// Shows or hides only the multi-select bar. currentMode is left unchanged.
    /// </summary>
    public void ToggleMultiSelectBar(bool visible)
    {
        barMultiSelectMarkers.setEnabled(visible);
        barMultiSelectMarkers.container.refreshRect();
    }

    private void FireMultiSelectPickAllClicked()
    {
        // Selects every row, including filtered rows, then notifies listeners and recounts.
        markers.ForEach((m) => { m.ToggleSelect(MarkerElement2.State.MULTI_EDIT, true); });
        if (OnMultiSelectedMarkersChanged != null)
        {
            OnMultiSelectedMarkersChanged();
        }

        RefreshIssuesCountText();
    }

    private void FireMultiSelectStartEdit()
    {
        if (OnMultiSelectStartEdit != null)
        {
            OnMultiSelectStartEdit();
        }
    }

    private void FireMultiSelectCancelClicked()
    {
        if (OnMultiSelectCancel != null)
        {
            OnMultiSelectCancel();
        }
    }



    public bool IsInExportMode()
    {
        return (currentMode == MarkerElement2.State.EXPORT);
    }

    /// <summary>
    /// Export starts with every row selected.
    /// </summary>
    public void ShowExportView()
    {
        currentMode = MarkerElement2.State.EXPORT;

        barExportSelectMarkers.setEnabled(true);
        ToggleTopSelecViewPart(true);
        barExportSelectMarkers.container.refreshRect();

        markers.ForEach((m) => { m.ToggleSelect(currentMode, true); });
        RefreshIssuesCountText();
    }

    private void OnExportDoneClicked()
    {
        if (OnExportDone != null)
        {
            OnExportDone();
        }
        RefreshIssuesCountText();
    }

    private void OnExportUnselectClicked()
    {
        markers.ForEach((m) => { m.ToggleSelect(MarkerElement2.State.EXPORT, false); });
        RefreshIssuesCountText();
    }

    /// <summary>
    /// Unselects every row before sending done, so OnExportDone listeners see nothing selected.
    /// </summary>
    private void OnExportCancelClicked()
    {
        OnExportUnselectClicked();
        OnExportDoneClicked();
    }




    public bool IsInMetatagMode()
    {
        return (currentMode == MarkerElement2.State.METATAG);
    }

    public void ShowMetatagView()
    {
        currentMode = MarkerElement2.State.METATAG;

        barMetatagSelectMarkers.setEnabled(true);
        ToggleTopSelecViewPart(true);
        barMetatagSelectMarkers.container.refreshRect();

        markers.ForEach((m) => { m.ToggleSelect(currentMode, true); });
        RefreshIssuesCountText();
    }

    /// <summary>
    /// Does nothing in NORMAL mode. Otherwise it returns every row to the normal state and hides
    /// all four mode bars, whichever one was shown.
    /// </summary>
    public void HideCurrentMode()
    {
        if (currentMode != MarkerElement2.State.NORMAL)
        {
            currentMode = MarkerElement2.State.NORMAL;
            markers.ForEach((m) => { m.RefreshState(currentMode, false); });

            barExportSelectMarkers.setEnabled(false);
            barMetatagSelectMarkers.setEnabled(false);
            barDeleteMarkers.setEnabled(false);
            barMultiSelectMarkers.setEnabled(false);

            ToggleTopSelecViewPart(false);
        }
    }

    /// <summary>
    /// On confirm, the selected components are queued as a MetatagIssuesProcess on the progress
    /// screen. When no 3D scene is built, the confirmation text also says the 3D scene will load.
    /// OnMetatagDone fires in every path.
    /// </summary>
    private void OnMetatagDoneClicked()
    {
        List<MarkerElement2> seeletedIssues = GetSelected();

        System.Action<bool> onOk = (ok) =>
        {
            if (ok)
            {
                List<MarkerComponent> comps = seeletedIssues.ConvertAll((m) => m.markerComponent);

                Singleton<ui.screens.ProgressScreenController>.Instance.QueueProcess(
                 new MetatagIssuesProcess(comps));
            }

            if (OnMetatagDone != null)
            {
                OnMetatagDone();
            }
        };


        if (seeletedIssues.Count > 0)
        {
            string text = string.Format(aux.UserText.MetatagIssues, seeletedIssues.Count);
            if (SceneBuilder.Instance == null)
            {
                text += (" " + aux.UserText.WillLoad3D);
            }

            MessageBoxPopup.Instance.ShowConfirmation(text, onOk);
        }
        else
        {
            if (OnMetatagDone != null)
            {
                OnMetatagDone();
            }
        }
        RefreshIssuesCountText();
    }

    private void OnMetatagUnselectClicked()
    {
        markers.ForEach((m) => { m.ToggleSelect(MarkerElement2.State.METATAG, false); });
        RefreshIssuesCountText();
    }

    /// <summary>
    /// Unlike export cancel, this fires done without unselecting the rows.
    /// </summary>
    private void OnMetatagCancelClicked()
    {
        if (OnMetatagDone != null)
        {
            OnMetatagDone();
        }
    }


    /// <summary>
    /// Lays out in 48-unit bars: selection modes use 2 bars, so the scroll container sits at y = 96
    /// with a bottom margin of 4 × 48 = 192. Normal mode uses 3 bars, so y = 144 and the margin is
    /// 240. The search bar is hidden while a selection mode is active.
    /// </summary>
    void ToggleTopSelecViewPart(bool selected)
    {
        int barsCount = selected ? 2 : 3;

        scrollContainer.setY(barsCount * 48);
        searchBar.setEnabled(!selected);
        scrollContainer.setMargin(
         new RectOffset(
                                        0,
                                        0,
                                        0,
                                    (barsCount + 2) * 48));

        RefreshIssuesCountText();

        scrollContainer.container.refreshRect();
    }


    /// <summary>
    /// The selection is cleared after the rows are gone, and its event reports the list as changed.
    /// </summary>
    private void Clear()
    {
        viewBuilder.Clear();
        markers.Clear();
        ClearSelectedMarker();
    }

    /// <summary>
    /// BinarySearch assumes the rows are already in MarkerComparer order. A negative result is the
    /// complement of the insertion point: -3 becomes 2. An equal match inserts the new row at that
    /// index, ahead of the match. Components whose GUID is already listed get no row.
    /// </summary>
    public void AddNewMarkers(List<MarkerComponent> markerComps)
    {
        foreach (var markerComp in markerComps)
        {
            var newMarker = CreateMarker(markerComp);
            if (newMarker != null)
            {
                int index = markers.BinarySearch(newMarker, MarkerComparer);
                if (index < 0)
                {
                    index = ~index;
                    markers.Insert(index, newMarker);
                }
                else
                {
                    markers.Insert(index, newMarker);
                }
            }
        }

        RefreshNoElementsLabel();

        if (selectedIssueElem == null)
        {
            SelectFirstMarker(markersListChanged: true);
        }
        else
        {
            FireListChanged();
        }
    }

    /// <summary>
    /// Returns null when a row with the same GUID exists. New rows take the current mode's state,
    /// so rows added during a selection mode show it at once, and their filter state is computed
    /// before they are returned.
    /// </summary>
    MarkerElement2 CreateMarker(MarkerComponent markerComp)
    {
        if (markers.Exists((m) => m.markerComponent.data.GUID == markerComp.data.GUID))
        {
            return null;
        }

        MarkerElement2 guiMarker = new MarkerElement2(markerComp);
        guiMarker.onSelect += OnMarkerSelectClick;
        guiMarker.onAreaClicked += OnMarkerAreaClicked;
        guiMarker.onAreaSelectShiftClicked += HandleAreaSelectShiftClicked;
        guiMarker.onAreaDoubleClicked += HandleonAreaDoubleClicked;
        guiMarker.onClashGroupClicked += HandleClashGroupClicked;
        guiMarker.OnOpenSelectedNamesClicked += HandleOpenSelectedNamesClicked;

        guiMarker.RefreshState(currentMode, false);
        RefreshIssuesFilteredState(new List<MarkerElement2> { guiMarker });

        return guiMarker;
    }

    /// <summary>
    /// Works only outside NORMAL mode. ShiftToggle gives the rows from the anchor (the last toggled
    /// row, otherwise the selected row) to the clicked one, plus the state to apply to them. The
    /// clicked row then becomes the new anchor.
    /// </summary>
    private void HandleAreaSelectShiftClicked(MarkerElement2 clickedMarker)
    {
        if (currentMode != MarkerElement2.State.NORMAL)
        {
            MarkerElement2 lastSelected = lastMarkerToggled != null ? lastMarkerToggled : selectedIssueElem;

            bool toggleState;
            List<MarkerElement2> interiorMarkers;

            UIHelper.ShiftToggle(markers, lastSelected, clickedMarker, out interiorMarkers, out toggleState);

            interiorMarkers.ForEach((m) => { m.ToggleSelect(currentMode, toggleState); });
            RefreshIssuesCountText();

            lastMarkerToggled = clickedMarker;
        }

        if (IsInMultiSelectMode())
        {
            if (OnMultiSelectedMarkersChanged != null)
            {
                OnMultiSelectedMarkersChanged();
            }
        }
    }

    /// <summary>
    /// markers.Sort is List&lt;T&gt;.Sort, which is not stable, so rows that compare equal may
    /// change places. Afterwards each component's checkable values are refreshed and the view is
    /// focused on the selection. RebuildList passes false because it fires its own event.
    /// </summary>
    public void SortMarkers(bool fireChange = true)
    {
        markers.Sort(MarkerComparer);

        markers.ForEach((m) => m.markerComponent.RefreshCheckableValuesFromData());

        viewBuilder.FocusOnElem(selectedIssueElem, 0, false);

        if (fireChange)
        {
            FireListChanged();
        }
    }

    /// <summary>
    /// Picks the first unfiltered row. When every row is filtered, nothing is selected and no event
    /// fires.
    /// </summary>
    void SelectFirstMarker(bool markersListChanged)
    {
        if (!markers.Any())
        {
            return;
        }

        var marker = markers.Find((m) => { return m.isFiltered == false; });
        if (marker != null)
        {
            SelectMarkerInternalNoClash(marker, markersListChanged);
        }
    }

    public void ClearSelectedMarker()
    {
        ClearSelectedMarkerInternal(markersListChanged: true);
    }

    /// <summary>
    /// DeleteMarkers passes false because it fires its own list-changed event right after.
    /// </summary>
    private void ClearSelectedMarkerInternal(bool markersListChanged)
    {
        SelectMarkerInternalNoClash(null, markersListChanged);
    }

    /// <summary>
    /// Re-selecting the current issue keeps the open clash group and the selected clash. Any other
    /// issue is selected with its clash group closed.
    /// </summary>
    public void SelectIssueAndPreserveCurrentClashModeIfTheSame(MarkerComponent comp)
    {
        var marker = FindBy(comp);
        if (marker != null)
        {
            if (selectedIssueElem != null && selectedIssueElem.markerComponent == comp)
            {
                SelectMarkerInternal(marker, isClashGroupMode, selectedClashId, forceRefreshClashList: false, markersListChanged: false);
            }
            else
            {
                SelectMarkerInternalNoClash(marker, markersListChanged: false);
            }
        }
    }

    /// <summary>
    /// When opening, the first clash of the component's selectedData is preselected.
    /// SelectMarkerInternal falls back to closing the group if the issue has no clashes.
    /// </summary>
    public void ToggleClashMode(MarkerComponent comp, bool openClashMode)
    {
        var marker = FindBy(comp);
        if (marker != null)
        {
            ClashPair? clashId = null;
            if (openClashMode)
            {
                clashId = MarkersHelper.CreateClashIDs(comp.selectedData, indx: 0);
            }

            SelectMarkerInternal(marker, openClashMode, clashId, forceRefreshClashList: false, markersListChanged: false);
        }
    }


    public void SelectMarker(MarkerComponent comp, bool openClashMode, ClashPair? clashId)
    {
        var marker = FindBy(comp);
        if (marker != null)
        {
            SelectMarkerInternal(marker, openClashMode, clashId, forceRefreshClashList: false, markersListChanged: false);
        }
    }

    void SelectMarkerInternalNoClash(MarkerElement2 marker, bool markersListChanged)
    {
        SelectMarkerInternal(marker, openClashMode: false, clashId: null, forceRefreshClashList: false, markersListChanged: markersListChanged);
    }

    /// <summary>
    /// The previous issue, clash and mode are captured first, because selectedClash and
    /// isClashGroupMode are derived from the row state that this method changes.
    /// </summary>
    void SelectMarkerInternal(MarkerElement2 marker, bool openClashMode, ClashPair? clashId, bool forceRefreshClashList, bool markersListChanged)
    {
        var prevSelectedIssueElem = selectedIssueElem;
        var prevSelectedClash = selectedClash;

        bool prevClashMode = isClashGroupMode;

        // Clearing an already empty selection is a no-op and sends no event.
        if (selectedIssueElem == marker && marker == null)
        {
            return;
        }

        // A request to open the clash group of an issue without clashes becomes a plain selection.
        if (openClashMode)
        {
            bool hasClashes = marker != null ? MarkersHelper.HasClashes(marker.markerComponent.selectedData) : false;
            if (!hasClashes)
            {
                openClashMode = false;
            }
        }

        bool sameMarker = (selectedIssueElem == marker);

        // When switching issues, the old row loses its highlight, closes its clash group and its
        // component is no longer marked as selected. Re-selecting the same row keeps these.
        if (!sameMarker && selectedIssueElem != null)
        {
            selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.NONE);
            selectedIssueElem.ToggleClashGroup(false);
            selectedIssueElem.markerComponent.IsSelectedInMainList.Value = false;
        }

        selectedIssueElem = marker;
        lastMarkerToggled = selectedIssueElem;

        if (selectedIssueElem != null)
        {
            selectedIssueElem.markerComponent.IsSelectedInMainList.Value = true;

            selectedIssueElem.ToggleClashGroup(openClashMode);
            if (openClashMode)
            {
                // The scroll is saved only when entering clash mode from normal mode. Moving
                // between clashes while a group is already open keeps the first saved value.
                if (!prevClashMode)
                {
                    lastScrollposWhenOpenClashGroup = viewBuilder.GetScrollPosition();
                }

                // While the group is open, the custom issue filter is narrowed to this one issue's
                // GUID.
                Singleton<IssueFiltersPanel>.Instance.SetCustomIssuesFilter(
                    new HashSet<System.Guid> { selectedIssueElem.markerComponent.data.GUID });

                OpenClashGroup(selectedIssueElem, clashId, forceRefreshClashList);
            }
            else
            {
                CloseClashGroup();
            }


            // Runs after ToggleClashGroup, since selectedClash depends on the row's clash group
            // state. STRONG marks the issue itself as viewed. With a clash selected, the issue row
            // gets no highlight.
            if (selectedClash == null)
            {
                selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.STRONG);
            }
            else
            {
                selectedIssueElem.SetHighlight(MarkerElement2.eHighlight.NONE);
            }


            Singleton<Markers2>.Instance.SyncComments(selectedIssueElem.markerComponent.data);
            Singleton<FeaturesHlp>.Instance.FlyMode = true;


            // True only for a selection that did not come from an arrow key, where the previous
            // state was not clash mode and the new row's group is closed. Only then does
            // FocusOnElem get 0.2 instead of 0.
            bool justChangeIssue = !selectedIssueByArrow && !prevClashMode && !selectedIssueElem.isClashGroupOpened;

            // Leaving clash mode restores the saved list scroll before focusing, then forgets the
            // saved value.
            if (prevClashMode && !selectedIssueElem.isClashGroupOpened)
            {
                viewBuilder.SetScrollPosition(lastScrollposWhenOpenClashGroup);
                lastScrollposWhenOpenClashGroup = 0f;
            }

            viewBuilder.FocusOnElem(selectedIssueElem, justChangeIssue ? 0.2f : 0f, false, selectedIssueByArrow);
            selectedIssueByArrow = false;
        }
        else
        {
            CloseClashGroup();
        }


        //scrollview
        bool viewModeChanged = (prevClashMode != isClashGroupMode);

        bool selectedIssueChanged = prevSelectedIssueElem != selectedIssueElem;


        // The scroll view is set to one row height in clash mode and back to 1 outside it, and all
        // rows are re-filtered. This runs on a mode switch, or when a different issue is selected
        // while a group is open.
        if (viewModeChanged || (isClashGroupMode && selectedIssueChanged))
        {
            if (isClashGroupMode)
            {
                scrollView.setHeight(elemHeight);
            }
            else
            {
                scrollView.setHeight(1f);
            }
            RefreshIssuesFilteredState(markers);

            RefreshNoElementsLabel();
        }

        if (viewModeChanged)
        {
            RefreshIssuesCountText();
        }

        //filters
        clashesFilterContainer.setEnabled(isClashGroupMode);
        issuesFilterContainer.setEnabled(!isClashGroupMode);

        // Reported as a same-issue click if the click handler raised the flag or the same row was
        // re-selected.
        bool sameIssueClickedCopy = sameIssueClicked | sameMarker;
        sameIssueClicked = false;

        // Both the previous and the new row are re-filtered after their selection flags change, so
        // each row's filter state is computed with its new selection flag.
        if (prevSelectedIssueElem != null)
        {
            RefreshIssuesFilteredState(new List<MarkerElement2> { prevSelectedIssueElem });
        }
        if (marker != null)
        {
            RefreshIssuesFilteredState(new List<MarkerElement2> { marker });
        }


        if (OnStateChanged != null)
        {
            // The clash change is a reference comparison of ClashModel objects.
            // visibleClashListChanged is always true from here. The visible-rows flag is true on a
            // mode switch or when the caller says the list changed.
            var ev = new ChangeData(
                selectedIssueElem,
                selectedClashId,
                selectedIssueChanged,
                !(prevSelectedClash == selectedClash),
                viewModeChanged,
                viewModeChanged | markersListChanged,
                visibleClashListChanged: true,
                sameIssueClickedCopy
                );
            ev.previousIssueWasNull = prevSelectedIssueElem == null;

            OnStateChanged(ev);
        }


        // The custom filter is cleared when leaving clash mode, after the event has been sent.
        if ((prevClashMode && !isClashGroupMode))
        {
            Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
        }
    }

    /// <summary>
    /// Shows the clash list, fills it from the issue's component (forced when asked), then selects
    /// the given clash, which may be null.
    /// </summary>
    void OpenClashGroup(MarkerElement2 clashGroupIssue, ClashPair? clashToSelect, bool forceRefreshClashList)
    {
        clashList.IsVisible = true;
        clashList.Refresh(clashGroupIssue.markerComponent, forceRefreshClashList);
        clashList.SelectClash(clashToSelect);
    }

    void CloseClashGroup()
    {
        clashList.IsVisible = false;
        clashList.Clear();
    }



    /// <summary>
    /// Reports only that the visible clash list changed. The selection is repeated as it is.
    /// </summary>
    private void ClashList_OnListFilterChanged()
    {
        if (OnStateChanged != null)
        {
            ChangeData ev = new ChangeData(
                    selectedIssueElem,
                    selectedClashId,
                    selectedIssueChanged: false,
                    selectedClashChanged: false,
                    clashModeChanged: false,
                    visibleMarkersListChanged: false,
                    visibleClashListChanged: true,
                    sameIssueClicked: false);

            OnStateChanged(ev);
        }
    }


    /// <summary>
    /// Ignored unless a group is open. The request goes to Markers2 with the camera not moved and
    /// the issue view not applied.
    /// </summary>
    private void ClashList_OnClashClicked(ui.clashgroup.ClashModel clash)
    {
        if (selectedIssueElem == null || !isClashGroupMode)
        {
            return;
        }


        var click = new Markers2.IssueClick(selectedIssueElem.markerComponent, clickedClashGroup: true, clashId: clash.id);
        var view = new Markers2.ApplyIssueView
                (
                    moveCamera: Markers2.IssueCameraOptions.DONT_MOVE,
                    refresh_view: Markers2.IssueViewOptions.DONT_APPLY
                );
        Singleton<Markers2>.Instance.MarkerClicked(click, view);
    }


    /// <summary>
    /// clashList.HandleArrow gives the clash to move to, or null. A different clash id requests
    /// that clash. Because Equals on a null selectedClashId returns false, any result is requested
    /// when no clash is selected. A null result while a clash is selected requests the group with
    /// no clash picked.
    /// </summary>
    void HandleArrowsInClashGroupMode(bool down)
    {
        if (!isClashGroupMode)
        {
            return;
        }

        var elem = clashList.HandleArrow(down);
        if (elem != null)
        {
            if (!selectedClashId.Equals(elem.Value))
            {
                selectedIssueByArrow = true;
                var click = new Markers2.IssueClick(selectedIssueElem.markerComponent, clickedClashGroup: true, clashId: elem.Value);
                var view = new Markers2.ApplyIssueView
                            (
                            moveCamera: Markers2.IssueCameraOptions.DONT_MOVE,
                            refresh_view: Markers2.IssueViewOptions.DONT_APPLY
                            );
                Singleton<Markers2>.Instance.MarkerClicked(click, view);
            }
        }
        else
        {
            if (selectedClashId != null)
            {
                selectedIssueByArrow = true;
                var click = new Markers2.IssueClick(selectedIssueElem.markerComponent, clickedClashGroup: true, clashId: null);
                var view = new Markers2.ApplyIssueView
                            (
                            moveCamera: Markers2.IssueCameraOptions.DONT_MOVE,
                            refresh_view: Markers2.IssueViewOptions.DONT_APPLY
                            );
                Singleton<Markers2>.Instance.MarkerClicked(click, view);
            }
        }
    }

    /// <summary>
    /// Ignored unless a group is open and a clash was given. The selected issue's component and the
    /// clash id go to Markers2.
    /// </summary>
    void ClashList_OnClashDoubleClicked(ui.clashgroup.ClashModel clash)
    {
        if (selectedIssueElem == null || !isClashGroupMode || clash == null)
        {
            return;
        }

        Singleton<Markers2>.Instance.ClashDoubleClickedInGUI(selectedIssueElem.markerComponent, clash.id);
    }

    /// <summary>
    /// Returns null for a null component, and otherwise the first row holding that component
    /// reference, or null if none.
    /// </summary>
    MarkerElement2 FindBy(MarkerComponent comp)
    {
        if (comp == null)
        {
            return null;
        }

        return markers.Where(m => m.markerComponent == comp).FirstOrDefault();
    }
}
