/*
 * Presents one clash test as a row of a table panel. It keeps display values worked out from the
 * test data: clash and group counts, issue totals, access state, status flags, timestamps and the
 * issue automation fields (priority, stamp, stamp colour, assignee, deadline). It also drives
 * three spawned views for that row: the main row, the row of extra columns and the open button.
 * SetContext must come before Create, because spawning and column layout read the context's
 * prefabs, parents and headers. Create spawns the views, draws them, subscribes to their events
 * and links their button state controllers, and Release undoes this. The static helper at the end
 * matches search set pairs, captions grouping modes and inspects grid and level customization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using static ralveto.Project.Props5.Search;
using vim;
using ui6;
using services;
using Evvirel.Clashes;
using ClashDetection.IssueAutomation;
using CDEvvirel = Evvirel.Clashes;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using Date;
using SelInspector;
using Color = UnityEngine.Color;

namespace ClashDetection.TestPanel
{
    using Marker = vim.Marker;
    /// <summary>
    /// Row model for the panel. The height member meets IDrawableCustomHeight, and the public
    /// events pass on user input from whichever of its views received it.
    /// </summary>
    public class ClashTestDataWrapper : IDrawableCustomHeight
    {
        #region props

        public bool IsDataDirty;
        /// <summary>
        /// Set only through Refresh. Many members (RefreshVisual, the Refresh*Field methods,
        /// GetSyncWithITState, GetSerializable) read Data without a null check, so they need a
        /// non-null test.
        /// </summary>
        public ClashesAPI.IClashesTest Data;

        /// <summary>
        /// Falls back to Guid.Empty when there is no data, so the property never throws before a
        /// test is assigned.
        /// </summary>
        public Guid GUID => Data?.GUID ?? Guid.Empty;
        public string Name => Data?.Name ?? String.Empty;

        public eAccessState AccessState { get; private set; }
        /// <summary>
        /// The lock author, or an empty string when there is no data or no author;
        /// GetAccessStateCaption resolves it to a user name.
        /// </summary>
        public string BlockedBy => Data?.LockAuthor ?? String.Empty;
        /// <summary>
        /// The counters from here through Issues are filled by RefreshStat from the revision
        /// statistics and stay at zero while the test has no revision.
        /// </summary>
        public int Clashes { get; private set; }
        public int Groups { get; private set; }
        public int Clashing { get; private set; }
        public int Resolved { get; private set; }
        public int New { get; private set; }
        /// <summary>
        /// Cached result of GetCDStatus, updated by RefreshCDStatus; the CDStatus column draws from
        /// this cached value.
        /// </summary>
        public bool isCDStateActual { get; private set; }
        public int Issues { get; private set; }

        public Marker.PriorityEnum Priority { get; private set; }
        public string StampAbbr { get; private set; }
        public Color StampColor { get; private set; }
        public string Assignee { get; private set; }
        public bool IsVisible { get; private set; }
        public DerivativeDateData Deadline { get; private set; }

        public string CreatedAt { get; private set; }
        public string CreatedBy { get; private set; }
        public string ClashDetectionAt { get; private set; }
        public string ClashDetectionBy { get; private set; }
        public string SyncedWithITAt { get; private set; }
        public string SyncedWithITBy { get; private set; }

        public List<SetRef> SetsA { get; private set; }
        public List<SetRef> SetsB { get; private set; }

        /// <summary>
        /// Every row reports the same shared UI element height, whatever its content.
        /// </summary>
        public float height => HelperV5.UIElementHeight;
        public bool IsSelected { get; private set; }

        #endregion



        #region Vars

        private MainRowElement mainView;
        private ClashTestRowElement addView;
        private ButtonOpenElement buttonColumnView;

        /// <summary>
        /// All three views exist together or none does; most view methods check this flag and do
        /// nothing when it is false.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null && buttonColumnView != null;

        /// <summary>
        /// Copied in by SetContext; the order of Headers sets the column order used for drawing and
        /// layout.
        /// </summary>
        private Context context;

        /// <summary>
        /// Built with RefreshOnTick off. It groups the button state controllers of the add view and
        /// the main view so they can be managed together, and it is cleared on Release.
        /// </summary>
        private ButtonStatesAggregator buttonStatesAggregator;
        public bool isFiltered { get; set; }

        /// <summary>
        /// Prefabs, parent transforms and column headers needed to spawn and lay out the row's
        /// views.
        /// </summary>
        public struct Context
        {
            public List<ClashTestHeaderPresenter> Headers;
            public MainRowElement MainRowPrefab;
            public ClashTestRowElement AddRowElementPrefab;
            public ButtonOpenElement ButtonRowPrefab;
            public Transform MainRowParent;
            public Transform AddRowParent;
            public Transform ButtonRowParent;
        }

        #endregion

        #region Events
        public event Action OnClick;
        public event Action OnToggleClick;
        public event Action OnOpenButtonClicked;
        public event Action OnRightClicked;

        public event Action OnDoubleClicked;
        #endregion

        #region UI

        /// <summary>
        /// Refresh runs before the aggregator is created. No views exist yet, so every column
        /// refresh on this path returns early and the aggregator is never reached.
        /// </summary>
        public ClashTestDataWrapper(ClashesAPI.IClashesTest data)
        {
            Refresh(data);
            buttonStatesAggregator = new ButtonStatesAggregator()
            {
                RefreshOnTick = false
            };
        }

        public void SetIsVisible(bool value)
        {
            IsVisible = value;
        }

        public void SetContext(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Does nothing while views already exist, so a repeated call never spawns twice. Draw,
        /// subscribe and controller linking run only after all three spawns, because each step
        /// expects every view to be present.
        /// </summary>
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                SpawnMainView();
                SpawnAddView();
                SpawnButtonOpenView();



                RefreshVisual();
                Subscribe();
                RefreshButtonStateAggregatorControllers();
            }
        }

        /// <summary>
        /// Handlers are removed before the views are recycled, so a reused pooled view cannot call
        /// back into this wrapper; the fields are then nulled, which makes IsViewExist false.
        /// </summary>
        public void Release()
        {
            if (IsViewExist)
            {
                Unsubscribe();
                mainView.Recycle();
                mainView = null;
                addView.Recycle();
                addView = null;
                buttonColumnView.Recycle(true);
                buttonColumnView = null;
                buttonStatesAggregator.Clear();
            }
        }

        /// <summary>
        /// Applies the stored selection to all three views, so a selection made before Create is
        /// shown once the views appear. It then redraws and lays out every column.
        /// </summary>
        public void RefreshVisual()
        {
            if (IsViewExist)
            {
                mainView.SetName(Data.Name);
                mainView.SetIsSelected(IsSelected);
                addView.SetIsSelected(IsSelected);
                buttonColumnView.SetIsSelected(IsSelected);
                RefreshColumns();
            }
        }

        /// <summary>
        /// The same coordinates go to each view; the views sit under the separate parents given in
        /// the context.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, y);
                addView.SetPosition(x, y);
                buttonColumnView.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Draws each header's column and only then lays them out, so the widths and positions
        /// apply to columns that already hold content.
        /// </summary>
        private void RefreshColumns()
        {
            foreach (var header in context.Headers)
            {
                RefreshColumnVisual(header.Type);
            }

            RefreshColumnSizeAndPosition();
        }

        /// <summary>
        /// Moves the cached value for one column type into its view; an unknown type is logged, not
        /// thrown.
        /// </summary>
        public void RefreshColumnVisual(eHeaderType headerType)
        {
            if (!IsViewExist)
            {
                return;
            }

            switch (headerType)
            {
                case eHeaderType.Access:
                    {
                        // An empty caption (state OK) also clears the tooltip, so only rows with a
                        // notable access state show the checkout explanation.
                        var state = GetAccessStateCaption();
                        addView.AccessColumn.Refresh(state, AccessState);
                        if(string.IsNullOrEmpty(state))
                            addView.AccessColumn.SetTooltipCaption(string.Empty);
                        else
                            addView.AccessColumn.SetTooltipCaption(GetAccessStateTooltipCaption());
                    }
                    break;

                case eHeaderType.Clashes:
                    addView.ClashesColumn.Refresh(Clashes.ToString());
                    break;

                case eHeaderType.Groups:
                    addView.GroupsColumn.Refresh(Groups.ToString());
                    break;

                case eHeaderType.Clashing:
                    // Clashing and Resolved show group counts, not clash counts, as RefreshStat
                    // assigns them.
                    addView.ClashingColumn.Refresh(Clashing.ToString(), true, SerializedDataHolder.Instance.CDSquareFrameSprite, SerializedDataHolder.Instance.CDClashingSprite, Color.white, null);
                    break;

                case eHeaderType.Resolved:
                    addView.ResolvedColumn.Refresh(Resolved.ToString(), true, SerializedDataHolder.Instance.CDSquareFrameSprite, SerializedDataHolder.Instance.CDNotClashingSprite, Color.white, null);
                    break;

                case eHeaderType.New:
                    addView.NewColumn.Refresh(New.ToString(), true, SerializedDataHolder.Instance.CDRoundFrameSprite, SerializedDataHolder.Instance.CDNewClashSprite, SerializedDataHolder.Instance.CDColorGreen, null);
                    break;

                case eHeaderType.ITSync:
                    {
                        // A single flag picks the state sprite, the colour and the tooltip
                        // together, so all three always agree.
                        var syncWithIT = GetSyncWithITState();
                        var frameSprite = SerializedDataHolder.Instance.CDSquareFrameSprite;
                        var stateSprite = syncWithIT ? SerializedDataHolder.Instance.CDITSyncedSprite : SerializedDataHolder.Instance.CDITNotSyncedSprite;
                        var color = syncWithIT ? SerializedDataHolder.Instance.CDColorGreen : SerializedDataHolder.Instance.CDColorBlack;
                        var tooltip = syncWithIT ? UserText.ClashTestPanel_Headers_IssueTrackerSync_Synced_tip : UserText.ClashTestPanel_Headers_IssueTrackerSync_NotSynced_tip;
                        addView.ITSyncColumn.Refresh(true, frameSprite, stateSprite, color, tooltip);
                    }
                    break;

                case eHeaderType.CDStatus:
                    {
                        var frameSprite = SerializedDataHolder.Instance.CDSquareFrameSprite;
                        // The up-to-date state reuses the synced sprite from the IT sync column;
                        // only the out-of-date state has its own sprite.
                        var stateSprite = isCDStateActual ? SerializedDataHolder.Instance.CDITSyncedSprite : SerializedDataHolder.Instance.CDClashDetectionNotSyncedSprite;
                        var color = isCDStateActual ? SerializedDataHolder.Instance.CDColorGreen : SerializedDataHolder.Instance.CDColorBlack;
                        var tooltip = isCDStateActual ? UserText.ClashTestPanel_Headers_ClashDetectionStatus_Synced_Tip : UserText.ClashTestPanel_Headers_ClashDetectionStatus_NotSynced_Tip;

                        addView.CDStatusColumn.Refresh(true, frameSprite, stateSprite, color, tooltip);
                    }
                    break;
                case eHeaderType.Priority:
                    addView.PriorityColumn.Refresh(this.Priority);
                    break;
                case eHeaderType.Stamp:
                    {
                        // stamp attributes
                        string tooltip = null;
                        // The stamp is looked up only for a non-empty abbreviation. If none is
                        // found the tooltip stays null, while the abbreviation and colour are
                        // still shown.
                        StampType stamp = String.IsNullOrEmpty(this.StampAbbr) ? null : LSingleton<Stamps>.Instance.GetStampByABR(this.StampAbbr);
                        if (stamp != null)
                        {
                            tooltip = stamp.vimStampData.Title;
                        }


                        addView.StampColumn.Refresh(this.StampAbbr, this.StampColor, tooltip);
                    }
                    break;
                case eHeaderType.Assignee:
                    // Assignee holds an email from the automation data; the column shows the user
                    // name derived from it.
                    addView.AssigneeColumn.Refresh(MarkersHelper.GetUserName(Assignee));
                    break;
                case eHeaderType.Deadline:
                    addView.DeadlineColumn.Refresh(GetDeadlineCaption());
                    break;
                case eHeaderType.Issues:
                    addView.IssuesColumn.Refresh(Issues.ToString());
                    break;
                case eHeaderType.CreatedAt:
                    addView.CreatedAtColumn.Refresh(CreatedAt);
                    break;
                case eHeaderType.CreatedBy:
                    addView.CreatedByColumn.Refresh(CreatedBy);
                    break;
                case eHeaderType.ClashDetectionAt:
                    addView.ClashDetectionAtColumn.Refresh(ClashDetectionAt);
                    break;
                case eHeaderType.ClashDetectionBy:
                    addView.ClashDetectionByColumn.Refresh(ClashDetectionBy);
                    break;
                case eHeaderType.SyncWithITAt:
                    addView.SyncedWithITAtColumn.Refresh(SyncedWithITAt);
                    break;
                case eHeaderType.SyncWithITBy:
                    addView.SyncedWithITByColumn.Refresh(SyncedWithITBy);
                    break;
                default:
                    Debug.LogError($"Unhandled column {headerType}");
                    break;
            }
        }


        /// <summary>
        /// Collects the add view's controllers plus the main row's single controller; the open
        /// button view is not linked.
        /// </summary>
        private void RefreshButtonStateAggregatorControllers()
        {
            if (IsViewExist)
            {
                var controllers = addView.GetButtonStateControllers();
                controllers.Add(mainView.ButtonStateController);
                buttonStatesAggregator.LinkControllers(controllers.ToArray());
            }
        }

        #endregion



        #region Spawn

        /// <summary>
        /// Each spawn method spawns only when its field is null, so a half-built set of views is
        /// completed, not duplicated.
        /// </summary>
        private void SpawnMainView()
        {
            if (mainView == null)
            {
                mainView = context.MainRowPrefab.Spawn(context.MainRowParent);
            }
        }

        private void SpawnAddView()
        {
            if (addView == null)
            {
                addView = context.AddRowElementPrefab.Spawn(context.AddRowParent);
            }
        }

        private void SpawnButtonOpenView()
        {
            if (buttonColumnView == null)
            {
                buttonColumnView = context.ButtonRowPrefab.Spawn(context.ButtonRowParent);
            }
        }

        #endregion

        #region Selection
        /// <summary>
        /// The flag is stored even without views, so Create and RefreshVisual can apply it later.
        /// </summary>
        public void SetIsSelected(bool value)
        {
            IsSelected = value;

            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
                buttonColumnView.SetIsSelected(value);
            }
        }
        #endregion

        #region Refresh

        public void RefreshColumnSizeAndPosition()
        {
            if (IsViewExist)
            {
                RefreshAddColumnView();
            }
        }

        /// <summary>
        /// Walks the headers left to right, adding up x. Example: enabled headers of width 100 and
        /// 80 with a disabled one between them give positions 0 and 100.
        /// </summary>
        public void RefreshAddColumnView()
        {
            if (addView != null)
            {
                var x = 0f;
                foreach (var item in context.Headers)
                {
                    x = RefreshColumnPosition(x, item);

                }
            }
        }


        /// <summary>
        /// A disabled header hides its column and takes no width. An enabled header whose view is
        /// absent also hides the column but still advances x by its width. When the add view has no
        /// column for this type, x comes back unchanged.
        /// </summary>
        private float RefreshColumnPosition( float x, ClashTestHeaderPresenter header)
        {
            var column = addView.GetColumnByType(header.Type);
            if (column != null)
            {
                if (header.IsEnabled)
                {
                    if (header.IsViewExist)
                    {
                        column.SetMinWidth(header.MinWidth);
                        column.SetWidth(header.Width);
                        column.SetPosition(x);
                        column.SetIsActive(true);
                    }
                    else
                    {
                        column.SetIsActive(false);
                    }
                    x += header.Width;
                }
                else
                {
                    column.SetIsActive(false);
                }
            }

            return x;
        }

        #endregion

        #region UI Col
        /// <summary>
        /// Null when no deadline is set, which leaves the deadline column without a caption.
        /// </summary>
        private string GetDeadlineCaption()
        {
            if (Deadline != null)
            {
                return DateDataHelper.GetCaption(this.Deadline);
            }
            return null;
        }

        /// <summary>
        /// Converts to local time here, then formats with the helper that does no further
        /// conversion, so the shift happens exactly once.
        /// </summary>
        protected string DateTimeToString(DateTime dt)
        {
            dt = dt.ToLocalTime();
            return Markers2.GetDateTimeStringNoLocalConvert(dt, true, false, " ");
        }


        #endregion


        #region Subscriptions

        /// <summary>
        /// Click, right-click and double-click from the main and add views go to the same handlers.
        /// Toggle comes only from the main view and the open event only from the button view.
        /// Unsubscribe must mirror this list exactly.
        /// </summary>
        private void Subscribe()
        {
            mainView.OnClicked += ClickHandler;
            mainView.OnToggleClicked += ToggleClickHandler;
            mainView.OnRightClicked += RightClickHandler;
            mainView.OnDoubleClicked += DoubleClickHandler;

            addView.OnClicked += ClickHandler;
            addView.OnRightClicked += RightClickHandler;
            addView.OnDoubleClicked += DoubleClickHandler;

            buttonColumnView.OnClick += OpenButtonClickHandler;
        }

        private void Unsubscribe()
        {
            mainView.OnClicked -= ClickHandler;
            mainView.OnToggleClicked -= ToggleClickHandler;
            mainView.OnRightClicked -= RightClickHandler;
            mainView.OnDoubleClicked -= DoubleClickHandler;

            addView.OnClicked -= ClickHandler;
            addView.OnRightClicked -= RightClickHandler;
            addView.OnDoubleClicked -= DoubleClickHandler;

            buttonColumnView.OnClick -= OpenButtonClickHandler;
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Each handler passes a view event on to the matching public event without arguments; with
        /// no listeners attached nothing happens.
        /// </summary>
        private void DoubleClickHandler()
        {
            OnDoubleClicked?.Invoke();
        }

        private void RightClickHandler()
        {
            OnRightClicked?.Invoke();
        }

        private void ClickHandler()
        {
            OnClick?.Invoke();
        }

        private void ToggleClickHandler()
        {
            OnToggleClick?.Invoke();
        }

        private void OpenButtonClickHandler()
        {
            OnOpenButtonClicked?.Invoke();
        }
        #endregion

        #region Refresh data
        /// <summary>
        /// Recomputes the cached flag even when there is no view, so the value is current when the
        /// column is drawn later.
        /// </summary>
        public void RefreshCDStatus()
        {
            isCDStateActual = GetCDStatus();
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.CDStatus);
            }
        }

        /// <summary>
        /// Example: 5 clashing and 3 resolved clashes give Clashes 8; 2 clashing and 1 resolved
        /// groups give Groups 3, Clashing 2 and Resolved 1. Issues adds up the in-progress, open
        /// and solved counts.
        /// </summary>
        public void RefreshStat(SClashesTestStat stat)
        {
            this.Clashes = stat.ClashesClashing + stat.ClashesResolved;
            this.Groups = stat.GroupsClashing + stat.GroupsResolved;
            this.Clashing = stat.GroupsClashing;
            this.Resolved = stat.GroupsResolved;
            this.New = stat.GroupsNew;
            this.Issues = stat.IssueInprogress + stat.IssueOpen + stat.IssueSolved;
            if(IsViewExist)
            {
                RefreshClashStatsView();
            }
        }

        /// <summary>
        /// Replaces the test object and rebuilds every cached field from it.
        /// </summary>
        public void Refresh(ClashesAPI.IClashesTest data)
        {
            Data = data;
            RefreshByCurrentData();
        }

        /// <summary>
        /// The automation fields are reset first, so a test without automation shows empty values
        /// instead of stale ones. The stamp colour is recomputed right after the abbreviation is
        /// cleared.
        /// </summary>
        public void RefreshByCurrentData()
        {
            Priority = 0;
            StampAbbr = String.Empty;
            RefreshStampColor();
            Deadline = null;
            Assignee = String.Empty;



            // Statistics are read only when a revision exists; otherwise the previous counters are
            // kept.
            if (Data?.Revision != null)
            {
                RefreshStat(Data.Revision.Stat);
            }

            if (Data != null)
            {
                // refresh Time Data
                CreatedAt = ClashDetectionDataHelper.DateTimeToString(Data.Created);
                CreatedBy = ClashDetectionDataHelper.GetUserNameFromEMail(Data.Autor);

                // Without a revision the four revision timestamp and author fields keep whatever
                // values they already had.
                if (Data.Revision != null)
                {
                    ClashDetectionAt = ClashDetectionDataHelper.DateTimeToString(Data.Revision.ClashDetectionAt);
                    ClashDetectionBy = ClashDetectionDataHelper.GetUserNameFromEMail(Data.Revision.ClashDetectionBy);
                    SyncedWithITAt = ClashDetectionDataHelper.DateTimeToString(Data.Revision.SyncITAt);
                    SyncedWithITBy = ClashDetectionDataHelper.GetUserNameFromEMail(Data.Revision.SyncITBy);
                }

                // Access state and the status flag are recomputed on each refresh because they
                // depend on lock, local and revision state.
                AccessState = GetAccessState();
                RefreshCDStatus();


                // refresh Automation data
                var automation = Data.Revision?.Customization?.IssueAutomation;
                if (automation != null)
                {
                    // A missing priority becomes 0, which is also the reset value set at the top.
                    var priority = IssueAutomationHelper.GetSimpleAutomationPriority(automation.Value);
                    Priority = priority == null ? 0 : priority.Value;
                    StampAbbr = automation.Value.Stamp;
                    Deadline = IssueAutomationHelper.GetSimpleAutomationDeadline(automation.Value);
                    Assignee = IssueAutomationHelper.GetSimpleAutomationAssigneeEmail(automation.Value);
                }

                // The false flag asks the customization for the A side and true for the B side;
                // ClashTestHelper compares these lists by GUID.
                SetsA = GetListOfSearchSet(Data, false);
                SetsB = GetListOfSearchSet(Data, true);

            }
        }


        /// <summary>
        /// Returns an empty list instead of null when the revision or customization is missing.
        /// </summary>
        List<SetRef> GetListOfSearchSet(ClashesAPI.IClashesTest clashTest, bool B)
        {
            if(clashTest == null || clashTest.Revision == null || clashTest.Revision.Customization == null)
            {
                return new List<SetRef>();
            }
            return clashTest.Revision.Customization.SearchSets(B);
        }

        /// <summary>
        /// Updates the state and redraws the access column; with no views the redraw returns early.
        /// </summary>
        public void RefreshAccessState()
        {
            AccessState = GetAccessState();
            RefreshColumnVisual(eHeaderType.Access);
        }

        /// <summary>
        /// Reads the stamp abbreviation again and then recomputes its colour, since the colour
        /// depends on the stamp. Priority, assignee and deadline are then re-read from the same
        /// automation data, each redrawing its own column.
        /// </summary>
        public void RefreshStampFields()
        {
            var stampAutomation = Data?.Revision?.Customization?.IssueAutomation;
            StampAbbr = stampAutomation != null ? stampAutomation.Value.Stamp : String.Empty;
            RefreshStampColor();
            RefreshColumnVisual(eHeaderType.Stamp);
            RefreshPriorityField();
            RefreshAssigneeField();
            RefreshDeadlineField();
        }
        /// <summary>
        /// Needs non-null Data. Priority falls back to 0 when there is no automation or no priority
        /// in it.
        /// </summary>
        public void RefreshPriorityField()
        {
            Priority = 0;
            var automation = Data.Revision?.Customization?.IssueAutomation;
            if (automation != null)
            {
                var priority = IssueAutomationHelper.GetSimpleAutomationPriority(automation.Value);
                Priority = priority == null ? 0 : priority.Value;
            }

            RefreshColumnVisual(eHeaderType.Priority);
        }

        /// <summary>
        /// Needs non-null Data. The assignee stays empty when there is no automation.
        /// </summary>
        public void RefreshAssigneeField()
        {
            Assignee = String.Empty;
            var automation = Data.Revision?.Customization?.IssueAutomation;
            if (automation != null)
            {
                Assignee = IssueAutomationHelper.GetSimpleAutomationAssigneeEmail(automation.Value);
            }

            RefreshColumnVisual(eHeaderType.Assignee);
        }

        /// <summary>
        /// Needs non-null Data. The deadline stays null when there is no automation, and
        /// GetDeadlineCaption then yields null.
        /// </summary>
        public void RefreshDeadlineField()
        {
            Deadline = null;
            var automation = Data.Revision?.Customization?.IssueAutomation;
            if (automation != null)
            {
                Deadline = IssueAutomationHelper.GetSimpleAutomationDeadline(automation.Value);
            }

            RefreshColumnVisual(eHeaderType.Deadline);
        }

        /// <summary>
        /// Starts from the colour converted from colour index -1. With automation present, an
        /// unknown stamp gives ColorsDef.wb_def, and a known stamp gives its own colour or its
        /// category's. The stamp column is redrawn only when the colour changes. StampColor begins
        /// as the default Color, so the first call assigns it unless the result equals that
        /// default.
        /// </summary>
        public void RefreshStampColor()
        {
            Color prevValue = StampColor;

            // color by stamp
            Color finalColor = ColorsDef.ConvertToColor(MarkupHelper.Convert2ColorEnum(color: -1));
            var automation = Data?.Revision?.Customization?.IssueAutomation;
            if (automation != null)
            {
                var stamp = LSingleton<Stamps>.Instance.GetStampByABR(automation.Value.Stamp);
                if (stamp == null)
                {
                    finalColor = ColorsDef.wb_def;
                }
                else
                {
                    finalColor = ColorsDef.ConvertToColor(StampsHelper.GetColorOrDefault(stamp.vimStampData, stamp.vimCategoryData));
                }
            }

            if (prevValue != finalColor)
            {
                StampColor = finalColor;
                RefreshColumnVisual(eHeaderType.Stamp);
            }
        }

        /// <summary>
        /// Redraws only the columns fed by RefreshStat.
        /// </summary>
        public void RefreshClashStatsView()
        {
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.Clashes);
                RefreshColumnVisual(eHeaderType.Clashing);
                RefreshColumnVisual(eHeaderType.Groups);
                RefreshColumnVisual(eHeaderType.New);
                RefreshColumnVisual(eHeaderType.Resolved);
            }
        }

        /// <summary>
        /// Redraws only the columns fed by the issue automation data.
        /// </summary>
        public void RefreshCustomizationView()
        {
            if (IsViewExist)
            {
                RefreshColumnVisual(eHeaderType.Stamp);
                RefreshColumnVisual(eHeaderType.Assignee);
                RefreshColumnVisual(eHeaderType.Priority);
                RefreshColumnVisual(eHeaderType.Deadline);
            }
        }

        /// <summary>
        /// Uses Name, which falls back to an empty string when there is no data.
        /// </summary>
        public void RefreshName()
        {
            if(IsViewExist)
            {
                mainView.SetName(Name);
            }
        }

        #endregion

        #region Raw data obtaining
        /// <summary>
        /// Precedence is: no edit rights, then lock state, then local test, then OK. A locked local
        /// test therefore reports Editing or LockedByUser, never LocalTest. Data must be non-null
        /// once the rights check passes.
        /// </summary>
        private eAccessState GetAccessState()
        {
            if (!ClashTestsRightsHelper.HasRightsToEditClashTest(this))
            {
                return eAccessState.NoPermission;
            }


            if (Data.IsLocked)
            {
                if (Data.IsLockedByMe)
                {
                    return eAccessState.Editing;
                }
                else
                {
                    return eAccessState.LockedByUser;
                }
            }
            else
            {
                if (Data.IsLocal)
                {
                    return eAccessState.LocalTest;
                }
            }
            return eAccessState.OK;
        }

        /// <summary>
        /// OK gives an empty string, which RefreshColumnVisual uses to clear the access tooltip. A
        /// locked test shows the name resolved from the lock author.
        /// </summary>
        public string GetAccessStateCaption()
        {
            switch (AccessState)
            {
                case eAccessState.OK:
                    return String.Empty;
                case eAccessState.LockedByUser:
                    return Singleton<AccountController>.Instance.GetUserName(BlockedBy);
                case eAccessState.NoPermission:
                    return UserText.ClashTestPanel_NoPermission;
                case eAccessState.Editing:
                    return UserText.ClashTestPanel_YouEditingNow;
                case eAccessState.LocalTest:
                    return UserText.ClashTestPanel_NewClashTest;
                default:
                    Debug.LogError("Unhandled access state");
                    return string.Empty;
            }
        }

        public string GetAccessStateTooltipCaption()
        {
            return ClashDetectionDataHelper.GetAccessStateCheckoutPanelCaption(this);
        }

        /// <summary>
        /// Returns null, not an empty list, when the revision, customization or grouping items are
        /// missing, so callers must check for null.
        /// </summary>
        public List<ClashesAPI.GroupingItem> GetGroupingItems()
        {
            List<ClashesAPI.GroupingItem> items = null;

            if (Data.Revision?.Customization?.Grouping.Items != null)
            {
                items = Data.Revision.Customization.Grouping.Items;
            }

            return items;
        }

        /// <summary>
        /// A local test is never reported as synced. Otherwise the test counts as synced only when
        /// the result state last sent to the issue tracker equals the revision's current result
        /// state.
        /// </summary>
        public bool GetSyncWithITState()
        {
            if (Data.IsLocal)
            {
                return false;
            }
            if (Data.Revision != null)
            {
                return Data.LastITSyncedResultState.Equals(Data.Revision.ResultState);
            }
            return false;
        }

        /// <summary>
        /// Up to date only when the revision's 3D result state matches the project's current scene
        /// state and both the selection and rule states of the customization match those the result
        /// was computed from. The local checks run only after the null guard below, so they can
        /// read Revision directly.
        /// </summary>
        bool GetCDStatus()
        {
            bool isScene3dStateActual()
            {
                return Data.Revision.Result3dState.Equals(SceneBuilder.Instance.project.Scene3dState);
            }

            bool isClashRuleActual()
            {
                if (!Data.Revision.CustomizationSelectionState.Equals(Data.Revision.ResultSelectionState))
                {
                    return false;
                }
                return Data.Revision.CustomizationRuleState.Equals(Data.Revision.ResultRuleState);
            }

            if (Data.Revision == null || SceneBuilder.Instance == null || SceneBuilder.Instance.project == null)
            {
                return false;
            }
            return isScene3dStateActual() && isClashRuleActual();
        }
        #endregion

        /// <summary>
        /// Builds an export snapshot. Missing revision dates become DateTime.MinValue and status
        /// flags are written as 1 or 0. The CD status is computed again here instead of read from
        /// the cached flag. Data must be non-null.
        /// </summary>
        public SClashesTestWrapper GetSerializable()
        {
            SClashesTestWrapper wrapper = new SClashesTestWrapper()
            {
                TestName = this.Name,
                AssigneeDefault = ClashDetectionDataHelper.GetUserNameForExport(this.Assignee),
                PriorityDefault = (int)this.Priority,
                DeadlineDefault = this.Deadline != null ? DateDataHelper.GetCaption(this.Deadline) : null,
                CreatedDate = this.Data.Created,
                CreatedBy = ClashDetectionDataHelper.GetUserNameForExport(this.Data.Autor),
                LastClashRunDate = this.Data.Revision?.ClashDetectionAt ?? DateTime.MinValue,
                LastClashRunBy = ClashDetectionDataHelper.GetUserNameForExport(this.Data.Revision?.ClashDetectionBy),
                LastIssueSyncDate = this.Data.Revision?.SyncITAt ?? DateTime.MinValue,
                LastIssueSyncBy = ClashDetectionDataHelper.GetUserNameForExport(this.Data.Revision?.SyncITBy),
                ClashDetectionStatus = this.GetCDStatus() ? 1 : 0,
                IssueTrackerSyncStatus = this.GetSyncWithITState() ? 1 : 0,
                LockedBy = ClashDetectionDataHelper.GetUserNameForExport(this.BlockedBy),
                ClashesCount = this.Clashes,
                GroupsCount = this.Groups,
                ClashingCount = this.Clashing,
                ResolvedCount = this.Resolved,
                NewCount = this.New,
                IssuesCount = this.Issues,
                StampDefault = ClashDetectionDataHelper.GetStampNameForExport(this.StampAbbr),
            };

            return wrapper;
        }
    }


    /// <summary>
    /// Extension and query helpers for clash test rows and grouping captions.
    /// </summary>
    public static class ClashTestHelper
    {
        /// <summary>
        /// Matches the pair in either direction. Example: a test with A holding X and B holding Y
        /// matches both (X, Y) and (Y, X). Rows whose set lists were never filled return false.
        /// </summary>
        public static bool ClashTestContaingsPairOfSets(ClashTestDataWrapper data, MarkerSearchSet setA, MarkerSearchSet setB)
        {
            if (data.SetsA == null || data.SetsB == null)
            {
                return false;
            }

            if (data.SetsA.Find(s => s.GUID.Equals(setA.GUID)) != null &&
                data.SetsB.Find(s => s.GUID.Equals(setB.GUID)) != null)
            {
                return true;
            }

            if (data.SetsA.Find(s => s.GUID.Equals(setB.GUID)) != null &&
                data.SetsB.Find(s => s.GUID.Equals(setA.GUID)) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a grouping-by-selection mode to its user caption; an unknown value logs an error
        /// and gives an empty string.
        /// </summary>
        public static string GetCaption(this CDEvvirel.SGroupingBySelection.SelectionEnum value)
        {
            string result;
            switch (value)
            {
                case CDEvvirel.SGroupingBySelection.SelectionEnum.ElementA:
                    result = UserText.ClashTestInfo_Grouping_ElementA;
                    break;
                case CDEvvirel.SGroupingBySelection.SelectionEnum.ElementB:
                    result = UserText.ClashTestInfo_Grouping_ElementB;
                    break;
                case CDEvvirel.SGroupingBySelection.SelectionEnum.GeometryA:
                    result = UserText.ClashTestInfo_Grouping_GeometryA;
                    break;
                case CDEvvirel.SGroupingBySelection.SelectionEnum.GeometryB:
                    result = UserText.ClashTestInfo_Grouping_GeometryB;
                    break;
                default:
                    result = string.Empty;
                    Debug.LogErrorFormat("Unknown grouping by selection type {0}", value);
                    break;
            }
            return result;
        }

        /// <summary>
        /// The same mapping for grouping-by-property modes, with the same captions and fallback.
        /// </summary>
        public static string GetCaption(this CDEvvirel.SGroupingByProperty.SelectionEnum value)
        {
            string result;
            switch (value)
            {
                case CDEvvirel.SGroupingByProperty.SelectionEnum.ElementA:
                    result = UserText.ClashTestInfo_Grouping_ElementA;
                    break;
                case CDEvvirel.SGroupingByProperty.SelectionEnum.ElementB:
                    result = UserText.ClashTestInfo_Grouping_ElementB;
                    break;
                case CDEvvirel.SGroupingByProperty.SelectionEnum.GeometryA:
                    result = UserText.ClashTestInfo_Grouping_GeometryA;
                    break;
                case CDEvvirel.SGroupingByProperty.SelectionEnum.GeometryB:
                    result = UserText.ClashTestInfo_Grouping_GeometryB;
                    break;
                default:
                    result = string.Empty;
                    Debug.LogErrorFormat("Unknown grouping by selection type {0}", value);
                    break;
            }
            return result;
        }

        /// <summary>
        /// True only when the grid models list has at least one entry with a non-empty entity id; a
        /// missing or empty list gives false.
        /// </summary>
        public static bool IsCustomGridModels(this ClashTestDataWrapper clashTest)
        {
            var grid = clashTest.Data?.Revision?.Customization?.GridModels;
            if (grid != null)
            {
                if (grid.Value.LinkIdNameds != null)
                {
                    if (grid.Value.LinkIdNameds.Count > 0)
                    {
                        return grid.Value.LinkIdNameds.Exists(x => !x.EntityId.IsEmpty);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when a linked level model exists and its entity id is non-empty.
        /// </summary>
        public static bool IsCustomLevelModel(this ClashTestDataWrapper clashTest)
        {
            var levelModel = clashTest.Data?.Revision?.Customization?.LevelModel;
            if (levelModel != null)
            {
                if (levelModel.Value.LinkIdNamed != null)
                {
                    return !levelModel.Value.LinkIdNamed.Value.EntityId.IsEmpty;
                }
            }

            return false;
        }
    }
}
