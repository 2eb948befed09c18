/*
 * Models one row of the clash results panel for either a single clash or a clash group, and drives
 * that row's two pooled view objects: a main row (name, expand, toggle) and an additional row of
 * data columns. SetClash or SetClashGroup copy a snapshot of the API data and the shared panel
 * context into properties. Create then spawns both views from the context prefabs, pushes all
 * state into them through RefreshVisual, and subscribes to their events. View events are re-raised
 * as this object's C# events, so the panel controller makes the actual changes. Recycle and
 * Release tear the views and subscribers down so the instance can be pooled. Group rows keep their
 * sub-clash rows in Children, and several columns show counts taken over those children.
 */
using static Evvirel.Clashes.ClashesAPI;
using vim;
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using ClashDetection.ResultsPanel;
using static SceneBuilder;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace ClashDetection.ResultsPanel
{
    using Marker = vim.Marker;
    using Color = UnityEngine.Color;
    /// <summary>
    /// Subclasses decide whether an instance is a group and supply the clashing state, item lists,
    /// naming, parent link, ignore state and review status. The base class keeps the shared row
    /// state and all view plumbing.
    /// </summary>
    public abstract class ClashBase : ClashHelper.IHighClash<ClashBase>, ClashHelper.ILowClash, IClashData, IAutomatedClash
    {

        #region New ClashDetection Data

        /// <summary>
        /// SetClash sets ClashData and clears ClashGroupData, and SetClashGroup does the reverse.
        /// ClashBaseData always points at whichever of the two was set, so shared members such as
        /// GUID, Name, Number, Box and Camera read through it.
        /// </summary>
        public IClash ClashData = null;  // not null if IsGroup is false
        public IClashGroup ClashGroupData = null; // not null if IsGroup is true
        public IClashBase ClashBaseData = null; // not null if IsGroup is true or false
        #endregion

        #region PROPERTIES

        /// <summary>
        /// The value comes from HelperV5 and is not virtual, so every row reports the same height.
        /// </summary>
        public float Height => HelperV5.UIElementHeight;

        /// <summary>
        /// A sub-clash row is visible only while its parent group is both unfiltered and expanded.
        /// For example, an unfiltered child of a collapsed group gives false.
        /// </summary>
        public bool IsVisible => !IsFiltered && (Parent == null || (!Parent.IsFiltered && Parent.IsExpanded));

        /// <summary>
        /// GUID, Name and Number dereference ClashBaseData without a null check, so they throw
        /// until SetClash or SetClashGroup has run.
        /// </summary>
        public System.Guid GUID => ClashBaseData.GUID;

        public string Name => ClashBaseData.Name;

        /// <summary>
        /// A null Parent marks a top-level row, meaning a main clash or a root group. Many column
        /// methods use Parent != null to pick the sub-clash presentation.
        /// </summary>
        public ClashDetectionGroupDataWrapper Parent
        {
            get;
            protected set;
        }

        public bool IsFiltered
        {
            get;
            protected set;
        }

        /// <summary>
        /// Filled by the subclass's RefreshClashingState. It selects the Clashing column tooltip
        /// for non-group rows.
        /// </summary>
        public eClashState ClashingState
        {
            get;
            protected set;
        }

        /// <summary>
        /// SetClash sets this to 1. SetClashGroup does not assign it.
        /// </summary>
        public int ClashesCount
        {
            get;
            protected set;
        }

        public bool IsApproved
        {
            get;
            protected set;
        }

        public string ApprovedBy
        {
            get;
            protected set;
        }

        public System.DateTime ApprovedAt
        {
            get;
            protected set;
        }

        public bool IsNew
        {
            get;
            protected set;
        }

        /// <summary>
        /// SetClash derives this from IsNew: 1 if the clash is new, 0 otherwise.
        /// </summary>
        public int IsNewCount
        {
            get;
            protected set;
        }

        public bool IsStillClashing
        {
            get;
            protected set;
        }

        public long Number => ClashBaseData.Number;

        public bool IsAutoClosed
        {
            get;
            protected set;
        }

        /// <summary>
        /// Stored by LoadMarker before the marker is requested, and reset to Guid.Empty by
        /// RemoveLinkedIssue.
        /// </summary>
        public Guid TargetMarkerGUID { get; protected set; }

        /// <summary>
        /// Assigned in the TryLoadMarker callback and set to null by SetMarkerAsDeleted and
        /// RemoveLinkedIssue. While it is null, the Priority, Stamp, Assignee and Deadline columns
        /// render empty.
        /// </summary>
        public Marker TargetMarker
        {
            get;
            protected set;
        }
        
        public eReviewStatus ReviewStatus
        {
            get;
            protected set;
        }

        /// <summary>
        /// Assigned only through SetMarkerState, which also refreshes every column that depends on
        /// the linked issue.
        /// </summary>
        public eMarkerState MarkerState
        {
            get;
            protected set;
        }

        public bool IsManual
        {
            get;
            protected set;
        }

        public DateTime FoundAt
        {
            get;
            protected set;
        }

        /// <summary>
        /// Chooses how a group's Found At column is captioned. Recycle resets it to NoValue.
        /// </summary>
        public eHasValue FoundAtValueState
        {
            get;
            protected set;
        }

        /// <summary>
        /// SetClashGroup creates it as an empty list, and Recycle sets it to null. SetClash does
        /// not assign it.
        /// </summary>
        public List<ClashBase> Children
        {
            get;
            protected set;
        }

        /// <summary>
        /// In the base class, these caption and ordered-list pairs are only cleared by Recycle.
        /// RefreshGrids is the only shown code that fills a pair: GridsCaption together with
        /// OrderedGrids.
        /// </summary>
        public virtual string LevelCaption
        {
            get;
            protected set;
        }

        public List<string> OrderedLevels
        {
            get;
            protected set;
        }

        public virtual string RoomCaption
        {
            get;
            protected set;
        }

        public List<string> OrderedRooms
        {
            get;
            protected set;
        }

        public virtual string ZoneCaption
        {
            get;
            protected set;
        }

        public List<string> OrderedZones
        {
            get;
            protected set;
        }

        public virtual string AreaCaption
        {
            get;
            protected set;
        }

        public List<string> OrderedAreas
        {
            get;
            protected set;
        }

        public virtual string SpaceCaption
        {
            get;
            protected set;
        }

        public List<string> OrderedSpaces
        {
            get;
            protected set;
        }

        public virtual string GridsCaption
        {
            get;
            protected set;
        }

        /// <summary>
        /// Both are null in the base class, so RefreshGrids produces an empty grid list unless a
        /// subclass overrides them.
        /// </summary>
        public virtual SGrid ClosestGrid => null;

        public virtual List<SGridPair> GridsInProximity => null;

        /// <summary>
        /// The same list instance is cleared and refilled on each RefreshGrids call. Recycle sets
        /// it to null, and the next refresh creates a new one.
        /// </summary>
        public List<SGridPair> OrderedGrids;

        /// <summary>
        /// The null-conditional access means Box and Camera give null, rather than throwing, before
        /// any data is set.
        /// </summary>
        public virtual Evvirel.Clashes.ClashesAPI.Box Box => ClashBaseData?.Box;

        public virtual Evvirel.Clashes.ClashesAPI.Camera Camera => ClashBaseData?.Camera;
        public bool IsSelected { get; private set; }

        public bool IsExpanded { get; private set; }

        /// <summary>
        /// Both views must exist. Nearly every view-touching method checks this, so state can
        /// change while the row has no views and is pushed into them later by Create.
        /// </summary>
        public bool IsViewExist
        {
            get
            {
                return mainView != null && addView != null;
            }
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// Each event is raised from a view handler or a dropdown option. Recycle clears them all
        /// so a pooled instance never calls the previous owner's subscribers.
        /// </summary>
        public event System.Action OnDropdownMenuClicked;

        public event Action OnClicked;

        public event System.Action OnToggleClicked;

        public event System.Action OnExpandClicked;

        public event System.Action OnIsFilteredChanged;

        public event System.Action OnRightClicked;

        public event System.Action OnIssueLinkClicked;

        /// <summary>
        /// These requests are only announced here. This class changes no review or ignore state
        /// itself; listeners are expected to call SetReviewStatus or SetIsIgnored.
        /// </summary>
        public event System.Action<eReviewStatus> OnChangeClashReviewStatusRequested;

        public event System.Action<bool> OnChangeSubClashIgnoreStateRequested;

        #endregion

        #region RELATED VIEWS

        /// <summary>
        /// Holds the last y passed to SetPosition while views existed. Recycle resets it to 0.
        /// </summary>
        public float LastPositionY;
        /// <summary>
        /// Both views are spawned together in Create and recycled and nulled together in Release.
        /// </summary>
        protected MainRowElement mainView;
        protected RowElement addView;

        #endregion

        #region FIELDS

        public bool matchFound = false;
        /// <summary>
        /// Stored by SetClash or SetClashGroup. It supplies the row prefabs, the header list and
        /// the shared status dropdown, so Create, RebuildColumns and the dropdown handler need it
        /// set.
        /// </summary>
        protected ResultPanelController.ClashContext context;
        private bool isExpandable;
        /// <summary>
        /// Remembers the last expand state set with byUser true, so RestoreExpandedByUserStatus can
        /// undo an expansion done by code.
        /// </summary>
        private bool lastIsExpandedByUserStatus;
        private bool isViewOnlyMode;

        /// <summary>
        /// Links the button state controllers of both views into one aggregator. RebuildAggregator
        /// rebuilds the links each time the views change.
        /// </summary>
        protected SelInspector.ButtonStatesAggregator buttonStatesAggregator = new SelInspector.ButtonStatesAggregator { RefreshOnTick = false };
        /// <summary>
        /// A static scratch list shared by all instances. RebuildAggregator clears it before and
        /// after use, so no controllers from another row remain in it.
        /// </summary>
        private static List<SelInspector.ButtonStateController> agregatorsControllerList = new List<SelInspector.ButtonStateController>();

        public bool BoldLineEnabled;

        #endregion

        #region PUBLIC

        /// <summary>
        /// Many column methods branch on this value to choose group or single-clash captions.
        /// </summary>
        public abstract bool IsGroup { get; }

        /// <summary>
        /// SetClash calls this after copying the data fields, so ClashingState reflects the new
        /// snapshot.
        /// </summary>
        public abstract void RefreshClashingState();

        /// <summary>
        /// Subclasses fill the caller-supplied list according to the second flag. No shown code in
        /// this class calls these methods.
        /// </summary>
        public abstract void GetClashingItems(bool second, List<ralveto.Project.Props5.EntityID> auxList);

        public abstract void GetClashingItem(bool second, List<ralveto.Project.Props5.EntityID> auxList);

        public abstract void GetClashingItem(bool second, List<ClashV70Item> auxList);

        /// <summary>
        /// Copies the clash snapshot into properties and converts ApprovedBy from an e-mail to a
        /// user name through the helper. RefreshClashingState and RefreshGrids run last, so their
        /// overrides see the stored data. LoadMarker runs before ReviewStatus is set, so if the
        /// marker callback completes during the call, the Status column may be rendered once more
        /// later.
        /// </summary>
        public void SetClash(IClash clash, ResultPanelController.ClashContext context)
        {
            ClashGroupData = null;
            ClashData = clash;
            ClashBaseData = clash;
            this.context = context;
            ClashesCount = 1;
            IsApproved = clash.IsApproved;
            IsStillClashing = clash.IsClashing;
            ApprovedBy = ClashDetectionDataHelper.GetUserNameFromEMail(clash.ApprovedBy);
            ApprovedAt = clash.ApprovedAt;
            IsNew = clash.IsNew;
            IsNewCount = IsNew ? 1 : 0;
            IsManual = false;
            LoadMarker(clash.IssueGUID);
            ReviewStatus = ClashDetectionDataHelper.GetReviewStatus(clash.ReviewStatus);
            FoundAt = clash.FoundAt;
            RefreshClashingState();
            RefreshGrids();
        }

        /// <summary>
        /// Sets up a group row with a fresh empty Children list. Unlike SetClash, it copies no
        /// approval, new or found-at fields and does not call RefreshClashingState or RefreshGrids.
        /// </summary>
        public void SetClashGroup(IClashGroup group, ResultPanelController.ClashContext context)
        {
            ClashData = null;
            ClashGroupData = group;
            ClashBaseData = group;
            this.context = context;
            Children = new List<ClashBase>();
            IsManual = group.IsManual;
            ReviewStatus = ClashDetectionDataHelper.GetReviewStatus(group.ReviewStatus);          
            LoadMarker(group.IssueGUID);
        }

        /// <summary>
        /// Records the GUID first, then asks the helper to load the marker. The callback stores the
        /// marker, sets the marker state (which refreshes the issue columns) and refreshes the
        /// Status column.
        /// </summary>
        public void LoadMarker(Guid guid)
        {
            TargetMarkerGUID = guid;
            ClashDetectionDataHelper.TryLoadMarker(guid, (ClashDetectionDataHelper.LoadMarkerResult result) =>
            {
                TargetMarker = result.Marker;
                SetMarkerState(result.State);
                RefreshColumnContent(eHeaderType.Status);
            });
        }

        /// <summary>
        /// Switches the Status column to loading mode until a later SetMarkerState replaces the
        /// state.
        /// </summary>
        public void EnableLoadMarkerAnimation()
        {
            SetMarkerState(eMarkerState.Loading);
            RefreshColumnContent(eHeaderType.Status);
        }

        /// <summary>
        /// Uses ClashGroupData, so it is meant for group rows. It marks the view as user-defined,
        /// then refreshes the Viewpoint column of the group and of every child row.
        /// </summary>
        public void SetCameraAndBox(IEnumerable<IClash> children, Evvirel.Clashes.ClashesAPI.Camera camera, Box box)
        {
            ClashGroupData.SetCameraAndBox(children, camera, box);
            ClashGroupData.IsUserDefinedView = true;
            RefreshColumnContent(eHeaderType.Viewpoint);
            if (this.Children != null)
            {
                foreach (ClashBase child in Children)
                {
                    child.RefreshColumnContent(eHeaderType.Viewpoint);
                }
            }
        }

        /// <summary>
        /// Writes to ClashData, so it is meant for single-clash rows. It refreshes only this row's
        /// Viewpoint column.
        /// </summary>
        public void SetCameraAndBox(Evvirel.Clashes.ClashesAPI.Camera camera, Box box)
        {
            this.ClashData.Camera = camera;
            this.ClashData.Box = box;
            ClashData.IsUserDefinedView = true;
            RefreshColumnContent(eHeaderType.Viewpoint);
        }

        /// <summary>
        /// Goes through ClashBaseData, so it works for both groups and single clashes. With
        /// IsUserDefinedView false, the Viewpoint indicator turns off.
        /// </summary>
        public void ClearCameraAndBox()
        {
            this.ClashBaseData.Camera = null;
            this.ClashBaseData.Box = null;
            this.ClashBaseData.IsUserDefinedView = false;
            RefreshColumnContent(eHeaderType.Viewpoint);
        }

        /// <summary>
        /// Prepares the instance for pooling. It drops all event subscribers, resets flags and
        /// cached captions, recycles children recursively and finally returns the views through
        /// Release. ClashData, ClashGroupData and the approval fields are kept until the next
        /// SetClash or SetClashGroup overwrites them.
        /// </summary>
        public virtual void Recycle()
        {
            OnDropdownMenuClicked = null;
            OnClicked = null;
            OnToggleClicked = null;
            OnExpandClicked = null;
            OnIsFilteredChanged = null;
            OnRightClicked = null;
            OnIssueLinkClicked = null;
            OnChangeClashReviewStatusRequested = null;
            OnChangeSubClashIgnoreStateRequested = null;
            IsExpanded = false;
            IsSelected = false;
            IsFiltered = false;
            Parent = null;
            lastIsExpandedByUserStatus = false;
            isExpandable = false;
            BoldLineEnabled = false;

            LastPositionY = 0;
            OrderedLevels = null;
            OrderedGrids = null;
            OrderedRooms = null;

            OrderedZones = null;
            OrderedSpaces = null;
            OrderedAreas = null;

            RoomCaption = null;
            LevelCaption = null;
            ZoneCaption = null;
            AreaCaption = null;
            SpaceCaption = null;
            GridsCaption = null;
            FoundAtValueState = eHasValue.NoValue;
            // Children are recycled, which also releases their views, before the list is nulled.
            // Release then finds no children to walk again.
            if (Children != null)
            {
                foreach (ClashBase clash in Children)
                {
                    clash.Recycle();
                }
            }
            Children = null;
            Release();
        }

        /// <summary>
        /// Clears both the local marker and the IssueGUID stored in the clash data. Setting the
        /// state to None makes the Status column fall back to the review-status dropdown.
        /// </summary>
        public void RemoveLinkedIssue()
        {
            SetMarkerState(eMarkerState.None);
            TargetMarker = null;
            TargetMarkerGUID = System.Guid.Empty;
            ClashBaseData.IssueGUID = Guid.Empty;
        }

        /// <summary>
        /// OnIsFilteredChanged fires only when the value actually changes, so repeated calls with
        /// the same value are silent.
        /// </summary>
        public void SetIsFiltered(bool value)
        {
            if (IsFiltered != value)
            {
                IsFiltered = value;
                OnIsFilteredChanged?.Invoke();
            }
        }

        public abstract void SetIsIgnored(bool value);

        public abstract void SetName(string value);

        public abstract void SetParent(ClashDetectionGroupDataWrapper parent);
        
        public abstract void SetReviewStatus(eReviewStatus value);

        /// <summary>
        /// The marker is nulled before SetMarkerState refreshes the columns. As a result, Priority,
        /// Stamp, Assignee and Deadline render empty while Status shows the deleted-issue caption.
        /// </summary>
        public void SetMarkerAsDeleted()
        {
            TargetMarker = null;
            SetMarkerState(eMarkerState.Deleted);
        }

        /// <summary>
        /// Refreshes these five columns because each of them reads TargetMarker or MarkerState.
        /// </summary>
        private void SetMarkerState(eMarkerState value)
        {
            this.MarkerState = value;
            RefreshColumnContent(eHeaderType.Status);
            RefreshColumnContent(eHeaderType.Priority);
            RefreshColumnContent(eHeaderType.Stamp);
            RefreshColumnContent(eHeaderType.Deadline);
            RefreshColumnContent(eHeaderType.Assignee);
        }


        /// <summary>
        /// Returns collection of sub-clashes if this item is group (if there are some). Otherwise, returns itself in collection.
        /// </summary>
        public IEnumerable<ClashBase> GetEnumerationOfClashes()
        {
            if (IsGroup)
            {
                // An empty list is returned for a group without children, so callers can iterate
                // without a null check.
                return Children != null ? Children : new List<ClashBase>();
            }
            return this.Yield();
        }


        /// <summary>
        /// Requires Children to be non-null, which SetClashGroup ensures. The comparer is wrapped
        /// in a lambda to match the Comparison delegate that List.Sort takes.
        /// </summary>
        public void SortChildren(Func<ClashBase, ClashBase, int> comparer)
        {
            Children.Sort((a, b) => comparer(a, b));
        }

        public virtual void RefreshLevelsList()
        {

        }

        /// <summary>
        /// Merges the closest grid pair and the proximity pairs through a HashSet, sorts them with
        /// GridComparer and builds the caption from the result. For example, closest A-1 with
        /// proximity [A-1, B-2] yields {A-1, B-2}, so A-1 appears only once.
        /// </summary>
        public virtual void RefreshGrids()
        {
            if (OrderedGrids == null)
            {
                OrderedGrids = new List<SGridPair>();
            }
            OrderedGrids.Clear();

            HashSet<SGridPair> gridsSet = new HashSet<SGridPair>();

            if (ClosestGrid != null)
            {
                gridsSet.Add(ClosestGrid.GridPair);
            }
            if (GridsInProximity != null)
            {
                foreach (SGridPair gridInProximity in GridsInProximity)
                {
                    gridsSet.Add(gridInProximity);
                }
            }
            OrderedGrids.AddRange(gridsSet);
            OrderedGrids.Sort(ColumnSortComparer.GridComparer);
            GridsCaption = ClashDetectionDataHelper.ConvertGridsListToString(OrderedGrids);
        }
        #endregion

        #region PRIVATE BEHAVIOUR FOR CREATED VIEW AND ELEMENTS

        #region V (re)Create

        /// <summary>
        /// Only updates the view. Subclasses change the name in the data themselves.
        /// </summary>
        protected void RefreshClashName(string name)
        {
            if (IsViewExist)
            {
                mainView.SetName(name);
            }
        }

        /// <summary>
        /// The flag is stored so that RefreshVisual reapplies it when the views are created later.
        /// </summary>
        public void SetIsViewOnlyMode(bool value)
        {
            isViewOnlyMode = value;
            if (IsViewExist)
            {
                addView.SetIsViewOnlyMode(value);
            }
        }

        /// <summary>
        /// Does nothing if views already exist. Spawns both rows, attaches the shared status
        /// dropdown, pushes all state with RefreshVisual and only then subscribes, so the initial
        /// refresh raises no handlers here.
        /// </summary>
        public void Create(Transform mainParent, Transform addParent)
        {
            if (!IsViewExist)
            {
                mainView = context.MainRowPrefab.Spawn<MainRowElement>(mainParent);
                addView = context.RowPrefab.Spawn<RowElement>(addParent);
                addView.StatusColumn.SetDropdown(context.ClashStatusDropdown);
                RefreshVisual();
                Subscribe();
            }
        }

        /// <summary>
        /// Children release their views first. Unsubscribe must run before the views are recycled,
        /// because it checks IsViewExist and would skip detaching once the views were null. Row
        /// state is kept, so a later Create restores the same appearance.
        /// </summary>
        public void Release()
        {
            if (Children != null)
                for (int i = 0; i < Children.Count; i++)
                    Children[i].Release();

            Unsubscribe();
            if (mainView != null)
            {
                mainView.Recycle();
                mainView = null;
            }
            if (addView != null)
            {
                addView.Recycle();
                addView = null;
            }
        }

        /// <summary>
        /// Subscribe and Unsubscribe must attach and detach the same set of handlers, or recycled
        /// views would keep calling this row.
        /// </summary>
        protected virtual void Subscribe()
        {
            if (IsViewExist)
            {
                mainView.OnClicked += View_ClickedHandler;
                mainView.OnToggleClicked += View_ToggleClickHandler;
                mainView.OnExpandClicked += View_ExpandButtonClickHandler;
                mainView.OnRightClicked += View_RightClickedHandler;

                addView.OnClicked += View_ClickedHandler;
                addView.OnRightClicked += View_RightClickedHandler;
                addView.OnIssueLinkClicked += View_OnIssueLinkClickedHandler;
                addView.BuildReviewStatusDropdownMenuRequested += ReviewStatusDropdownOpenedHandler;
            }
        }

        protected virtual void Unsubscribe()
        {
            if (IsViewExist)
            {
                mainView.OnClicked -= View_ClickedHandler;
                mainView.OnToggleClicked -= View_ToggleClickHandler;
                mainView.OnExpandClicked -= View_ExpandButtonClickHandler;
                mainView.OnRightClicked -= View_RightClickedHandler;

                addView.OnClicked -= View_ClickedHandler;
                addView.OnRightClicked -= View_RightClickedHandler;
                addView.OnIssueLinkClicked -= View_OnIssueLinkClickedHandler;
                addView.BuildReviewStatusDropdownMenuRequested -= ReviewStatusDropdownOpenedHandler;
            }
        }

        #endregion

        #region V Refreshing

        /// <summary>
        /// Applies every cached flag to both views, then rebuilds the columns. This is how state
        /// set while the row had no views reaches the screen.
        /// </summary>
        protected virtual void RefreshVisual()
        {
            if (IsViewExist)
            {
                mainView.SetCanBeExpanded(isExpandable);
                mainView.SetIsExpanded(IsExpanded);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsHierarchyFlexEnalbed(Parent != null);
                mainView.SetIsBoldLineEnabled(BoldLineEnabled);
                addView.SetIsSelected(IsSelected);
                addView.SetIsBoldLineEnalbed(BoldLineEnabled);
                addView.SetIsViewOnlyMode(isViewOnlyMode);
                RebuildColumns();
            }
        }


        /// <summary>
        /// Refreshes each header's column content, then lays the columns out, then relinks the
        /// button aggregator to the current views.
        /// </summary>
        public void RebuildColumns()
        {
            if (IsViewExist)
            {
                mainView.SetName(Name);

                for (int i = 0; i < context.Headers.Count; i++)
                {
                    RefreshColumnContent(context.Headers[i].Type);
                }

                RefreshAddColumnView();
                RebuildAggregator();
            }
        }

        /// <summary>
        /// Collects the main row's controller and the controllers reported by the additional row,
        /// then links them all into the aggregator.
        /// </summary>
        private void RebuildAggregator()
        {
            if (IsViewExist)
            {
                buttonStatesAggregator.Clear();
                agregatorsControllerList.Clear();

                agregatorsControllerList.Add(mainView.ButtonStateController);
                addView.FillButtonStateControllersList(agregatorsControllerList);
                buttonStatesAggregator.LinkControllers(agregatorsControllerList.ToArray());
                agregatorsControllerList.Clear();
            }
        }

        /// <summary>
        /// Does nothing without views. Any change made meanwhile is picked up by RebuildColumns the
        /// next time Create runs.
        /// </summary>
        public void RefreshColumnContent(eHeaderType type)
        {
            if (IsViewExist)
            {
                switch (type)
                {
                    case eHeaderType.Number:
                        addView.NumberColumn.Refresh(Number.ToString(), LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Clashes:
                        RefreshCountColumn();
                        break;
                    case eHeaderType.Group:
                        RefreshIsManualColumn();
                        break;
                    // A tooltip is built only for a group with children, using the count caption,
                    // or for a single clash, using its ClashingState. An approved single clash's
                    // tip includes the approver name and approval time.
                    case eHeaderType.Clashing:

                        string stateTip = null;
                        bool isClashingStateViewEnabled = GetClashingStateIconAndCaption(out Sprite clashingSprite, out string clashingCaption);
                        if (IsGroup && Children.Count > 0)
                        {
                            stateTip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Clashing_Group_Tip, clashingCaption);
                        }
                        else if (!IsGroup)
                        {
                            switch (ClashingState)
                            {
                                case eClashState.Clashing:
                                    stateTip = UserText.ClashDetection_ResultPanel_Headers_Clashing_ClashingSubclash_Tip;
                                    break;
                                case eClashState.Approved:
                                    stateTip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Clashing_ApprovedSubclash_Tip, MarkersHelper.GetUserName(ApprovedBy), ClashDetectionDataHelper.DateTimeToString(ApprovedAt));
                                    break;
                                case eClashState.Resolved:
                                    stateTip = UserText.ClashDetection_ResultPanel_Headers_Clashing_ResolvedSubclash_Tip;
                                    break;
                                default:
                                    break;
                            }
                        }
                        addView.ClashingStateColumn.Refresh(clashingCaption, isClashingStateViewEnabled, SerializedDataHolder.Instance.CDSquareFrameSprite, clashingSprite, Color.white, stateTip);
                        break;
                    case eHeaderType.New:
                        RefreshIsNewColumn();
                        break;
                    case eHeaderType.Priority:
                        // Without a marker, the default priority is passed and the second argument
                        // false tells the column there is no issue.
                        Marker.PriorityEnum iPriority = default(Marker.PriorityEnum);
                        if (TargetMarker != null)
                        {
                            iPriority = TargetMarker.Priority;
                        }
                        addView.PriorityColumn.Refresh(iPriority, TargetMarker != null);
                        break;
                    case eHeaderType.Status:
                        RefreshStatusColumn();
                        break;
                    case eHeaderType.Stamp:
                        if (TargetMarker == null)
                        {
                            addView.StampColumn.Refresh(string.Empty, Color.white, null);
                        }
                        else
                        {
                            string stampTitle = null;
                            // The stamp is looked up by abbreviation only when one is present. If
                            // the lookup returns nothing, the title stays null while the
                            // abbreviation and color are still shown.
                            StampType stamp = string.IsNullOrEmpty(TargetMarker.StampAbbr) ? null : LSingleton<Stamps>.Instance.GetStampByABR(TargetMarker.StampAbbr);
                            if (stamp != null)
                            {
                                stampTitle = stamp.vimStampData.Title;
                            }
                            addView.StampColumn.Refresh(TargetMarker.StampAbbr, StampsHelper.GetStampColor(TargetMarker), stampTitle);
                        }
                        break;
                    case eHeaderType.ApprovedAt:
                        RefreshApproveAtColumn();
                        break;
                    case eHeaderType.ApprovedBy:
                        RefreshApprovedByColumn();
                        break;
                    case eHeaderType.FoundAt:
                        RefreshFoundAtColumn();
                        break;
                    case eHeaderType.Level:
                        addView.LevelColumn.Refresh(LevelCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Room:
                        addView.RoomColumn.Refresh(RoomCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Zone:
                        addView.ZoneColumn.Refresh(ZoneCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Area:
                        addView.AreaColumn.Refresh(AreaCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Space:
                        addView.SpaceColumn.Refresh(SpaceCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Grid:
                        addView.GridColumn.Refresh(GridsCaption, LabelColumnElement.eCaptionStyle.Normal);
                        break;
                    case eHeaderType.Viewpoint:
                        // The indicator is on only when the view is user-defined and both Camera
                        // and Box are set.
                        addView.ViewpointColumn.Refresh(ClashBaseData.IsUserDefinedView && ClashBaseData.Camera != null && ClashBaseData.Box != null, IsGroup);
                        break;
                    case eHeaderType.Assignee:
                        if (TargetMarker != null)
                        {
                            addView.AssigneeColumn.Refresh(MarkersHelper.GetUserName(TargetMarker.Assigned), LabelColumnElement.eCaptionStyle.Normal);
                        }
                        else
                        {
                            addView.AssigneeColumn.Refresh(string.Empty, LabelColumnElement.eCaptionStyle.Normal);
                        }
                        break;
                    case eHeaderType.Deadline:
                        if (TargetMarker != null)
                        {
                            addView.DeadlineColumn.Refresh(MarkersHelper.GetDeadlineString(TargetMarker.Deadline), LabelColumnElement.eCaptionStyle.Normal);
                        }
                        else
                        {
                            addView.DeadlineColumn.Refresh(string.Empty, LabelColumnElement.eCaptionStyle.Normal);
                        }
                        break;
                }
            }
        }


        /// <returns> If this true then stateIcon and captionOut out is valid </returns>
        private bool GetClashingStateIconAndCaption(out Sprite sprite, out string caption)
        {
            if (IsGroup)
            {
                sprite = SerializedDataHolder.Instance.CDClashingSprite;
                if (Children == null || Children.Count == 0)
                {
                    caption = string.Empty;
                    return false;
                }
                GetClashingStateGroupIconAndCaption(out sprite, out caption);
            }
            else
            {
                caption = (Parent != null) ? string.Empty : "1";
                if (IsApproved)
                {
                    sprite = SerializedDataHolder.Instance.CDApprovedSprite;
                }
                else if (IsStillClashing)
                {
                    sprite = SerializedDataHolder.Instance.CDClashingSprite;
                }
                else
                {
                    sprite = SerializedDataHolder.Instance.CDNotClashingSprite;
                }
            }
            return true;
        }


        /// <summary>
        /// Approved children are counted as approved even if they still clash. For example,
        /// children [approved and clashing, clashing, resolved] give a clashing sprite with caption
        /// "1". Children that are all approved give caption "0" with the approved sprite.
        /// </summary>
        private void GetClashingStateGroupIconAndCaption(out Sprite sprite, out string caption)
        {
            int isApprovedCount = 0, isClashingCount = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].IsApproved)
                {
                    isApprovedCount++;
                    continue;
                }
                if (Children[i].IsStillClashing)
                {
                    isClashingCount++;
                    continue;
                }
            }
            if (isClashingCount > 0)
            {
                sprite = SerializedDataHolder.Instance.CDClashingSprite;
                caption = isClashingCount.ToString();
            }
            else
            {
                caption = "0";
                if (isApprovedCount > 0)
                {
                    sprite = SerializedDataHolder.Instance.CDApprovedSprite;
                }
                else
                {
                    sprite = SerializedDataHolder.Instance.CDNotClashingSprite;
                }
            }
        }

        /// <summary>
        /// The icon shows only when GetIsNewColumnCaption returns true. Groups get a tooltip with
        /// the count, and single clashes get a fixed tooltip.
        /// </summary>
        private void RefreshIsNewColumn()
        {
            if (addView != null && addView.IsNewColumn != null)
            {
                bool isCaptionVisible = GetIsNewColumnCaption(out string caption);
                string tip = null;
                if (isCaptionVisible)
                {
                    if (IsGroup)
                    {
                        tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_New_Group_Tip, caption);
                    }
                    else
                    {
                        tip = UserText.ClashDetection_ResultPanel_Headers_New_Clash_Tip;
                    }
                }
                addView.IsNewColumn.Refresh(caption, isCaptionVisible, SerializedDataHolder.Instance.CDRoundFrameSprite, SerializedDataHolder.Instance.CDNewClashSprite, SerializedDataHolder.Instance.CDColorGreen, tip);
            }
        }

        /// <summary>
        /// A group counts its new children; for example, 3 children with 2 new give caption "2" and
        /// true. A new sub-clash shows the icon with no number, and a new top-level clash shows
        /// "1".
        /// </summary>
        private bool GetIsNewColumnCaption(out string caption)
        {
            caption = string.Empty;
            if (IsGroup)
            {
                if (Children == null || Children.Count == 0)
                {
                    return false;
                }
                int newCount = 0;
                for (int i = 0; i < Children.Count; i++)
                {
                    if (Children[i].IsNew)
                    {
                        newCount++;
                    }
                }
                if (newCount == 0)
                {
                    caption = string.Empty;
                    return false;
                }
                else
                {
                    caption = newCount.ToString();
                    return true;
                }
            }
            if (Parent != null)
            {
                if (IsNew)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            if (IsNew)
            {
                caption = "1";
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty group hides the Status column entirely. Otherwise MarkerState picks the mode.
        /// In Loaded mode, the issue id and status are shown, and the flag passed is the negation
        /// of StatusIsManual.
        /// </summary>
        private void RefreshStatusColumn()
        {
            if (addView != null && addView.StatusColumn != null)
            {
                if (IsGroup)
                {
                    if (this.Children == null || this.Children.Count == 0)
                    {
                        addView.StatusColumn.HideAllView();
                        return;
                    }
                }
                switch (MarkerState)
                {
                    case eMarkerState.None:
                        RefreshReviewStatucColumn();
                        break;
                    case eMarkerState.Loading:
                        addView.StatusColumn.EnableLoadingMode();
                        break;
                    case eMarkerState.Loaded:
                        addView.StatusColumn.EnableIssueStatusMode(this.TargetMarker.Id.ToString(), this.TargetMarker.Status, !this.TargetMarker.StatusIsManual);
                        break;
                    case eMarkerState.Deleted:
                        addView.StatusColumn.EnableDropdownMode(UserText.ClashDetection_ResultPanel_Deleted, DropdownColumnElement.eStyle.Closed, UserText.ClashDetection_ResultPanel_Headers_Status_DeletedIssue_Tip);
                        break;
                }
            }
        }

        /// <summary>
        /// A sub-clash shows only its own approval, captioned as ignored, with the approver and
        /// time in the tip. A main clash or root group shows its ReviewStatus instead.
        /// </summary>
        private void RefreshReviewStatucColumn()
        {
            if (Parent != null) //this is sub clash
            {
                if (IsApproved)
                {
                    string approvedAt = ClashDetectionDataHelper.DateTimeToString(ApprovedAt);
                    string approvedBy = string.Format(UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_Tip, ClashDetectionDataHelper.GetUserNameFromEMail(ApprovedBy), approvedAt);
                    addView.StatusColumn.EnableDropdownMode(UserText.ClashDetection_ResultPanel_Ignored, DropdownColumnElement.eStyle.Ignored, approvedBy);
                }
                else
                {
                    addView.StatusColumn.EnableDropdownMode(string.Empty, DropdownColumnElement.eStyle.Normal, null);
                }
            }
            else //this is main clash or root group
            {
                string caption = null;
                DropdownColumnElement.eStyle style = DropdownColumnElement.eStyle.Normal;
                string tip = null;
                switch (ReviewStatus)
                {
                    case eReviewStatus.Approved:
                        caption = UserText.ClashDetection_ResultPanel_Ignored;
                        style = DropdownColumnElement.eStyle.Ignored;
                        tip = string.Format(UserText.ClashDetection_ResultPanel_Headers_Status_Approved_Tip, ApprovedBy, ClashDetectionDataHelper.DateTimeToString(ApprovedAt));
                        break;
                    case eReviewStatus.NotReviewed:
                        caption = UserText.ClashDetection_ResultPanel_NotReviewed;
                        tip = UserText.ClashDetection_ResultPanel_Headers_Status_NotReviewed_Tip;
                        break;
                    case eReviewStatus.Reviewed:
                        caption = UserText.ClashDetection_ResultPanel_Reviewed;
                        tip = UserText.ClashDetection_ResultPanel_Headers_Status_Reviewed_Tip;
                        break;
                }
                addView.StatusColumn.EnableDropdownMode(caption, style, tip);
            }
        }

        /// <summary>
        /// Runs when the view asks for the menu. It first notifies OnDropdownMenuClicked, then
        /// replaces the options of the dropdown shared through the context. Sub-clashes get approve
        /// and clear options, while main clashes and root groups get the three review states.
        /// </summary>
        private void ReviewStatusDropdownOpenedHandler()
        {
            OnDropdownMenuClicked?.Invoke();
            List<AppProfiler.DropdownOptions> settings = new List<AppProfiler.DropdownOptions>();
            if (Parent != null) //this is sub clash
            {
                settings.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Approve, null, null, SetSubClashAsApprove, 0, true, string.Empty, UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_ContextMenu_Tip));
                settings.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Clear, null, null, SetSubClashNotApproved, 0, true, string.Empty, UserText.ClashDetection_ResultPanel_Headers_Status_Subclash_Clear_ContextMenu_Tip));
            }
            else //this is main clash or root group
            {
                settings.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_NotReviewed, null, null, SetClashNotReviewed, 0, true, string.Empty, UserText.ClashDetection_ResultPanel_Headers_Status_NotReviewed_ContextMenu_Tip));
                settings.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Reviewed, null, null, SetClashReviewed, 0, true, string.Empty, UserText.ClashDetection_ResultPanel_Headers_Status_Reviewed_ContextMenu_Tip));
                settings.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ResultPanel_Approved, null, null, SetClashApproved, 0, true, string.Empty, UserText.ClashDetection_ResultPanel_Headers_Status_Approved_ContextMenu_Tip));
            }
            context.ClashStatusDropdown.SetOptions(settings);
        }

        /// <summary>
        /// Each menu option only raises a request event with the chosen value. The state itself
        /// changes when a listener acts on the request.
        /// </summary>
        private void SetSubClashAsApprove()
        {
            OnChangeSubClashIgnoreStateRequested?.Invoke(true);
        }

        private void SetSubClashNotApproved()
        {
            OnChangeSubClashIgnoreStateRequested?.Invoke(false);
        }

        private void SetClashNotReviewed()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.NotReviewed);
        }
        private void SetClashReviewed()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.Reviewed);
        }
        private void SetClashApproved()
        {
            OnChangeClashReviewStatusRequested?.Invoke(eReviewStatus.Approved);
        }

        /// <summary>
        /// Both approval columns pass null when the row is not approved, leaving them blank.
        /// </summary>
        private void RefreshApproveAtColumn()
        {
            if (addView != null && addView.ApproveAtColumn != null)
            {
                if (IsApproved)
                {
                    addView.ApproveAtColumn.Refresh(ClashDetectionDataHelper.DateTimeToString(ApprovedAt), LabelColumnElement.eCaptionStyle.Normal);
                }
                else
                {
                    addView.ApproveAtColumn.Refresh(null, LabelColumnElement.eCaptionStyle.Normal);
                }
            }
        }

        private void RefreshApprovedByColumn()
        {
            if (addView != null && addView.ApproveByColumn != null)
            {
                if (IsApproved)
                {
                    addView.ApproveByColumn.Refresh(ApprovedBy, LabelColumnElement.eCaptionStyle.Normal);
                }
                else
                {
                    addView.ApproveByColumn.Refresh(null, LabelColumnElement.eCaptionStyle.Normal);
                }
            }
        }

        /// <summary>
        /// Groups take their caption from FoundAtValueState, while single clashes format their own
        /// FoundAt.
        /// </summary>
        private void RefreshFoundAtColumn()
        {
            if (addView != null && addView.FoundAtColumn != null)
            {
                if (IsGroup)
                {
                    GetFoundAtGroupCaptionAndStyle(out string caption, out LabelColumnElement.eCaptionStyle style);
                    addView.FoundAtColumn.Refresh(caption, style);
                }
                else
                {
                    addView.FoundAtColumn.Refresh(ClashDetectionDataHelper.DateTimeToString(FoundAt), LabelColumnElement.eCaptionStyle.Normal);
                }
            }
        }

        /// <summary>
        /// NoValue leaves the caption empty, HasValue formats FoundAt, and Multiple shows the
        /// "multiple" text in the passive style.
        /// </summary>
        private void GetFoundAtGroupCaptionAndStyle(out string caption, out LabelColumnElement.eCaptionStyle style)
        {
            caption = string.Empty;
            style = LabelColumnElement.eCaptionStyle.Normal;
            switch (FoundAtValueState)
            {
                case eHasValue.NoValue:
                    break;
                case eHasValue.HasValue:
                    caption = ClashDetectionDataHelper.DateTimeToString(FoundAt);
                    break;
                case eHasValue.Multiple:
                    caption = UserText.multiple;
                    style = LabelColumnElement.eCaptionStyle.Passive;
                    break;
            }
        }

        /// <summary>
        /// A group shows its child count, or nothing when empty. A top-level clash shows "1", and a
        /// sub-clash shows nothing.
        /// </summary>
        private void RefreshCountColumn()
        {
            if (IsViewExist)
            {
                string caption = string.Empty;
                if (IsGroup)
                {
                    if (Children != null && Children.Count > 0)
                    {
                        caption = Children.Count.ToString();
                    }
                }
                else if (Parent == null)
                {
                    caption = "1";
                }
                addView.CountColumn.Refresh(caption, LabelColumnElement.eCaptionStyle.Normal);
            }
        }


        /// <summary>
        /// For non-group rows, the sprite and tip stay null and IsGroup false is passed, so only
        /// groups get the manual or automatic icon.
        /// </summary>
        private void RefreshIsManualColumn()
        {
            if (addView != null && addView.IsManualColumn != null)
            {
                Sprite sprite = null;
                Color color = Color.white;
                string tip = null;
                if (IsGroup)
                {
                    sprite = IsManual ? SerializedDataHolder.Instance.CDManualGroupSprite : SerializedDataHolder.Instance.CDAutomaticGroupSprite;
                    color = IsManual ? SerializedDataHolder.Instance.CDColorOrange : SerializedDataHolder.Instance.CDAutomaticGroupSpriteColor;
                    tip = IsManual ? UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Manual_Tip : UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Auto_Tip;
                }
                addView.IsManualColumn.Refresh(IsGroup, SerializedDataHolder.Instance.CDRoundFrameSprite, sprite, color, tip);
            }
        }


        #endregion

        #region V States and properties

        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
            }
        }

        /// <summary>
        /// LastPositionY is updated only when views exist, so it holds the last position actually
        /// applied.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, y);
                addView.SetPosition(x, y);
                LastPositionY = y;
            }
        }

        /// <summary>
        /// Collapsing releases all child views to free resources. Expanding does not recreate them
        /// here.
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser)
        {
            if (byUser)
            {
                lastIsExpandedByUserStatus = value;
            }
            IsExpanded = value;
            if (mainView != null)
            {
                mainView.SetIsExpanded(value);
            }
            //free resources
            if (!value && Children != null)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].Release();
                }
            }
        }

        /// <summary>
        /// Passing byUser false keeps the remembered user state unchanged.
        /// </summary>
        public void RestoreExpandedByUserStatus()
        {
            SetIsExpanded(lastIsExpandedByUserStatus, false);
        }

        public void SetIsBoldBorderLineEnabled(bool value)
        {
            BoldLineEnabled = value;
            if (IsViewExist)
            {
                mainView.SetIsBoldLineEnabled(value);
                addView.SetIsBoldLineEnalbed(value);
            }
        }

        #endregion

        #region V Interface

        /// <summary>
        /// A row is expandable only when it has at least one child.
        /// </summary>
        protected void RefreshIsExpandable()
        {
            if (Children == null || Children.Count == 0)
            {
                isExpandable = false;
            }
            else
            {
                isExpandable = true;
            }
            if (IsViewExist)
            {
                mainView.SetCanBeExpanded(isExpandable);
            }
        }

        /// <summary>
        /// Positions the enabled columns left to right in header order, starting at x = 0.
        /// </summary>
        public void RefreshAddColumnView()
        {
            if (addView != null)
            {
                float currentColumnX = 0;
                foreach (ResultsPanelHeaderPresenter header in context.Headers)
                {
                    currentColumnX = RefreshColumnView(currentColumnX, header);
                }
            }
        }

        /// <summary>
        /// A disabled header adds no width. An enabled header without a view still reserves its
        /// width but hides the column. For example, widths 50 (enabled), 80 (disabled) and 40
        /// (enabled) place the columns at 0 and 50 and return 90.
        /// </summary>
        private float RefreshColumnView(float x, ResultsPanelHeaderPresenter header)
        {
            ColumnElement column = addView.GetColumnView(header.Type);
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

        #region V Handlers

        /// <summary>
        /// Clicking a sub-clash also expands its parent as a user action, so the group stays open
        /// after a later RestoreExpandedByUserStatus.
        /// </summary>
        private void View_ClickedHandler()
        {
            OnClicked?.Invoke();
            if (Parent != null)
            {
                Parent.SetIsExpanded(true, true);
            }
        }

        private void View_ToggleClickHandler()
        {
            OnToggleClicked?.Invoke();
        }

        private void View_ExpandButtonClickHandler()
        {
            OnExpandClicked?.Invoke();
        }

        private void View_RightClickedHandler()
        {
            OnRightClicked?.Invoke();
        }

        private void View_OnIssueLinkClickedHandler()
        {
            OnIssueLinkClicked?.Invoke();
        }

        #endregion

        /// <summary>
        /// Returns false when the views do not exist. Otherwise a hover over either row counts.
        /// </summary>
        public bool IsMouseHover(Vector2 mousePos) => IsViewExist && (mainView.IsMouseHover(mousePos) || addView.IsMouseHover(mousePos));        

        #endregion

        #region ILowClash extra and HighClash implementation

        /// <summary>
        /// Center, OtherContacts and IsCollideAsFirstObject read ClashData, so they apply to
        /// single-clash rows. The color properties are plain storage for users of these interfaces.
        /// </summary>
        public Vector3 Center => ClashData.Center;

        public List<Vector3> OtherContacts => ClashData.Contacts;

        public Color32 colorA { get; set; }

        public Color32 colorB { get; set; }

        public bool IsCollideAsFirstObject => ClashData.IsCollideAsFirstObject;

        public bool randomColorsCalculated { get; set; }
        #endregion

    }
}
