/*
 * Drives the results view of one clash test at a time: it wires toolbar, top bar, filter, result
 * panel and marker events to handlers, loads the test's results through ClashTestsManager and
 * refreshes the panels when they arrive. Activate subscribes and selects the current test, and
 * Close unsubscribes and tears the view down, so the two must be paired. Group, ungroup, rename
 * and run commands edit the shared ClashTestsManager.Clashes list and then flush the test. While
 * the window is not open, marker changes and current-test switches are queued and replayed when
 * WindowChangedStateHandler reports it open again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using amazon.lib;
using aux;
using Evvirel.Clashes;
using ralveto;
using vim;
using eHeaderType = ClashDetection.ResultsPanel.eHeaderType;
using FiltersController = ClashDetection.ResultsPanel.FiltersController;

namespace ClashDetection
{
    /// <summary>
    /// The owner must call Activate before using the mode and Close when leaving it, because every
    /// handler below is attached only between those two calls.
    /// </summary>
    public class ClashResultMode : IMode
    {
        /// <summary>
        /// Raised with Guid.Empty when the current test is removed, and with the current test's
        /// GUID when Back is pressed or the test stops being visible.
        /// </summary>
        public event Action<Guid> OnExitFromModeAndSelectClashTestRequested;
        
        #region Fields

        /// <summary>
        /// Bundle of scene objects and controllers handed in by the creator; the mode only drives
        /// them and does not create or destroy any of them.
        /// </summary>
        public struct Context
        {
            public ResultPanelController ResultPanel;
            public UnityEngine.GameObject ResultsTab;
            public FiltersController Filters;
            public ResultsPanelToolbar Toolbar;
            public ClashResultTopBar TopToolbar;
            public AppProfiler.Dropdown ContextMenu;
            /// <summary>
            /// Turned on around long server operations (lock, relinquish, regroup, force
            /// relinquish) and turned off in their completion callbacks and in Close.
            /// </summary>
            public UnityEngine.GameObject LoadingScreen;

            /// <summary>
            /// Icon shown on the ungroup button when it would remove single clashes from their
            /// group; the cross sprite below is used for exploding groups or when the button is
            /// disabled.
            /// </summary>
            public UnityEngine.Sprite UngroupArrowSprite;
            public UnityEngine.Sprite UngroupCrossSprite;
        }

        /// <summary>
        /// One queued marker change for a result row, recorded while the window is inactive and
        /// replayed by ApplyAccumulatedChanges; the three flags are independent and may each
        /// trigger their own update.
        /// </summary>
        private struct AccumulatedChanges
        {
            public ClashBase ClashPresenter;
            /// <summary>
            /// GUID of the marker (issue) involved, used when an added issue has to be loaded into
            /// the row.
            /// </summary>
            public Guid MarkerGUID;
            public bool MarkerFieldsChanged;
            public bool AddedIssue;
            public bool RemovedIssue;
        }

        private Context context;
        /// <summary>
        /// True while the window is open; when false, marker changes and current-test switches are
        /// deferred instead of applied at once.
        /// </summary>
        private bool isWindowActive = true;

        private ClashTestDataWrapper currentTest;
        /// <summary>
        /// Shared by the rename and new-group dialogs so both input windows are routed through the
        /// same connector.
        /// </summary>
        private PropsHelper.InputWindow.Connector inputWindowConnector;
        private ProjectRightsObserver editTestsRightsObs;
        /// <summary>
        /// One-shot request: after the next data refresh the clash with this number is selected and
        /// scrolled to, then the value is cleared.
        /// </summary>
        private long? clashNumToSelect;

        /// <summary>
        /// Filled only while the window is inactive and emptied by ApplyAllAccumulatedChanges when
        /// the window opens again.
        /// </summary>
        private List<AccumulatedChanges> accumulatedChanges = new List<AccumulatedChanges>();
        /// <summary>
        /// Set by the run handlers so the next RefreshClashData sorts with the default comparer; it
        /// is reset right after that one refresh.
        /// </summary>
        private bool runDefaultSortComparerOnRefresh;
        /// <summary>
        /// Marks a current-test change that arrived while the window was inactive, so reopening
        /// reloads everything instead of replaying queued marker changes.
        /// </summary>
        private bool currentTestChanged;
        /// <summary>
        /// Result-state GUID seen at the last refresh; the run-and-sync callback compares against
        /// it to skip a reload when the results did not change.
        /// </summary>
        private Guid lastResultGuid;
        /// <summary>
        /// Neighbours of the current test in the loaded test order, used by the Prev and Next
        /// buttons; either is null at the ends of the list.
        /// </summary>
        private ClashTestDataWrapper prevClashTest, nextClashTest;

        #endregion

        /// <summary>
        /// Same as the other constructor, but also asks for the clash with the given number to be
        /// selected once results first load.
        /// </summary>
        public ClashResultMode(Context context, ClashTestDataWrapper clashTest, long? clashNumToSelect)
        {
            // Stored before Init so that it is already set when any refresh runs.
            this.clashNumToSelect = clashNumToSelect;
            Init(context, clashTest);
        }

        public ClashResultMode(Context context, ClashTestDataWrapper clashTest)
        {
            Init(context, clashTest);
        }

        /// <summary>
        /// Stores the context before SetCurrentTest, because later refreshes read the panels from
        /// it; no events are attached here, that waits for Activate.
        /// </summary>
        private void Init(Context context, ClashTestDataWrapper clashTest)
        {
            this.context = context;
            SetCurrentTest(clashTest);
            inputWindowConnector = new PropsHelper.InputWindow.Connector("ClashResultMode");
            // Computes the Prev and Next neighbours so the top bar can show them once the mode is
            // activated.
            RefreshPrevAndNextClashTests();
        }

        /// <summary>
        /// Every switch of the current test goes through here so the runtime view settings always
        /// follow the test being shown.
        /// </summary>
        private void SetCurrentTest(ClashTestDataWrapper clashTest)
        {
            currentTest = clashTest;
            LSingleton<RuntimeClashViewSettingsController>.Instance.Refresh(currentTest);
        }

        public void SetIsLoadingScreenEnabled(bool value)
        {
            context.LoadingScreen.SetActive(value);
        }

        /// <summary>
        /// Completion callback of RequestGetClashTestResults, so it runs each time a test's results
        /// arrive.
        /// </summary>
        public void RefreshClashData()
        {
            // Remembers the result state just loaded; a test with no revision records Guid.Empty.
            lastResultGuid = currentTest.Data.Revision?.ResultState ?? Guid.Empty;
            context.Filters.ProcessClashDatasChanged();

            // The sort flag is read once and then cleared, so only the first refresh after a run
            // uses the default sort.
            context.ResultPanel.Refresh(currentTest, runDefaultSortComparerOnRefresh);
            runDefaultSortComparerOnRefresh = false;

            RefreshToolbarStatsCaption();
            RefreshCheckoutPanel();

            // The pending number is searched among all loaded clashes by Number; if none matches,
            // the request is still dropped so it never fires on a later refresh.
            if (clashNumToSelect.HasValue)
            {
                ClashBase clash = ClashTestsManager.Instance.ClashesDict.Values.FirstOrDefault(c => c.Number == clashNumToSelect.Value);
                if (clash != null)
                {
                    // A clash inside a collapsed group has no visible row, so its parent is
                    // expanded before scrolling to it.
                    if (clash.Parent != null)
                    {
                        clash.Parent.SetIsExpanded(true, false);
                    }
                    // Clears the old selection so the requested clash ends up as the only selected
                    // row.
                    context.ResultPanel.ClearSelection(false);
                    context.ResultPanel.ToggleIsSelected(clash, true, true);
                    context.ResultPanel.ScrollToClash(clash, false);
                }
                this.clashNumToSelect = null;
            }
        }

        /// <summary>
        /// Entry point when the mode becomes current: attaches all handlers, shows the results tab,
        /// syncs the two settings toggles with the panel, then selects and loads the current test.
        /// </summary>
        public void Activate()
        {
            Subscribe();

            context.ResultsTab.SetActive(true);
            context.ResultPanel.SetIsActive(true);
            context.ResultPanel.RefreshLevelList();
            context.ResultPanel.ClearSettingsPanel();
            // The toggle buttons only mirror the panel's state here; SetIsEnabledViewSettings and
            // SetIsEnabledClashSettings change both together later.
            context.Toolbar.ToggleButtonViewSettings.SetState(context.ResultPanel.IsEnabledViewSettings());
            context.Toolbar.ToggleButtonClashSettings.SetState(context.ResultPanel.IsEnabledClashSettings());
            // SelectClashTest starts an asynchronous results request, and RefreshClashData fills
            // the list when it completes.
            SelectClashTest(currentTest);

            isWindowActive = true;
        }

        /// <summary>
        /// Reverses Activate: handlers are detached first so the teardown below cannot re-enter
        /// them.
        /// </summary>
        public void Close()
        {
            Unsubscribe();

            // Saves the current view and closes the test in ClashTestsManager before the panel is
            // cleared.
            CloseCurrentClashTest();

            context.ResultsTab.SetActive(false);
            context.ResultPanel.SetIsActive(false);
            context.ResultPanel.Clear();
            context.ResultPanel.ClearSettingsPanel();

            GlobalObservers.hasSelectedCDClashObserver.Refresh();
            // Called by hand after clearing so the toolbar is refreshed for the now-empty
            // selection.
            ResultPanel_SelectionChanged();

            SetIsLoadingScreenEnabled(false);
        }

        /// <summary>
        /// Each registration here must have a matching removal in Unsubscribe; a missing pair would
        /// leave handlers firing after Close.
        /// </summary>
        private void Subscribe()
        {
            SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;
            LoadedProject.OnProjectWasChanged += LoadedProject_ProjectWasChanged;

            Singleton<Markers2>.Instance.OnPermissionsChanged += ProjectPermissionChangedHandler;

            context.ResultPanel.OnApplicationExit += ResultPanel_ApplicationExit;
            // The per-test listener is bound to the current test's GUID, so SelectClashTestHandler
            // removes and re-adds it whenever the test changes.
            ClashTestsManager.Instance.AddListenerToSpecificClashTest(currentTest.GUID, ClashTestsManager_ClashTestChanged);
            ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManager_ClashTestsRemovedHandler;
            ClashTestsManager.Instance.OnCurrentTestChanged += ClashTestManager_CurrentTestChangedHandler;
            context.Toolbar.ButtonRename.onClick.AddListener(RenameClickHandler);
            context.Toolbar.ButtonGroup.onClick.AddListener(ButtonGroupClickHandler);
            context.Toolbar.ButtonRunClashDetection.onClick.AddListener(RunClashTestClickedHandler);
            context.Toolbar.ButtonSyncWithIT.onClick.AddListener(Toolbar_ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.onClick.AddListener(RunClashTestAndSyncWithITClickedHandler);
            context.Toolbar.ButtonNewEmptyGroup.onClick.AddListener(NewEmptyGroupClickedHandler);
            context.Toolbar.ButtonUngroup.onClick.AddListener(UngroupClickedHandler);

            // The More dropdown rebuilds its options from the current selection and rights each
            // time just before it opens.
            context.Toolbar.DropdownButtonMore.BeforeOpening += BuildContextMenu;

            context.ResultPanel.OnSelectionChanged += ResultPanel_SelectionChanged;
            context.ResultPanel.OnOpenContextMenuRequested += OpenContextMenuRequestHandler;
            context.ResultPanel.OnRecalculateCurrentTestStatsRequested += RecalcCurrentTestStats;
            context.ResultPanel.OnRefreshFiltersRequested += ResultPanel_RefreshFiltersRequestHandler;

            context.Toolbar.ToggleButtonClashSettings.OnClick.AddListener(ClashSettingsToggleClickedHandler);
            context.Toolbar.ToggleButtonViewSettings.OnClick.AddListener(ViewSettingsToggleClickedHandler);

            context.TopToolbar.OnButtonBackClicked += ButtonBackClickedHandler;
            context.TopToolbar.OnClashTestSelected += SelectClashTestHandler;
            context.TopToolbar.OnButtonPrevClicked += SelectPrevClashTestHandler;
            context.TopToolbar.OnButtonNextClicked += SelectNextClashTestHandler;

            context.Filters.OnEndFiltering += Filters_EndFilteringHandler;

            Markers2 markers = Singleton<Markers2>.Instance;
            markers.OnMarkersChanged += MarkersChangedHandler;
            markers.OnMarkersDeleted += MarkersDeletedHandler;
        }


        /// <summary>
        /// Mirror of Subscribe; the per-test listener is removed by handler, so it does not depend
        /// on which test was current.
        /// </summary>
        private void Unsubscribe()
        {
            SceneBuilder.OnChangedVisualState -= SceneBuilder_OnChangedVisualState;
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged -= VisualTabModel_OnChanged;
            LoadedProject.OnProjectWasChanged -= LoadedProject_ProjectWasChanged;

            context.ResultPanel.OnApplicationExit -= ResultPanel_ApplicationExit;

            Singleton<Markers2>.Instance.OnPermissionsChanged -= ProjectPermissionChangedHandler;

            ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClashTestChanged);
            ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManager_ClashTestsRemovedHandler;
            ClashTestsManager.Instance.OnCurrentTestChanged -= ClashTestManager_CurrentTestChangedHandler;
            context.Toolbar.ButtonRename.onClick.RemoveListener(RenameClickHandler);
            context.Toolbar.ButtonGroup.onClick.RemoveListener(ButtonGroupClickHandler);
            context.Toolbar.ButtonRunClashDetection.onClick.RemoveListener(RunClashTestClickedHandler);
            context.Toolbar.ButtonSyncWithIT.onClick.RemoveListener(Toolbar_ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.onClick.RemoveListener(RunClashTestAndSyncWithITClickedHandler);
            context.Toolbar.ButtonNewEmptyGroup.onClick.RemoveListener(NewEmptyGroupClickedHandler);
            context.Toolbar.ButtonUngroup.onClick.RemoveListener(UngroupClickedHandler);

            context.Toolbar.DropdownButtonMore.BeforeOpening -= BuildContextMenu;

            context.ResultPanel.OnSelectionChanged -= ResultPanel_SelectionChanged;
            context.ResultPanel.OnOpenContextMenuRequested -= OpenContextMenuRequestHandler;
            context.ResultPanel.OnRecalculateCurrentTestStatsRequested -= RecalcCurrentTestStats;
            context.ResultPanel.OnRefreshFiltersRequested -= ResultPanel_RefreshFiltersRequestHandler;

            context.Toolbar.ToggleButtonClashSettings.OnClick.RemoveListener(ClashSettingsToggleClickedHandler);
            context.Toolbar.ToggleButtonViewSettings.OnClick.RemoveListener(ViewSettingsToggleClickedHandler);

            context.TopToolbar.OnButtonBackClicked -= ButtonBackClickedHandler;
            context.TopToolbar.OnClashTestSelected -= SelectClashTestHandler;
            context.TopToolbar.OnButtonPrevClicked -= SelectPrevClashTestHandler;
            context.TopToolbar.OnButtonNextClicked -= SelectNextClashTestHandler;

            context.Filters.OnEndFiltering -= Filters_EndFilteringHandler;

            Markers2 markers = Singleton<Markers2>.Instance;
            markers.OnMarkersChanged -= MarkersChangedHandler;
            markers.OnMarkersDeleted -= MarkersDeletedHandler;
        }

        /// <summary>
        /// When filtering finishes, the panel either applies the active filters, telling it whether
        /// any sub-clash filter is among them, or returns to the unfiltered list; the view then
        /// scrolls back to the selection.
        /// </summary>
        private void Filters_EndFilteringHandler()
        {
            if (context.Filters.HasAnyFilterActive)
            {
                bool clashSubTreeWithResultStateHasFilter = context.Filters.HasAnySubclashFilterActive;
                context.ResultPanel.ApplyFilterHandler(clashSubTreeWithResultStateHasFilter);
            }
            else
            {
                context.ResultPanel.EndFilteringHandler();
            }
            
            ScrollToFirstSelectedElement();
        }

        /// <summary>
        /// Scrolls to the first selected row that survives filtering, expanding its parent group
        /// first so the row exists in the list.
        /// </summary>
        private void ScrollToFirstSelectedElement()
        {
            ClashBase firstSelected = context.ResultPanel.GetSelectedPresenters(false).FirstOrDefault(c => !c.IsFiltered);
            if (firstSelected != null)
            {
                if (firstSelected.Parent != null)
                {
                    firstSelected.Parent.SetIsExpanded(true, false);
                }
                context.ResultPanel.ScrollToClash(firstSelected, false);
                // Marks the list for rebuilding so the expanded parent and scroll position show
                // up.
                context.ResultPanel.SetListBuilderDirty();
            }
        }

        private void SceneBuilder_OnChangedVisualState(SceneBuilder.ChangedVisualState changedVisualState)
        {
            // The window flag is passed along, so the filters can treat visual changes differently
            // while the window is closed.
            context.Filters.ProcessSceneVisualStateChange(changedVisualState, isWindowActive);
        }

        private void VisualTabModel_OnChanged()
        {
            context.Filters.ProcessVisualTabModelChanged(currentTest);
        }


        /// <summary>
        /// If the removed batch contains the current test, the owner is asked to leave the mode;
        /// Guid.Empty means no test is to be selected afterwards.
        /// </summary>
        private void ClashTestsManager_ClashTestsRemovedHandler(List<ClashTestDataWrapper> tests)
        {
            if (tests.Contains(currentTest))
            {
                OnExitFromModeAndSelectClashTestRequested?.Invoke(Guid.Empty);
            }
        }

        /// <summary>
        /// With the window closed, the reload is deferred; ApplyAllAccumulatedChanges performs it
        /// when the window opens.
        /// </summary>
        private void ClashTestManager_CurrentTestChangedHandler()
        {
            if (isWindowActive)
            {
                LoadClashesForCurrentTest(true);
            }
            else
            {
                currentTestChanged = true;
            }
        }

        /// <summary>
        /// Reacts only to changes of the current test; several flags can arrive together, and each
        /// matching block runs in turn.
        /// </summary>
        private void ClashTestsManager_ClashTestChanged(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField changedFields,
                                                        ClashTestsManager.eChangeFieldSource source)
        {
            if (clashTest == currentTest)
            {
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IssueStats))
                {
                    RefreshToolbarStatsCaption();
                }
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.ClashStats))
                {
                    RefreshToolbarStatsCaption();
                }
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocal) ||
                    changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked)    )
                {
                    LSingleton<RuntimeClashViewSettingsController>.Instance.Refresh(currentTest);
                    // The view becomes read-only when the test is neither local nor locked by this
                    // user on this device, or when the project disallows all changes.
                    bool ifCurTestLockedFromAnotherDevice = !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest) ||
                        LoadedProject.AllChangeOperationsDisabled();
                    context.ResultPanel.SetIsViewOnlyMode(ifCurTestLockedFromAnotherDevice);
                    RefreshToolbar();
                    RefreshCheckoutPanel();
                }					
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible) ||
                    changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsPublic))
                {
                    // If the test is no longer visible to this user, the owner is asked to leave
                    // the mode while passing the test's GUID.
                    if (!ClashesAPI.Instance.IsVisible(currentTest.GUID))
                    {
                        OnExitFromModeAndSelectClashTestRequested?.Invoke(currentTest.GUID);
                    }
                }
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.Name))
                {
                    context.TopToolbar.SetSelectedClashTest(clashTest.Name);
                }
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors))
                {
                    RefreshCheckoutPanel();
                    RefreshToolbar();
                }
                // New results on the server trigger a reload; passing true saves the current view
                // first.
                if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.ResultState))
                {
                    LoadClashesForCurrentTest(true);
                }
                // Filters and the settings panel are refreshed for every change of the current
                // test, whatever the flags.
                context.Filters.ProcessClashTestFieldsChanged(clashTest, changedFields);
                context.ResultPanel.RefreshSettingsPanel(currentTest);
            }
        }

        private void ResultPanel_RefreshFiltersRequestHandler()
        {
            context.Filters.ProcessClashDatasChanged();
        }

        private void ResultPanel_SelectionChanged()
        {
            RefreshToolbar();
        }

        /// <summary>
        /// Flips the view-settings panel; the setter below keeps it exclusive with the
        /// clash-settings panel.
        /// </summary>
        private void ViewSettingsToggleClickedHandler()
        {
            bool curState = context.ResultPanel.IsEnabledViewSettings();
            SetIsEnabledViewSettings(!curState);
        }
        private void SetIsEnabledViewSettings(bool value)
        {
            // Only one settings panel can be open: turning this one on first turns the clash panel
            // off. Turning off never recurses, so the two setters cannot loop.
            if (value && context.ResultPanel.IsEnabledClashSettings())
            {
                SetIsEnabledClashSettings(false);
            }
            context.ResultPanel.SetIsEnabledViewSettings(value);
            context.Toolbar.ToggleButtonViewSettings.SetState(value);
        }

        private void ClashSettingsToggleClickedHandler()
        {
            bool curState = context.ResultPanel.IsEnabledClashSettings();
            SetIsEnabledClashSettings(!curState);
        }
        private void SetIsEnabledClashSettings(bool value)
        {
            // Mirror of the rule above: opening clash settings closes view settings first.
            if (value && context.ResultPanel.IsEnabledViewSettings())
            {
                SetIsEnabledViewSettings(false);
            }
            context.ResultPanel.SetIsEnabledClashSettings(value);
            context.Toolbar.ToggleButtonClashSettings.SetState(value);
        }

        /// <summary>
        /// When some selected clashes are hidden by filters, the user chooses between all selected
        /// and only visible ones; otherwise every selected clash is grouped.
        /// </summary>
        private void ButtonGroupClickHandler()
        {
            if (!context.ResultPanel.AllSelectedClashesAreVisible)
            {
                ClashHelper.OpenSelectionAllOrOnlyVisibleClashesWindow((ClashHelper.eAllOrOnlyVisibleState state) =>
                {
                    TryToGroupSelectedClashes(state == ClashHelper.eAllOrOnlyVisibleState.OnlyVisible);
                });
            }
            else
            {
                TryToGroupSelectedClashes(false);
            }
        }

        /// <summary>
        /// Same choice as for grouping, applied to ungrouping.
        /// </summary>
        private void UngroupClickedHandler()
        {
            if (!context.ResultPanel.AllSelectedClashesAreVisible)
            {
                ClashHelper.OpenSelectionAllOrOnlyVisibleClashesWindow((ClashHelper.eAllOrOnlyVisibleState state) =>
                {
                    TryToUngroupSelectedClashes(state == ClashHelper.eAllOrOnlyVisibleState.OnlyVisible);
                });
            }
            else
            {
                TryToUngroupSelectedClashes(false);
            }
        }

        /// <summary>
        /// Moves one child clash out of its group into the root list at the given position and
        /// marks it not reviewed.
        /// </summary>
        private void TryToMoveClashOutFromParentGroup(ClashBase clash, int indexToInsert)
        {
            // Only child clashes may be moved out; groups are handled by
            // TryToExplodeGroupAndGetAffectedClashes.
            if (clash.IsGroup)
            {
                UnityEngine.Debug.LogError("Trying to move the group out from the parent group");
                return;
            }
            // A group carrying an issue marker must not change its members, so the move is refused
            // with an error message.
            if (clash.Parent != null && HasClashLinkedIssue(clash.Parent))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
                return;
            }
            
            // A missing parent index (-1) is clamped so the clash goes to the top of the list.
            indexToInsert = UnityEngine.Mathf.Max(0, indexToInsert);

            context.ResultPanel.MoveClashToRoot(clash, false, indexToInsert);
            clash.SetReviewStatus(eReviewStatus.NotReviewed);
        }

        /// <summary>
        /// Breaks a group apart: its children go to the root list where the group stood, they are
        /// appended to affectedClashes for reselection, and the group itself is removed.
        /// </summary>
        private void TryToExplodeGroupAndGetAffectedClashes(ClashBase group, List<ClashBase> affectedClashes)
        {
            if (!group.IsGroup)
            {
                UnityEngine.Debug.LogError("Trying to explode non-group element");
                return;
            }

            if (HasClashLinkedIssue(group))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
                return;
            }

            // Position of the group in the root list; -1 if it is not found there.
            int groupIndex =  ClashTestsManager.Instance.Clashes.IndexOf(group);
            if (group.Children != null)
            {
                // Walks the children from last to first and moves each to root at the group's
                // index; the second argument is true only when that index is -1.
                for (int i = group.Children.Count - 1; i >= 0; i--)
                {
                    affectedClashes.Add(group.Children[i]);
                    context.ResultPanel.MoveClashToRoot(group.Children[i], groupIndex <= -1, groupIndex);
                }
            }

            // RemoveGroup repeats the group and issue checks, then drops the now-empty group from
            // the list and the manager.
            RemoveGroup(group);
        }

        /// <summary>
        /// Renames the single selected clash or group through the input window; with zero or
        /// several rows selected nothing happens.
        /// </summary>
        private void RenameClickHandler()
        {
            IEnumerable<ClashBase> selection = context.ResultPanel.GetSelectedPresenters(false);
            if (OnlyOne(selection))
            {
                var selectedPresenter = selection.First();
                PropsHelper.InputWindow.Instance.Show(inputWindowConnector, 
                                            UserText.Rename, 
                                            UserText.ClashDetection_ResultPanel_RenameCaption, 
                                            UserText.Name + ":",
                                            null,
                                            (string name) =>
                                            {
                                                selectedPresenter.SetName(name);
                                                // Renaming a root clash that is not reviewed and has
                                                // no issue also marks it Reviewed.
                                                if (selectedPresenter.Parent == null &&
                                                    selectedPresenter.ReviewStatus == eReviewStatus.NotReviewed && 
                                                    selectedPresenter.MarkerState == eMarkerState.NoMarker)
                                                {
                                                    SetClashReviewedStatus(selectedPresenter, eReviewStatus.Reviewed);
                                                }
                                                // Writes the rename (and any status change) to the
                                                // current test.
                                                ClashTestsManager.Instance.CurrentTest_FlushChanges();
                                            }, null, "");
                // Called after Show so the input field starts with the current name.
                PropsHelper.InputWindow.Instance.SetInputText(selectedPresenter.Name);
            }
        }

        /// <summary>
        /// Sets the review status and flushes it to the current test straight away.
        /// </summary>
        private void SetClashReviewedStatus(ClashBase clash, eReviewStatus status)
        {
            clash.SetReviewStatus(status);
            ClashTestsManager.Instance.CurrentTest_FlushChanges();
        }

        /// <summary>
        /// Asks for a name and creates an empty group; if TryCreateGroup returns null, nothing is
        /// added or flushed.
        /// </summary>
        private void NewEmptyGroupClickedHandler()
        {
            Statistics.AddStat(StatActionType.CDT_NewEmptyGroup);

            PropsHelper.InputWindow.Instance.Show(  inputWindowConnector, 
                                        UserText.ClashDetection_ResultPanel_CreateGroup, 
                                        UserText.ClashDetection_ResultPanel_EnterGroupName,
                                        UserText.Name + ":",
                                        null,
                                        (string name) =>
                                        {
                                            ClashDetectionGroupDataWrapper newGroupData = ClashTestsManager.Instance.TryCreateGroup(name);
                                            if (newGroupData != null)
                                            {
                                                context.ResultPanel.AddedClashHandler(newGroupData);
                                                // The new group takes the position of the first
                                                // selected row (or the top) and becomes the only
                                                // selection.
                                                InsertOrAddGroupAndSelect(newGroupData);
                                                RecalcCurrentTestStats();
                                                ClashTestsManager.Instance.CurrentTest_FlushChanges();
                                            }
                                        }, 
                                        null, 
                                        "");
        }

        /// <summary>
        /// Inserts the group, then makes it the only selected row and scrolls to it.
        /// </summary>
        private void InsertOrAddGroupAndSelect(ClashBase group)
        {
            InsertOrAddGroup(group);
            
            context.ResultPanel.ClearSelection(false);
            context.ResultPanel.ToggleIsSelected(group, true, true);
            context.ResultPanel.ScrollToClash(group, false);
        }

        // returns the previous index of the first selected element
        private int InsertOrAddGroup(ClashBase group)
        {
            // Inserting at the first selected row's index puts the group just above that row; for
            // example a selection at index 4 moves from 4 to 5 and the group takes 4. With nothing
            // selected (-1) the group goes to index 0.
            int indexOfSelected = context.ResultPanel.GetIndexOfFirstSelectedClashOrGroup();
            if (indexOfSelected > -1)
            {
                ClashTestsManager.Instance.Clashes.Insert(indexOfSelected, group);
            }
            else
            {
                ClashTestsManager.Instance.Clashes.Insert(0, group);
            }

            // The list view is only rebuilt after being marked dirty.
            context.ResultPanel.SetListBuilderDirty();
            return indexOfSelected;
        }

        /// <summary>
        /// Removes a group with no issue: it is released, removed from the root list and from the
        /// manager, the list is marked dirty, and only then recycled.
        /// </summary>
        private void RemoveGroup(ClashBase group)
        {
            if (!group.IsGroup)
            {
                UnityEngine.Debug.LogError("Trying remove clash as group");
                return;
            }
            if (HasClashLinkedIssue(group))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
                return;
            }
            
            group.Release();
            ClashTestsManager.Instance.Clashes.Remove(group);
            ClashTestsManager.Instance.RemoveClashGroup(group as ClashDetectionGroupDataWrapper);
            context.ResultPanel.SetListBuilderDirty();
            // Recycling comes last, after every reference to the group has been dropped.
            group.Recycle();
        }

        /// <summary>
        /// A clash counts as having an issue whenever its marker state is anything but NoMarker.
        /// </summary>
        private bool HasClashLinkedIssue(ClashBase clash)
        {
            return clash.MarkerState != eMarkerState.NoMarker;
        }

        /// <summary>
        /// Regroups the test's automatic groups on the server, then reloads the results, saving the
        /// current view, and hides the loading screen.
        /// </summary>
        private void RegroupNonManualClashGroupsClickHandler()
        {
            SetIsLoadingScreenEnabled(true);
            Statistics.AddStat(StatActionType.CDT_RegroupNonManual);
            ClashTestsManager.Instance.RegroupClashTests(new List<ClashesAPI.IClashesTest>() { currentTest.Data }, () =>
            {
                LoadClashesForCurrentTest(true);
                SetIsLoadingScreenEnabled(false);
            });
        }

        private void Toolbar_ButtonSyncWithITClickedHandler()
        {
            SyncWithIT();
        }

        /// <summary>
        /// Reruns the test: the next refresh uses the default sort, the test is closed without
        /// clearing the panel, and the results are reloaded when the run finishes.
        /// </summary>
        private void RunClashTestClickedHandler()
        {
            runDefaultSortComparerOnRefresh = true;
            ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();
            Statistics.AddStat(StatActionType.CDT_RunClashTest);
            ClashTestsManager.Instance.RunClashTests(new List<ClashesAPI.IClashesTest>() { currentTest.Data }, () => 
            {
                LoadClashesForCurrentTest(false);
            });
        }

        /// <summary>
        /// Runs and syncs the test; when it completes, results are reloaded only if the
        /// result-state GUID differs from the one recorded at the last refresh.
        /// </summary>
        private void RunClashTestAndSyncWithITClickedHandler()
        {
            runDefaultSortComparerOnRefresh = true;
            Statistics.AddStat(StatActionType.CDT_RunSetAndSyncWithIT);
            ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();
            ClashTestsManager.Instance.RunClashTestsAndSyncWithIT(new List<ClashesAPI.IClashesTest>() { currentTest.Data }, () =>
            {
                // A missing revision gives Guid.Empty, which then compares against lastResultGuid
                // like any other value.
                Guid resultGuid = currentTest.Data.Revision?.ResultState ?? Guid.Empty;
                if (!resultGuid.Equals(lastResultGuid))
                {
                    LoadClashesForCurrentTest(false);
                }
            });
        }

        /// <summary>
        /// Syncs the test, closing it without clearing first, and reloads the results when the sync
        /// completes.
        /// </summary>
        private void SyncWithIT()
        {
            Statistics.AddStat(StatActionType.CDT_SyncWithIT);
            ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();
            ClashTestsManager.Instance.SyncTestsWithIT(new List<ClashesAPI.IClashesTest>() { currentTest.Data }, () => 
            {
                LoadClashesForCurrentTest(false);
            }, null);
        }

        /// <summary>
        /// Recomputes the visibility and enabled state of every toolbar button from the selection,
        /// project mode, edit rights and lock state.
        /// </summary>
        private void RefreshToolbar()
        {
            var selection = context.ResultPanel.GetSelectedPresenters(false);
            bool selectionEmpty = !selection.Any();
            bool onlyOneSelected = OnlyOne(selection);
            bool isViewOnlyProject = LoadedProject.AllChangeOperationsDisabled();
            bool hasEditRights = ClashTestsRightsHelper.HasRightsToEditClashTest(currentTest);
            bool lockedByCurrentUserFromThisDevice = ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest);
            bool hasRightsAndCorretLocked = hasEditRights && lockedByCurrentUserFromThisDevice;
            // True for an empty selection as well, which leads the ungroup button to show the
            // explode icon and tip.
            bool thereAreOnlyGroupsInSelection = !selection.Any(c => !c.IsGroup);

            // Ungroup is enabled when the selection contains a group or a grouped child. It shows
            // the explode look when disabled or when only groups are selected, and the
            // remove-from-group look otherwise.
            void RefreshUngroupButtonView()
            {
                bool enabled = !isViewOnlyProject &&
                               selection.Any(clash => clash.IsGroup || clash.Parent != null)
                               && hasRightsAndCorretLocked;

                string tooltip;
                UnityEngine.Sprite sprite;                    
                if (!enabled || thereAreOnlyGroupsInSelection)
                {
                    sprite = context.UngroupCrossSprite;
                    tooltip = UserText.ClashDetection_ResultsPanel_ExplodeGroup_Tip;
                }
                else
                {
                    sprite = context.UngroupArrowSprite;
                    tooltip = UserText.ClashDetection_ResultsPanel_RemoveFromGroup_Tip;
                }

                context.Toolbar.ButtonUngroup.interactable = enabled;
                context.Toolbar.ButtonUngroupIcon.sprite = sprite;
                context.Toolbar.ButtonUngroupTooltip.SetText(tooltip);
            }

            // Grouping needs one non-group clash or at least two items selected. Unlike the other
            // buttons it requires a lock by this user on this device instead of the
            // local-or-locked check.
            bool CanCallGroupCommand()
            {
                return !isViewOnlyProject && 
                        ((onlyOneSelected && !selection.First().IsGroup) || MoreThanOne(selection)) &&
                        hasEditRights && ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);
            }

            // Rename needs exactly one selected row besides edit rights and a lock.
            context.Toolbar.ButtonRename.interactable = !isViewOnlyProject && onlyOneSelected && hasRightsAndCorretLocked;

            // The New Empty Group and Group buttons swap places: the first is shown only with an
            // empty selection, the second only with a non-empty one.
            context.Toolbar.ButtonNewEmptyGroup.gameObject.SetActive(selectionEmpty);
            context.Toolbar.ButtonNewEmptyGroup.interactable = !isViewOnlyProject && hasRightsAndCorretLocked;

            context.Toolbar.ButtonGroup.gameObject.SetActive(!selectionEmpty);
            context.Toolbar.ButtonGroup.interactable = CanCallGroupCommand();

            RefreshUngroupButtonView();

            context.Toolbar.ButtonRunClashDetection.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanRunClashTest(currentTest);
            context.Toolbar.ButtonSyncWithIT.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanSyncClashTestWithIT(currentTest);
            context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanRunAndSyncWithITTest(currentTest);
        }

        /// <summary>
        /// Asks to lock the current test and refreshes the top bar (including the checkout panel)
        /// when the request completes.
        /// </summary>
        private void ButtonCheckoutClickedHandler()
        {
            ClashTestsManager.Instance.LockClashTestsOrShowError(new List<ClashesAPI.IClashesTest>() { currentTest.Data }, () =>
            {
                RefreshTopToolbarView();
            });
        }

        /// <summary>
        /// Does nothing at the start of the list, where there is no previous test.
        /// </summary>
        private void SelectPrevClashTestHandler()
        {
            if (prevClashTest != null)
            {
                Statistics.AddStat(StatActionType.CDT_SelectPreviousTest);
                SelectClashTestHandler(prevClashTest);
            }
        }

        private void SelectNextClashTestHandler()
        {
            if (nextClashTest != null)
            {
                Statistics.AddStat(StatActionType.CDT_SelectNextTest);
                SelectClashTestHandler(nextClashTest);
            }
        }

        /// <summary>
        /// Switching test: the old test is closed and its per-test listener removed, the new one is
        /// loaded, and the listener is registered for the new GUID.
        /// </summary>
        private void SelectClashTestHandler(ClashTestDataWrapper clashTest)
        {
            // Must run before SelectClashTest, since it closes and saves the view for the test
            // that is still current.
            CloseCurrentClashTest();
            ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClashTestChanged);
            SelectClashTest(clashTest);
            ClashTestsManager.Instance.AddListenerToSpecificClashTest(currentTest.GUID, ClashTestsManager_ClashTestChanged);
        }

        /// <summary>
        /// Makes the given test current and refreshes neighbours, top bar and filters before
        /// requesting its results; no view is saved here because the caller has already closed the
        /// old test.
        /// </summary>
        private void SelectClashTest(ClashTestDataWrapper clashTest)
        {
            SetCurrentTest(clashTest);
            RefreshPrevAndNextClashTests();
            RefreshTopToolbarView();
            context.Filters.ProcessClashTestChanged(currentTest);
            LoadClashesForCurrentTest(false);
        }

        /// <summary>
        /// Closes the current test: saves its view, clears any clash operation in progress, creates
        /// the cast for the current GUID and closes the test in the manager.
        /// </summary>
        private void CloseCurrentClashTest()
        {
            ResultPanelController.SaveViewForCurrentClashBySetting();
            var clashOperation = LSingleton<ClashOperation>.Instance;
            if (clashOperation.Exists)
            {
                clashOperation.Clear();
            }
            // Runs while currentTest still points at the test being closed.
            context.ResultPanel.CreateCastFromClashTest(currentTest.GUID);
            ClashTestsManager.Instance.CloseCurrentClashTest();
        }

        /// <summary>
        /// Shows the current test's name, enables Prev and Next only when a neighbour exists, and
        /// refreshes the checkout panel.
        /// </summary>
        private void RefreshTopToolbarView()
        {
            context.TopToolbar.SetSelectedClashTest(currentTest.Name);

            context.TopToolbar.RefreshPrevNextClashTestSelection(prevClashTest != null, nextClashTest != null);
            RefreshCheckoutPanel();
        }

        /// <summary>
        /// Puts the checkout panel in one of three modes: new local test, locked test (with the
        /// lock owner's name) or unlocked test that may be checked out.
        /// </summary>
        private void RefreshCheckoutPanel()
        {
            // The panel is hidden in a project that disallows changes, but is still configured
            // below.
            context.TopToolbar.CheckoutPanel.gameObject.SetActive(!LoadedProject.AllChangeOperationsDisabled());
            if (currentTest.Data.IsLocal)
            {
                bool canCreateAndLockTest = ClashTestsRightsHelper.HasRightsToCreateClashTest();
                context.TopToolbar.CheckoutPanel.SetNewTestMode(canCreateAndLockTest, RelinquishTestClickHandler);
            }
            else if (currentTest.Data.IsLocked)
            {
                bool isLockedByCurrentUser = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMe);
                bool isLockedByCurrentUserFromThisDevice = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);
                string userName = MarkersHelper.GetUserName(currentTest.Data.LockAuthor);
                context.TopToolbar.CheckoutPanel.SetLockedMode(isLockedByCurrentUser, isLockedByCurrentUserFromThisDevice, userName, RelinquishTestClickHandler);
            }
            else
            {
                // An unlocked test shows a checkout button, enabled only when the current user may
                // lock it.
                bool canChackoutTest = ClashTestsRightsHelper.CanCurrentUserLockTest(currentTest);
                context.TopToolbar.CheckoutPanel.SetUnlockedMode(canChackoutTest, LockTestClickedHandler);
            }
            context.TopToolbar.CheckoutPanel.RefreshCaption(currentTest);
        }

        /// <summary>
        /// Requests a lock on the current test with the loading screen shown until the callback
        /// arrives.
        /// </summary>
        private void LockTestClickedHandler()
        {
            SetIsLoadingScreenEnabled(true);
            ClashTestsManager.Instance.RequestLockCurrentTest(() =>
            {
                SetIsLoadingScreenEnabled(false);
            });
        }

        /// <summary>
        /// Flushes pending changes of the current test before asking to release its lock, so edits
        /// are not left behind.
        /// </summary>
        private void RelinquishTestClickHandler()
        {
            SetIsLoadingScreenEnabled(true);

            ClashTestsManager.Instance.TryToFlushChangesOfCurrentTest();
            ClashTestsManager.Instance.RequestRelinquishCurrentTest(() =>
            {
                SetIsLoadingScreenEnabled(false);
            });
        }

        /// <summary>
        /// Scans the loaded tests in order: each test before the current one overwrites prev, and
        /// the one right after it becomes next. For A, B, C with B current, prev is A and next is
        /// C. If the current test is missing, prev ends as the last test and next stays null.
        /// </summary>
        private void RefreshPrevAndNextClashTests()
        {
            prevClashTest = null;
            nextClashTest = null;
            bool foundCurrent = false;
            foreach (var test in ClashTestsManager.Instance.GetAllLoadedClashTest())
            {
                // The loop stops at the first test after the current one.
                if (foundCurrent)
                {
                    nextClashTest = test;
                    return;
                }

                if (test == currentTest)
                {
                    foundCurrent = true;
                }
                else
                {
                    prevClashTest = test;
                }
            }
        }

        /// <summary>
        /// Shows the stats of the current revision; nothing is updated when there is no test, data,
        /// revision or stat.
        /// </summary>
        private void RefreshToolbarStatsCaption()
        {
            var stat = currentTest?.Data?.Revision?.Stat;
            if (stat.HasValue)
            {
                // Total counts clashing plus resolved groups, for example 12 clashing and 3
                // resolved gives 15.
                int clashesCountClashing = stat.Value.GroupsClashing + stat.Value.GroupsResolved;
                int issues = currentTest.Issues;
                context.TopToolbar.RefreshStats(clashesCountClashing, stat.Value.GroupsClashing, stat.Value.GroupsResolved, issues);
            }
        }

        /// <summary>
        /// Right-click on the panel: the options are rebuilt from the current state and then the
        /// menu opens at the mouse.
        /// </summary>
        private void OpenContextMenuRequestHandler()
        {
            BuildContextMenu();
            context.ContextMenu.OpenByMouse();
        }


        /// <summary>
        /// Collects dropdown options; each IncGroupIndex call starts a new separator group for the
        /// options added after it.
        /// </summary>
        private class ContextMenuBuilder
        {
            private int groupIndex = 0;
            public void IncGroupIndex()
            {
                groupIndex++;
            }

            /// <summary>
            /// The view getter decides whether the option appears at all; the interactable getter
            /// is evaluated once, when the option is built, so it reflects the state at that
            /// moment.
            /// </summary>
            public void Add(string name, Func<bool> isViewGetter, Func<bool> isInteractableGetter, Action action)
            {
                if(isViewGetter())
                {
                    Options.Add(new AppProfiler.DropdownOptions(name, null, null, action, groupIndex, isInteractableGetter(), "", ""));
                }
            }
            public List<AppProfiler.DropdownOptions> Options = new List<AppProfiler.DropdownOptions>(17);
        }
        
        /// <summary>
        /// Builds the More and context menu options from the selection, rights and lock state; it
        /// runs each time a menu is about to open, so the options are never stale.
        /// </summary>
        private void BuildContextMenu()
        {
            var selection = context.ResultPanel.GetSelectedPresenters(false);
            bool selectionEmpty = !selection.Any();
            bool onlyOneSelected = OnlyOne(selection);
            bool isViewOnlyProject = LoadedProject.AllChangeOperationsDisabled();
            bool hasEditRights = ClashTestsRightsHelper.HasRightsToEditClashTest(currentTest);
            bool lockedByCurrentUser = currentTest.Data.IsLockedByMe;
            bool lockedByCurrentUserFromThisDevice = ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest);

            // Options fall into five groups: test editing, list editing, lock and history, run and
            // sync, and force relinquish.
            var cb = new ContextMenuBuilder();

            cb.Add(UserText.Rename,
                () => onlyOneSelected && hasEditRights,
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                RenameClickHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_ImportSettingsFromAnotherTest,
                () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest),
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                ImportSettingsFromAnotherTestClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_ExportTest, () => true, () => true, ExportClashesClickedHandler);

            cb.IncGroupIndex();

            cb.Add(UserText.ClashDetection_ResultPanel_NewEmptyGroup,
                () => hasEditRights,
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                NewEmptyGroupClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_Group,
                () => ((onlyOneSelected && !selection.First().IsGroup || !selectionEmpty)) && hasEditRights,
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                ButtonGroupClickHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_Ungroup,
                () => hasEditRights && selection.Any(p => p.IsGroup || p.Parent != null),
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                UngroupClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_ResetClashView,
                () => hasEditRights && !selectionEmpty,
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                () => ResetClashViewClickedHandler(selection));

            cb.IncGroupIndex();

            cb.Add(UserText.ClashDetection_ResultsPanel_Checkout,
                () => ClashTestsRightsHelper.CanCurrentUserLockTest(currentTest),
                () => !isViewOnlyProject,
                ButtonCheckoutClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_RelinquishTest,
                () => lockedByCurrentUser,
                () => !isViewOnlyProject,
                RelinquishTestClickHandler);

            cb.Add(UserText.ClashTestPanel_ContextMenu_VersionHistory,
                () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest),
                () => !isViewOnlyProject,
                VersionHistoryClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_DiscardUnsyncedChanges,
                () => lockedByCurrentUser && ClashTestsManager.HasTestLocalChanges(currentTest.Data),
                () => !isViewOnlyProject,
                DiscardUnsyncedLocalChangesClickHandler);
            
            cb.IncGroupIndex();

            cb.Add(UserText.ClashTestPanel_ContextMenu_RunClashDetection,
                () => hasEditRights,
                () => ClashTestsRightsHelper.CanRunClashTest(currentTest) && !isViewOnlyProject,
                RunClashTestClickedHandler);

            cb.Add(UserText.ClashTestPanel_ContextMenu_SyncWithIT,
                () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest),
                () =>  ClashTestsRightsHelper.CanSyncClashTestWithIT(currentTest) && !isViewOnlyProject,
                SyncWithIT );

            cb.Add(UserText.ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT,
                () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest),
                () => ClashTestsRightsHelper.CanRunAndSyncWithITTest(currentTest) && !isViewOnlyProject,
                RunClashTestAndSyncWithITClickedHandler);

            cb.Add(UserText.ClashDetection_ResultPanel_RegroupNonmanualClashGroups,
                () => hasEditRights,
                () => lockedByCurrentUserFromThisDevice && !isViewOnlyProject,
                RegroupNonManualClashGroupsClickHandler);

            cb.IncGroupIndex();
            // Shown only for a locked test and admins, and enabled only when the lock is not this
            // user's on this device.
            cb.Add(UserText.ClashDetection_ResultPanel_ForceRelinquishTest,
                () => currentTest.Data.IsLocked && ClashTestsRightsHelper.HasAdminRightsForTest(currentTest),
                () =>  !isViewOnlyProject && !ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice),
                ForceRelinquishClickedHandler);

            context.ContextMenu.SetOptions(cb.Options);
        }

        /// <summary>
        /// Clears the camera and box of each passed clash, then flushes the current test once for
        /// all of them.
        /// </summary>
        private void ResetClashViewClickedHandler(IEnumerable<ClashBase> selectedClashes)
        {
            Statistics.AddStat(StatActionType.CDT_ResetView);
            foreach (ClashBase clash in selectedClashes)
            {
                ClashHelper.ClearCameraAndBox(clash, false);
            }
            ClashTestsManager.Instance.CurrentTest_FlushChanges();
        }

        /// <summary>
        /// Exports a one-item list holding the current test.
        /// </summary>
        private void ExportClashesClickedHandler()
        {
            ClashTestsManager.Instance.ExportClashTests(new List<ClashTestDataWrapper>(1) { currentTest });
        }

        /// <summary>
        /// Opens the import dialog for the current test and applies the chosen settings only when
        /// the dialog ends with Done.
        /// </summary>
        private void ImportSettingsFromAnotherTestClickedHandler()
        {
            List<ClashTestDataWrapper> testList = new List<ClashTestDataWrapper>(1) { currentTest };
            ImportClashTestSettings.Instance.Open(testList,
                (ImportClashTestSettings.Result result) =>
                {
                    if (result.Type == ImportClashTestSettings.eResulType.Done)
                    {
                        ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(testList, result);
                    }
                });
        }

        /// <summary>
        /// Opens the revision history of the current test.
        /// </summary>
        private void VersionHistoryClickedHandler()
        {
            Statistics.AddStat(StatActionType.CDT_ShowSingleClashTestRevision);
            LSingleton<ShowSingleClashTestRevision>.Instance.Open(currentTest);
        }

        /// <summary>
        /// After confirmation, discards the test's local changes and reloads the results with the
        /// current view saved; the count of 1 in the caption refers to this one test.
        /// </summary>
        private void DiscardUnsyncedLocalChangesClickHandler()
        {
            string msg = string.Format(UserText.ClashDetection_DiscardUnsyncedChanges_WarningCaption, 1);
            MessageBoxPopup.Instance.ShowConfirmation(msg, (bool value) => 
            {
                if(value)
                {
                    ClashTestsManager.Instance.RequestDiscardLocalChangesInCurrentTest(()=>
                    {
                        LoadClashesForCurrentTest(true);
                    });
                }
            });
        }

        /// <summary>
        /// After confirmation, force-releases the lock on the current test; a failure shows an
        /// error naming the test, and the loading screen is hidden in both cases.
        /// </summary>
        private void ForceRelinquishClickedHandler()
        {
            var curTestInCastWhenBlockDialog = currentTest;// to avoid the case when current test changes during confirmation dialog opened
            MessageBoxPopup.Instance.ShowConfirmation(UserText.ClashDetection_ResultPanel_ForceRelinquish_Single, UserText.Proceed, UserText.Cancel,
                (bool value) =>
                {
                    if (value)
                    {
                        SetIsLoadingScreenEnabled(true);
                        Statistics.AddStat(StatActionType.CDT_ForceRelinquish);
                        ClashTestsManager.Instance.RequestForceRelinquishCurrentTest((ResultInfo result) =>
                        {
                            if (!result.IsOk)
                            {
                                string msg = string.Format(UserText.ClashDetection_CantForceRelinquishTest, curTestInCastWhenBlockDialog.Name, result.UserInfo);
                                MessageBoxPopup.Instance.ShowError(msg);
                            }

                            SetIsLoadingScreenEnabled(false);
                        });
                    }
                });
        }

        /// <summary>
        /// Maps each changed issue to its result row through the clash GUID it references. When the
        /// window is open the change is applied at once and the filters are refreshed once after
        /// the loop; otherwise it is queued.
        /// </summary>
        private void MarkersChangedHandler(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged)
        {
            bool applyFilters = false;
            foreach (Markers2.IssueChange change in changes)
            {
                vim.Marker.RClash affectedClashData = change?.issue?.data?.rclash;
                // A change is considered when it references a clash or when its field mask passes
                // NeedToAccumChanges; a change whose clash has no loaded row is skipped.
                if (affectedClashData != null || NeedToAccumChanges(change.fields))
                {
                    ClashBase affectedPresenter = TryToFindPresenterByRClash(affectedClashData);
                    if (affectedPresenter != null)
                    {
                        var accumChanges = new AccumulatedChanges() { ClashPresenter = affectedPresenter, MarkerGUID = change.issue.data.GUID };
                        // A row without a target marker is gaining an issue; a row that already
                        // has one only needs its issue columns refreshed.
                        if (affectedPresenter.TargetMarker == null)
                        {
                            accumChanges.AddedIssue = true;
                        }
                        else
                        {
                            accumChanges.MarkerFieldsChanged = true;
                        }
                        if (isWindowActive)
                        {
                            ApplyAccumulatedChanges(accumChanges);
                            applyFilters = true;
                        }
                        else
                        {
                            accumulatedChanges.Add(accumChanges);
                        }
                    }
                }
            }
            // Filters are reprocessed only if at least one change was applied directly.
            if (applyFilters)
            {
                context.Filters.ProcessClashDatasChanged();
            }
        }

        /// <summary>
        /// For each deleted marker whose clash has a row, marks the issue as removed, either at
        /// once or queued when the window is closed.
        /// </summary>
        private void MarkersDeletedHandler(List<MarkerComponent> markers)
        {
            bool applyFilters = false;
            foreach (MarkerComponent marker in markers)
            {
                ClashBase affectedPresenter = TryToFindPresenterByRClash(marker.data.rclash);
                if (affectedPresenter != null)
                {
                    var accumChanges = new AccumulatedChanges {
                        ClashPresenter = affectedPresenter, RemovedIssue = true, MarkerGUID = marker.data.GUID,
                    };
                    if (isWindowActive)
                    {
                        ApplyAccumulatedChanges(accumChanges);
                        applyFilters = true;
                    }
                    else
                    {
                        accumulatedChanges.Add(accumChanges);
                    }
                }
            }
            if (applyFilters)
            {
                context.Filters.ProcessClashDatasChanged();
            }
        }

        /// <summary>
        /// Looks the clash up by GUID in ClashTestsManager.ClashesDict; returns null for a null
        /// reference or an unknown GUID.
        /// </summary>
        private ClashBase TryToFindPresenterByRClash(vim.Marker.RClash rclash)
        {
            if (rclash != null)
            {
                Guid clashGuid = rclash.GUID;
                if (ClashTestsManager.Instance.ClashesDict.TryGetValue(clashGuid, out var presenter))
                {
                    return presenter;
                }
            }
            return null;
        }

        /// <summary>
        /// Replays deferred work when the window opens. A pending test change wins: the queue is
        /// discarded and the results are reloaded, since a reload already includes every marker
        /// change.
        /// </summary>
        private void ApplyAllAccumulatedChanges()
        {
            if (currentTestChanged)
            {
                accumulatedChanges.Clear();
                currentTestChanged = false;
                LoadClashesForCurrentTest(true);
            }
            else if (accumulatedChanges.Count > 0)
            {
                // Queued changes are applied in arrival order, then the queue is cleared and the
                // filters are refreshed once.
                foreach (var changes in accumulatedChanges)
                {
                    ApplyAccumulatedChanges(changes);
                }
                accumulatedChanges.Clear();
                context.Filters.ProcessClashDatasChanged();
            }
        }

        /// <summary>
        /// Applies one change to its row; a null presenter is skipped.
        /// </summary>
        private void ApplyAccumulatedChanges(AccumulatedChanges changes)
        {
            if (changes.ClashPresenter != null)
            {
                // A fields change refreshes the five issue columns: status, stamp, priority,
                // deadline and assignee.
                if (changes.MarkerFieldsChanged)
                {
                    changes.ClashPresenter.RefreshColumnContent( eHeaderType.Status);
                    changes.ClashPresenter.RefreshColumnContent( eHeaderType.Stamp);
                    changes.ClashPresenter.RefreshColumnContent( eHeaderType.Priority);
                    changes.ClashPresenter.RefreshColumnContent( eHeaderType.Deadline);
                    changes.ClashPresenter.RefreshColumnContent( eHeaderType.Assignee);
                }
                if(changes.AddedIssue)
                {
                    changes.ClashPresenter.LoadMarker(changes.MarkerGUID);
                }
                if (changes.RemovedIssue)
                {
                    changes.ClashPresenter.SetMarkerAsDeleted();
                }
            }
        }

        /// <summary>
        /// A status change (a change of all fields includes it) or an empty field mask counts as a
        /// change that affects the results list.
        /// </summary>
        private bool NeedToAccumChanges(vim.Marker.Field field)
        {
            return field.HasFlag(vim.Marker.Field.Status) ||
                   field == vim.Marker.Field.None;
        }

        /// <summary>
        /// Requests the current test's results, which arrive in RefreshClashData. Passing true
        /// creates a cast of the current test first; callers reloading the same test pass true,
        /// while callers that have already closed the test pass false.
        /// </summary>
        private void LoadClashesForCurrentTest(bool saveCast)
        {
            if (saveCast)
            {
                context.ResultPanel.CreateCastFromClashTest(currentTest.GUID);
            }
            ClashTestsManager.Instance.RequestGetClashTestResults(currentTest, RefreshClashData);
        }

        private void ResultPanel_ApplicationExit()
        {
            SaveClashResultData();
        }

        /// <summary>
        /// Back asks the owner to leave the mode, passing the current test's GUID.
        /// </summary>
        private void ButtonBackClickedHandler()
        {
            OnExitFromModeAndSelectClashTestRequested?.Invoke(currentTest.GUID);
        }

        private void SaveClashResultData()
        {

        }

        private void LoadedProject_ProjectWasChanged(Project from, Project to)
        {
            if (to == null)
            {
                SaveClashResultData();
            }
        }

        /// <summary>
        /// Permission changes can alter both the lock options and the toolbar rights, so both are
        /// refreshed.
        /// </summary>
        private void ProjectPermissionChangedHandler()
        {
            RefreshCheckoutPanel();
            RefreshToolbar();
        }

        /// <summary>
        /// Called by the window controller: any state other than Open counts as inactive. On
        /// opening, the flag is set before deferred work runs so that work is applied at once
        /// instead of queued again.
        /// </summary>
        public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to)
        {
            if (to == ClashDetectionWindowController.eWindowState.Open)
            {
                isWindowActive = true;
                ApplyAllAccumulatedChanges();
                context.Filters.ProcessWindowActivated();
            }
            else
            {
                isWindowActive = false;
            }
            // The panel's active state follows the window in both directions.
            context.ResultPanel.SetIsActive(isWindowActive);
        }

        /// <summary>
        /// Recomputes the test's stats from the root presenters.
        /// </summary>
        private void RecalcCurrentTestStats()
        {
            ClashTestsManager.Instance.RecalculateCurrentTestStats(ClashesEnumeratorForRecalculateCurrentTestStats());
        }

        /// <summary>
        /// Counts at most two items, so long or lazy sequences are not walked to the end: an empty
        /// sequence gives false, one item true, and a second item returns false at once.
        /// </summary>
        private bool OnlyOne<T>(IEnumerable<T> enumerable)
        {
            int i = 0;
            foreach (T item in enumerable)
            {
                i++;
                if (i > 1)
                {
                    return false;
                }
            }
            return i == 1;
        }
        /// <summary>
        /// Returns true as soon as a second item is seen and false for zero or one item.
        /// </summary>
        private bool MoreThanOne<T>(IEnumerable<T> enumerable)
        {
            int i = 0;
            foreach (T item in enumerable)
            {
                i++;
                if (i > 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Groups the selected clashes, optionally only the visible ones, refusing when any of them
        /// or their parent group has an issue, then selects the group and flushes the test.
        /// </summary>
        private void TryToGroupSelectedClashes(bool onlyVisible)
        {
            Statistics.AddStat(StatActionType.CDT_GroupClashes);

            // The enumerator also yields every child of a selected group, so the members of
            // selected groups are moved as well.
            List<ClashBase> clashesToGroup = SelectedClashesEnumerator(onlyVisible).ToList();
            if (!clashesToGroup.Any())
            {
                return;
            }

            if (HasClashLinkedIssue(clashesToGroup))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
                return;
            }

            var selectedGroups = clashesToGroup.Where(p => p.IsGroup).ToList();

            ClashBase groupPresenter = null;
            // Exactly one selected group becomes the target. With none or several, a new group
            // with a unique name is created and placed at the first selected row.
            if (selectedGroups.Count == 1)
            {
                groupPresenter = selectedGroups[0];
            }

            if (groupPresenter == null)
            {
                groupPresenter = ClashTestsManager.Instance.TryCreateGroup(context.ResultPanel.GetUniqueNewGroupName());
                if (groupPresenter != null)
                {
                    context.ResultPanel.AddedClashHandler(groupPresenter);
                    InsertOrAddGroup(groupPresenter);
                }
            }

            if (groupPresenter == null)
            {
                UnityEngine.Debug.LogError("Group presenter is null");
                return;
            }

            // Tracks every group whose members change, the target included; the HashSet keeps each
            // group from being notified twice.
            HashSet<ClashDetectionGroupDataWrapper> changedGroups = new HashSet<ClashDetectionGroupDataWrapper>()  { groupPresenter as ClashDetectionGroupDataWrapper };

            foreach (ClashBase clash in clashesToGroup)
            {
                if (!clash.IsGroup)
                {
                    // A former parent that is itself one of the selected groups is not tracked,
                    // because it is either the target or removed below.
                    if (clash.Parent != null && !selectedGroups.Contains(clash.Parent))
                    {
                        changedGroups.Add(clash.Parent);
                    }
                    context.ResultPanel.MoveClashTestIntoTheGroup(clash, groupPresenter, -1);
                    // Moved clashes are no longer ignored.
                    clash.SetIsIgnored(false);
                }
            }

            // When several groups were merged into a new one, the old groups are removed after
            // their members have moved.
            if (selectedGroups.Count > 1)
            {
                foreach (ClashBase selectedGroup in selectedGroups)
                {
                    RemoveGroup(selectedGroup);
                }
            }

            foreach (ClashDetectionGroupDataWrapper group in changedGroups)
            {
                group.ChildrenChangedHandler();
            }

            context.ResultPanel.SetListBuilderDirty();

            // The new or reused group ends up as the only selection and pivot, and is scrolled
            // into view.
            context.ResultPanel.ClearSelection(false);
            context.ResultPanel.SelectPresenterAndChangePivot(groupPresenter, true);
            context.ResultPanel.ScrollToClash(groupPresenter, false);

            RecalcCurrentTestStats();

            // The change is flushed before the filters are reprocessed for the new layout.
            ClashTestsManager.Instance.CurrentTest_FlushChanges();
            context.Filters.ProcessClashDatasChanged();
        }

        /// <summary>
        /// True if any root item has an issue itself, or any child's parent group has one.
        /// </summary>
        private bool HasClashLinkedIssue(IEnumerable<ClashBase> clashes)
        {
            return clashes.Any(clash =>
            {
                return (clash.Parent == null && HasClashLinkedIssue(clash)) ||
                        (clash.Parent != null && HasClashLinkedIssue(clash.Parent));
            });
        }

        /// <summary>
        /// Ungroups the selection: selected groups are exploded and selected children are moved out
        /// of their groups, then the moved clashes are added to the selection and the test is
        /// flushed.
        /// </summary>
        private void TryToUngroupSelectedClashes(bool onlyVisible)
        {
            Statistics.AddStat(StatActionType.CDT_UngroupClashes);
            List<ClashBase> selectedClashes = context.ResultPanel.GetSelectedPresenters(onlyVisible).ToList();

            List<ClashBase> newSelection = new List<ClashBase>();

            // Unlike grouping, this checks only the selected items' own markers; parent groups
            // with issues are checked later, clash by clash.
            if (selectedClashes.Any(clash => clash.MarkerState != eMarkerState.NoMarker))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
                return;
            }

            List<ClashDetectionGroupDataWrapper> changedGroups = new List<ClashDetectionGroupDataWrapper>();
            // Taken from the first grouped child's parent only, so all moved children are inserted
            // at that one index.
            int parentIdx = -1;
            foreach (ClashBase clash in selectedClashes)
            {
                if (clash.IsGroup)
                {
                    TryToExplodeGroupAndGetAffectedClashes(clash, newSelection);
                }
                else
                {
                    if (clash.Parent != null)
                    {
                        changedGroups.Add(clash.Parent);

                        if (parentIdx == -1)
                        {
                            parentIdx = ClashTestsManager.Instance.Clashes.IndexOf(clash.Parent);
                        }

                        // The clash is added to the new selection even if the move was refused
                        // because its group has an issue.
                        TryToMoveClashOutFromParentGroup(clash, parentIdx);
                        newSelection.Add(clash);
                    }
                }
            }

            context.ResultPanel.SetListBuilderDirty();
			
			foreach (ClashBase clashToSelect in newSelection)
            {
                // Adds each moved clash to the selection without clearing the existing one.
                context.ResultPanel.ToggleIsSelected(clashToSelect, false, true);
            }

            // Selection events are fired once after all toggles, not once per clash.
            context.ResultPanel.FireSelectionChangeHandler();

            int idx = context.ResultPanel.GetIndexOfFirstSelectedClashOrGroup();
            if (idx > -1)
            {
                ClashBase clashToScroll = ClashTestsManager.Instance.Clashes[idx];
                context.ResultPanel.ScrollToClash(clashToScroll, false);
            }

            // Groups that lost children are told so after all moves are done.
            foreach (ClashDetectionGroupDataWrapper group in changedGroups)
            {
                group.ChildrenChangedHandler();
            }

            RecalcCurrentTestStats();

            ClashTestsManager.Instance.CurrentTest_FlushChanges();
        }

        /// <summary>
        /// Lazily yields selected presenters in list order. A selected root is yielded with all its
        /// children. Otherwise its selected children are yielded; when onlyVisibleClashes is true,
        /// filtered rows, filtered roots and children of collapsed roots are skipped.
        /// </summary>
        internal static IEnumerable<ClashBase> SelectedClashesEnumerator(bool onlyVisibleClashes)
        {
            foreach (ClashBase presenter in ClashTestsManager.Instance.Clashes)
            {	
                // With onlyVisibleClashes, a filtered root is skipped together with all its
                // children.
                if (!onlyVisibleClashes || !presenter.IsFiltered)
                {
                    bool parentSelected = presenter.IsSelected;
                    if (parentSelected)
                    {
                        yield return presenter;
                    }
                    if (presenter.Children != null)
                    {
                        // Children are visited when the root is selected, when hidden rows count,
                        // or when the root is expanded; children under an unselected collapsed
                        // root are not yielded in visible-only mode.
                        if (parentSelected || !onlyVisibleClashes || presenter.IsExpanded)
                        {
                            foreach (ClashBase clash in presenter.Children)
                            {
                                // For example, a selected but filtered child is yielded when
                                // onlyVisibleClashes is false and skipped when it is true, unless
                                // its root is selected.
                                bool notFilteredOrOnlyVisibleFalse = !clash.IsFiltered || !onlyVisibleClashes;
                                if (parentSelected || (clash.IsSelected && notFilteredOrOnlyVisibleFalse))
                                {
                                    yield return clash;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields only the root-level presenters, in list order; children are not visited here.
        /// </summary>
        internal static IEnumerable<ClashBase> ClashesEnumeratorForRecalculateCurrentTestStats()
        {
            foreach (ClashBase presenter in ClashTestsManager.Instance.Clashes)
            {
                yield return presenter;
            }
        }
    }
}
