/*
 * Drives the clash test list tab: Activate shows the tab, builds five toolbar state properties
 * over the panel's visible presenters and wires all handlers, and Close hides the tab and unwires
 * them. Selection changes, filtering, permission changes and edits to a selected test's editors
 * make those properties recompute, and each property pushes its value into the interactable flag
 * of one toolbar button. The context menu is rebuilt just before it opens, from counts of how many
 * selected tests pass each rights check. Test changes and admin right changes that arrive while
 * the window is not shown are queued and replayed once it is shown again. The toolbar properties
 * only exist after Activate, so the handlers that use them rely on Activate having run first.
 */
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.TestPanel;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UT = aux.UserText;
using amazon.lib;
using aux;
using vim;

namespace ClashDetection
{
    /// <summary>
    /// Mode object for the clash test list. It holds no test data itself: the panel, the filters
    /// and the test manager own that, and this class routes events between them and the toolbar.
    /// </summary>
    public class ClashTestMode : IMode
    {
        /// <summary>
        /// Bundle of scene objects the mode works on, passed in once through the constructor and
        /// kept for the life of the mode.
        /// </summary>
        public struct Context
        {
            public ClashTestPanelController PanelController;
            public FiltersController Filters;
            public GameObject ClashTestTab;
            public ClashTestToolbar Toolbar;
            public ClashTestSettingsPanel SettingsPanel;
            /// <summary>
            /// Dropdown that both the right-click menu and the toolbar's More button fill through
            /// BuildContextMenu.
            /// </summary>
            public AppProfiler.Dropdown ContextMenu;
        }

        /// <summary>
        /// Raised when the panel asks to open a test, so a listener outside this class can show
        /// that test's results.
        /// </summary>
        public event Action<ClashTestDataWrapper> OnOpenClashTestResultsRequested;
        /// <summary>
        /// Raised before most user actions (run, sync, checkout, relinquish, create, menu build) so
        /// a listener can stop waiting on a test.
        /// </summary>
        public event Action OnEndWaitingForClashTestRequested;

        /// <summary>
        /// Resolved through the singleton on every access; nothing is cached here.
        /// </summary>
        EditClashTestPopup editClashTestPopup => Singleton<EditClashTestPopup>.Instance;

        /// <summary>
        /// True only when the user holds the create-test right and the loaded project is not local;
        /// it recomputes when the right changes or another project loads.
        /// </summary>
        private class CanCreateClashTest : EventedProperty<bool>
        {
            ProjectRightsObserver createClashTestRightsObs;

            public CanCreateClashTest()
            {
                // Observer for the project right that allows creating clash tests.
                createClashTestRightsObs = new ProjectRightsObserver(vim.Marker.OP.ClashCreateTest);
                // Awake is called before the handler is attached, so the observer is set up before
                // its first refresh.
                createClashTestRightsObs.Awake();
                createClashTestRightsObs.SetHandlerAndRefresh(RightsChangedHandler);
                LoadedProject.OnProjectWasChanged += LoadedProjectChangedHandler;
            }

            /// <summary>
            /// The argument is not used; Refresh reads the observer's Value directly, so both
            /// triggers go through one code path.
            /// </summary>
            private void RightsChangedHandler(bool hasRight)
            {
                Refresh();
            }

            private void LoadedProjectChangedHandler(ralveto.Project from, ralveto.Project to)
            {
                // A null target project leaves the last value in place.
                if (to != null)
                    Refresh();
            }

            private void Refresh()
            {
                // With no loaded project, isLocal falls back to false, so the value then rests on
                // the right alone.
                bool isLocal = LoadedProject.Instance?.IsLocal ?? false;
                Value = createClashTestRightsObs.Value && !isLocal;
            }
        }

        /// <summary>
        /// True when at least one visible test is selected and every selected one passes the
        /// run-and-sync check. For example, with three visible tests of which two are selected, if
        /// the first selected passes and the second fails, the value is false; with nothing
        /// selected it is false too.
        /// </summary>
        public class CanRunTestAndSyncWithIT : EventedProperty<bool>
        {
            /// <summary>
            /// Supplied by Activate as the panel's enumerator of visible presenters; it is called
            /// anew on each refresh.
            /// </summary>
            private Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter;
            private bool canRunAndSync = false;

            public CanRunTestAndSyncWithIT(Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            public void RefreshValue()
            {
                // Reset first, so an early return when change operations are disabled leaves
                // false. Refresh still runs before that return and gives false.
                canRunAndSync = false;

                if (LoadedProject.AllChangeOperationsDisabled())
                {
                    Refresh();
                    return;
                }

                // The flag turns true at the first selected test and is cleared at the first
                // selected test that fails, which also ends the loop; unselected tests never
                // change it.
                foreach (ClashTestDataWrapper presenter in visibleClashTestsGetter())
                {
                    if (presenter.IsSelected)
                    {
                        canRunAndSync = true;
                        if (!(ClashTestsRightsHelper.CanRunAndSyncWithITTest(presenter)))
                        {
                            canRunAndSync = false;
                            break;
                        }
                    }
                }
                Refresh();
            }

            /// <summary>
            /// Rechecks the disabled state, so Value is false even if canRunAndSync was left true
            /// from an earlier call.
            /// </summary>
            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunAndSync;
            }
        }

        /// <summary>
        /// Same rule as CanRunTestAndSyncWithIT, with the sync check applied to each selected
        /// visible test instead.
        /// </summary>
        public class CanSyncWithIT : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter;
            private bool canRunSync = false;

            public CanSyncWithIT(Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            /// <summary>
            /// Clears the flag, gives false at once when change operations are disabled, otherwise
            /// needs one or more selected tests and all of them passing.
            /// </summary>
            public void RefreshValue()
            {
                canRunSync = false;

                if (LoadedProject.AllChangeOperationsDisabled())
                {
                    Refresh();
                    return;
                }

                foreach (ClashTestDataWrapper presenter in visibleClashTestsGetter())
                {
                    if (presenter.IsSelected)
                    {
                        // Set on the first selected test; the next line's check can clear it and
                        // stop the scan.
                        canRunSync = true;
                        if (!ClashTestsRightsHelper.CanSyncClashTestWithIT(presenter))
                        {
                            canRunSync = false;
                            break;
                        }
                    }
                }
                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunSync;
            }
        }

        /// <summary>
        /// Same rule once more, with the run check: one or more selected visible tests, all allowed
        /// to run.
        /// </summary>
        public class CanRunClashTest : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter;
            private bool canRunTests = false;

            public CanRunClashTest(Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            /// <summary>
            /// Same scan as the two classes above; with no selected visible test the flag stays
            /// false.
            /// </summary>
            public void RefreshValue()
            {
                canRunTests = false;

                if (LoadedProject.AllChangeOperationsDisabled())
                {
                    Refresh();
                    return;
                }

                foreach (ClashTestDataWrapper presenter in visibleClashTestsGetter())
                {
                    if (presenter.IsSelected)
                    {
                        canRunTests = true;
                        if (!ClashTestsRightsHelper.CanRunClashTest(presenter))
                        {
                            canRunTests = false;
                            break;
                        }
                    }
                }
                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRunTests;
            }
        }

        /// <summary>
        /// Two rules: with a selection, every selected visible test must be local or locked by the
        /// current user from this device; with no selection, one visible test meeting that test is
        /// enough, since the relinquish action then works on those tests.
        /// </summary>
        public class CanRelinquishTests : EventedProperty<bool>
        {
            private Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter;
            private bool canRelinquingTests = false;

            public CanRelinquishTests(Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            /// <summary>
            /// No early return for disabled change operations here; Refresh applies that check at
            /// the end.
            /// </summary>
            public void RefreshValue()
            {
                bool hasSelected = false;
                bool canRelinquishSelectedTests = false;
                // The getter is called once, and the result may be enumerated twice, once per
                // branch below.
                var visibleTests = visibleClashTestsGetter();

                // First pass: marks that a selection exists and clears canRelinquishSelectedTests
                // at the first selected test that fails, ending the loop.
                foreach (var presenter in visibleTests)
                {
                    if (presenter.IsSelected)
                    {
                        hasSelected = true;
                        canRelinquishSelectedTests = true;
                        if (!(ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(presenter)))
                        {
                            canRelinquishSelectedTests = false;
                            break;
                        }
                    }
                }
                // Example with no selection: visible tests A, locked by someone else, and B,
                // local, give true through B in the second pass.
                if (hasSelected)
                {
                    canRelinquingTests = canRelinquishSelectedTests;
                } else
                {
                    canRelinquingTests = false;
                    // Second pass, run only when nothing is selected; it stops at the first
                    // visible test that qualifies.
                    foreach (var presenter in visibleTests)
                    {
                        if (ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(presenter))
                        {
                            canRelinquingTests = true;
                            break;
                        }
                    }
                }
                Refresh();
            }

            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canRelinquingTests;
            }
        }

        /// <summary>
        /// True when one or more visible tests are selected, the user may edit every selected one,
        /// every locked selected one is locked by the user on this device, and one or more selected
        /// ones are unlocked and not local, so there is something left to lock.
        /// </summary>
        public class CanLockSelectedTests : EventedProperty<bool>
        {
            Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter;
            bool canLockSelectedTests = false;

            public CanLockSelectedTests(Func<IEnumerable<ClashTestDataWrapper>> visibleClashTestsGetter)
            {
                this.visibleClashTestsGetter = visibleClashTestsGetter;
            }

            /// <summary>
            /// Called from the panel's selection handler; the returned value is not needed there.
            /// </summary>
            public void OnSelectionChangedHandler()
            {
                RefreshValue();
            }

            /// <summary>
            /// Returns the fresh Value so the context menu can use this call directly as its
            /// interactable getter; calling it also updates the checkout button through the
            /// handler.
            /// </summary>
            public bool RefreshValue()
            {

                canLockSelectedTests = false;

                if (LoadedProject.AllChangeOperationsDisabled())
                {
                    Refresh();
                    return Value;
                }

                // hasSelected doubles as the failure flag: a failing selected test sets it back to
                // false and stops the scan.
                bool hasSelected = false;
                bool selectedHasNonLocal = false;

                foreach (ClashTestDataWrapper test in visibleClashTestsGetter())
                {
                    if (test.IsSelected)
                    {
                        hasSelected = true;

                        // A test the user may not edit fails the whole selection at once.
                        if (!ClashTestsRightsHelper.HasRightsToEditClashTest(test))
                        {
                            hasSelected = false;
                            break;
                        }
                        else if (test.Data.IsLocked)
                        {
                            // A locked test only passes if the lock is the current user's on this
                            // device; it then does not count toward selectedHasNonLocal, since it
                            // is already locked.
                            if (!ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
                            {
                                hasSelected = false;
                                break;
                            }
                        }
                        else
                        {
                            // Only unlocked, non-local tests can still be locked, so one such test
                            // is needed for the button to be useful.
                            if (!test.Data.IsLocal)
                                selectedHasNonLocal = true;
                        }
                    }
                }
                // Example: a selection of one local unlocked test and one test locked by the user
                // on this device gives hasSelected true but selectedHasNonLocal false, so the
                // result is false. The single & gives the same result as && for two bools.
                canLockSelectedTests = hasSelected & selectedHasNonLocal;

                Refresh();
                return Value;
            }

            /// <summary>
            /// Rechecks disabled change operations so a later call after the early return cannot
            /// leave Value true.
            /// </summary>
            private void Refresh()
            {
                Value = !LoadedProject.AllChangeOperationsDisabled() && canLockSelectedTests;
            }
        }

        /// <summary>
        /// Set once in the constructor; the struct copy holds references, so it points at the same
        /// scene objects as the caller's.
        /// </summary>
        Context context;
        /// <summary>
        /// This and the next four fields stay null until Activate creates them, and each Activate
        /// replaces them with new instances.
        /// </summary>
        ClashTestMode.CanLockSelectedTests canLockSelectedTests = null;
        CanRelinquishTests canRelinquishTests;
        CanRunClashTest canRunClashTest;
        CanSyncWithIT canSyncWithIT;
        CanRunTestAndSyncWithIT canRunTestAndSync;
        /// <summary>
        /// Test to select on the next Activate; reset to Guid.Empty once it has been applied, so it
        /// is applied only once.
        /// </summary>
        Guid selectedClashTest = Guid.Empty;
        private PropsHelper.InputWindow.Connector _inputWindowConnector;
        /// <summary>
        /// Created on first use and reused by every rename dialog afterwards.
        /// </summary>
        private PropsHelper.InputWindow.Connector inputWindowConnector
        {
            get
            {
                if (_inputWindowConnector == null)
                {
                    _inputWindowConnector = new PropsHelper.InputWindow.Connector("Clash detection. Clash test mode");
                }
                return _inputWindowConnector;
            }
        }

        /// <summary>
        /// Keeps the create button's interactable flag in line with CanCreateClashTest for the
        /// whole life of the mode, not only while active.
        /// </summary>
        private CanCreateClashTest canCreateTestRight;

        /// <summary>
        /// Field initializers run before this body, so clashAdminsRightsObs already exists when
        /// Awake is called on it here.
        /// </summary>
        public ClashTestMode(Context context, Guid selectClashTest)
        {
            this.context = context;
            this.selectedClashTest = selectClashTest;
            canCreateTestRight = new CanCreateClashTest();
            // Attaches the handler that mirrors the create right onto the create button.
            canCreateTestRight.SetHandlerAndRefresh(CreateClashTestsRightsChanged);
            clashAdminsRightsObs.Awake();
        }

        /// <summary>
        /// Steps run in this order: show the tab and panel, mark the list for rebuild, sync the
        /// settings toggle with the panel, build the toolbar properties, clear the settings
        /// selection, subscribe, then apply any pending selection.
        /// </summary>
        public void Activate()
        {
            context.ClashTestTab.SetActive(true);
            context.PanelController.SetIsActive(true);
            // Marks the list builder dirty so the panel rebuilds its list instead of keeping one
            // from an earlier activation.
            context.PanelController.SetListBuilderDirty();
            // Matches the toggle to the settings panel's current visibility, which can persist
            // across activations.
            context.Toolbar.ToggleClashTestSettings.SetState(context.SettingsPanel.Visible);

            // Each property gets the panel's visible-presenter enumerator, and its handler writes
            // the value into one toolbar button's interactable flag.
            canLockSelectedTests = new CanLockSelectedTests(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canLockSelectedTests.SetHandlerAndRefresh(value => context.Toolbar.ButtonCheckout.interactable = value);

            canRelinquishTests = new CanRelinquishTests(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRelinquishTests.SetHandlerAndRefresh(value => context.Toolbar.ButtonRelinquish.interactable = value);

            canRunClashTest = new CanRunClashTest(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRunClashTest.SetHandlerAndRefresh(value => context.Toolbar.ButtonRunTest.interactable = value);

            canSyncWithIT = new CanSyncWithIT(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canSyncWithIT.SetHandlerAndRefresh(value => context.Toolbar.ButtonSyncWithIT.interactable = value);

            canRunTestAndSync = new CanRunTestAndSyncWithIT(context.PanelController.GetEnumerationOfAllVisiblePresenters);
            canRunTestAndSync.SetHandlerAndRefresh(value => context.Toolbar.ButtonRunTestAndSyncWithIT.interactable = value);

            context.SettingsPanel.ClearSelection();

            // Subscribe runs after the properties exist, because several of the handlers it
            // attaches call RefreshValue on them.
            Subscribe();

            // Runs after Subscribe, so if selecting raises the panel's selection event, the
            // toolbar recomputes for the new selection.
            if (selectedClashTest != Guid.Empty)
            {
                SelectClashTest(selectedClashTest);
                selectedClashTest = Guid.Empty;
            }

            // Reads LoadedProject.Instance without a null check, so Activate expects a loaded
            // project; the More menu stays disabled for local projects.
            context.Toolbar.DropdownButtonMore.interactable = !LoadedProject.Instance.IsLocal;
        }

        /// <summary>
        /// Linear search over the panel's presenters; the first one with a matching GUID is
        /// selected, and an unknown GUID does nothing.
        /// </summary>
        private void SelectClashTest(Guid guid)
        {
            foreach (var presenter in context.PanelController.TestsPresenters)
            {
                if (presenter.Data.GUID == guid)
                {
                    this.context.PanelController.SelectClashTest(presenter);
                    break;
                }
            }
        }

        /// <summary>
        /// Undoes Activate's visible state and removes every handler Subscribe added; the property
        /// objects stay in their fields.
        /// </summary>
        public void Close()
        {
            context.ClashTestTab.SetActive(false);
            context.PanelController.SetIsActive(false);
            context.SettingsPanel.ClearSelection();
            Unsubscribe();
        }

        /// <summary>
        /// Each subscription here has a matching removal in Unsubscribe, and the two methods must
        /// be kept in step, or a handler would fire on a closed mode or be added twice on the next
        /// Activate.
        /// </summary>
        void Subscribe()
        {
            context.Toolbar.ButtonCreateClashTest.onClick.AddListener(CreateClashTestButtonClickHandler);
            context.Toolbar.ButtonCheckout.onClick.AddListener(ButtonCheckOutClickedHandler);
            context.Toolbar.ButtonRelinquish.onClick.AddListener(ButtonRelinquishClashTestsClickedHandler);
            context.Toolbar.ButtonSyncWithIT.onClick.AddListener(ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTestAndSyncWithIT.onClick.AddListener(ButtonRunCDAndSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTest.onClick.AddListener(ButtonRunCDClickedHandler);
            context.Toolbar.ToggleClashTestSettings.OnClick.AddListener(Toolbar_ToggleClashTestSettingsHandler);
            context.Toolbar.DropdownButtonMore.BeforeOpening += Toolbar_ButtonMoreClickHandler;
            context.PanelController.OnOpenClashTestRequested += PanelController_OpenClashTestRequestedHandler;
            context.PanelController.OnSelectionChanged += Panel_SelectionChangedHandler;
            context.PanelController.OnOpenContextMenuRequested += OpenContextMenuRequestHandler;
            context.PanelController.OnTick += PanelController_OnTick;
            context.Filters.OnEndFiltering += Filters_EndFilteringHandler;
            ClashTestsManager.Instance.OnClashTestsLoaded += ClashTestManager_ClashTestsLoaded;
            ClashTestsManager.Instance.OnClashTestAdded += ClashTestsManager_ClashTestAdded;
            // Test changes use the manager's listener methods instead of a C# event, and are
            // removed with RemoveListener.
            ClashTestsManager.Instance.AddListenerToAllClashTests(ClashTestsManager_ClastTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManager_ClashTestsRemovedHandler;
            Singleton<Markers2>.Instance.OnPermissionsChanged += Markers2PermissionsChangedHandler;
            clashAdminsRightsObs.OnChanged += ProjectClashAdminRightsChanged;
            // The scene loader may not exist; its events are only attached when an instance is
            // present.
            if (SceneLoader.Instance != null)
            {
                SceneLoader.Instance.SceneLinksMoved += SceneLoader_SceneLinksMovedHandler;
                SceneLoader.Instance.SceneLoaded += SceneLoader_SceneLoaded;
            }
            
        }

        /// <summary>
        /// Mirror of Subscribe. Removing a delegate that was never added to a C# event does
        /// nothing, so the scene loader check tolerates an instance that appeared after Subscribe.
        /// </summary>
        void Unsubscribe()
        {
            context.Toolbar.ButtonCreateClashTest.onClick.RemoveListener(CreateClashTestButtonClickHandler);
            context.Toolbar.ButtonCheckout.onClick.RemoveListener(ButtonCheckOutClickedHandler);
            context.Toolbar.ButtonRelinquish.onClick.RemoveListener(ButtonRelinquishClashTestsClickedHandler);
            context.Toolbar.ButtonSyncWithIT.onClick.RemoveListener(ButtonSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTestAndSyncWithIT.onClick.RemoveListener(ButtonRunCDAndSyncWithITClickedHandler);
            context.Toolbar.ButtonRunTest.onClick.RemoveListener(ButtonRunCDClickedHandler);
            context.Toolbar.ToggleClashTestSettings.OnClick.RemoveListener(Toolbar_ToggleClashTestSettingsHandler);
            context.Toolbar.DropdownButtonMore.BeforeOpening -= Toolbar_ButtonMoreClickHandler;
            context.PanelController.OnOpenClashTestRequested -= PanelController_OpenClashTestRequestedHandler;
            context.PanelController.OnSelectionChanged -= Panel_SelectionChangedHandler;
            context.PanelController.OnOpenContextMenuRequested -= OpenContextMenuRequestHandler;
            context.PanelController.OnTick -= PanelController_OnTick;
            context.Filters.OnEndFiltering -= Filters_EndFilteringHandler;
            ClashTestsManager.Instance.OnClashTestsLoaded -= ClashTestManager_ClashTestsLoaded;
            ClashTestsManager.Instance.OnClashTestAdded -= ClashTestsManager_ClashTestAdded;
            ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClastTestChangedHandler);
            ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManager_ClashTestsRemovedHandler;
            Singleton<Markers2>.Instance.OnPermissionsChanged -= Markers2PermissionsChangedHandler;
            clashAdminsRightsObs.OnChanged -= ProjectClashAdminRightsChanged;
            if (SceneLoader.Instance != null)
            {
                SceneLoader.Instance.SceneLinksMoved -= SceneLoader_SceneLinksMovedHandler;
                SceneLoader.Instance.SceneLoaded -= SceneLoader_SceneLoaded;
            }
        }

        /// <summary>
        /// Each toolbar action snapshots the selected visible presenters into a list at click time
        /// and passes it on.
        /// </summary>
        private void ButtonRunCDClickedHandler()
        {
            RunClashDetection(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }

        private void ButtonSyncWithITClickedHandler()
        {
            SyncWithIT(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }

        private void ButtonRunCDAndSyncWithITClickedHandler()
        {
            RunClashDetectionAndSyncWithIT(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }

        private void ButtonCheckOutClickedHandler()
        {
            CheckOutClashTests(context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList());
        }
        
        /// <summary>
        /// With a selection, relinquishes exactly that; with none, takes every visible test that is
        /// local or locked by the user on this device, the same rule CanRelinquishTests applies to
        /// enable the button.
        /// </summary>
        private void ButtonRelinquishClashTestsClickedHandler()
        {
            var enumeration = context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters();
            List<ClashTestDataWrapper> clashTests;
            // The enumeration is evaluated once by Any and again by ToList.
            if(enumeration.Any())
                clashTests = enumeration.ToList();
            else
                clashTests = context.PanelController.GetEnumerationOfAllVisiblePresenters().Where(c => ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(c)).ToList();
            RelinquishClashTests(clashTests);
        }

        void ClashTestManager_ClashTestsLoaded()
        {
            context.Filters.ProcessClashTestsLoaded();
        }

        void ClashTestsManager_ClashTestAdded(ClashTestDataWrapper clashTest)
        {
            context.Filters.ProcessClashTestAdded(clashTest);
        }

        /// <summary>
        /// The panel updates its list first, then the selection handler recomputes the toolbar and
        /// settings panel, since filtering can change which selected tests are visible.
        /// </summary>
        void Filters_EndFilteringHandler()
        {
            context.PanelController.HandleEndFiltering();
            Panel_SelectionChangedHandler();
        }

        /// <summary>
        /// While the window is hidden the admin right change is only flagged;
        /// ApplyAccumulatedChanges forwards it to the panel once the window is shown.
        /// </summary>
        private void ProjectClashAdminRightsChanged(bool hasAdminRights)
        {
            if (isWindowActive)
            {
                context.PanelController.ClashTestAdminRightsChangedHandler();
            }
            else
            {
                clashAdminsRightsChanged = true;
            }
            
        }

        /// <summary>
        /// Permission changes can alter every rights check, so all five toolbar properties are
        /// recomputed.
        /// </summary>
        void Markers2PermissionsChangedHandler()
        {
            RefreshToolbarObservers();
        }

        /// <summary>
        /// Needs the properties created by Activate.
        /// </summary>
        void RefreshToolbarObservers()
        {
            canLockSelectedTests.RefreshValue();
            canRelinquishTests.RefreshValue();
            canRunClashTest.RefreshValue();
            canSyncWithIT.RefreshValue();
            canRunTestAndSync.RefreshValue();
        }

        /// <summary>
        /// The removed list is not used; the panel is only marked dirty and rebuilds its list and
        /// selection later.
        /// </summary>
        void ClashTestsManager_ClashTestsRemovedHandler(List<ClashTestDataWrapper> tests)
        {
            context.PanelController.SetListBuilderDirty();
            context.PanelController.SetIsSelectionDirty();
        }

        /// <summary>
        /// The menu is rebuilt right before it opens so the enabled items match the current
        /// selection and rights.
        /// </summary>
        void OpenContextMenuRequestHandler()
        {
            BuildContextMenu();
            context.ContextMenu.OpenByMouse();
        }

        void PanelController_OnTick()
        {
            context.Filters.ProcessTick();
        }

        /// <summary>
        /// Builds the options before the dropdown opens; opening itself is left to the dropdown.
        /// </summary>
        void Toolbar_ButtonMoreClickHandler()
        {
            BuildContextMenu();
        }

        /// <summary>
        /// One test change captured while the window was hidden, holding the same three values the
        /// change handler received, for replay by ApplyAccumulatedChanges.
        /// </summary>
        struct AccumulatedChanges
        {
            public ClashTestDataWrapper ClashTest;
            public ClashTestsManager.eClashTestChangedField Field;
            public ClashTestsManager.eChangeFieldSource Source;

            public AccumulatedChanges(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
            {
                ClashTest = clashTest;
                Field = field;
                Source = source;
            }
        }

        /// <summary>
        /// Collects dropdown options. Both getters are called at once in Add, so each option's
        /// visibility and interactable state are fixed at build time, and hidden options are never
        /// added.
        /// </summary>
        class ContextMenuBuilder
        {
            /// <summary>
            /// Options added between two IncGroupIndex calls share a group index, which keeps them
            /// in the same group of the dropdown.
            /// </summary>
            int groupIndex;

            public void IncGroupIndex()
            {
                groupIndex++;
            }

            public void Add(string name, Func<bool> isViewGetter, Func<bool> isInteractableGetter, Action action)
            {
                if (isViewGetter())
                {
                    this.Options.Add(new AppProfiler.DropdownOptions(name, null, null, action, groupIndex, isInteractableGetter()));
                }
            }

            /// <summary>
            /// Initial capacity only; the list grows past 16 as needed.
            /// </summary>
            public List<AppProfiler.DropdownOptions> Options = new List<AppProfiler.DropdownOptions>(16);
        }

        /// <summary>
        /// Snapshots the selected visible tests once, then measures for each rights check how many
        /// of them pass, as an eAmount. The usual pattern is: an item shows when the amount is not
        /// None and is interactable only when it is All and change operations are enabled. For
        /// example, with three selected tests of which two may run, Run Clash Detection appears but
        /// is disabled. The actions capture this snapshot, not the selection at click time.
        /// </summary>
        private void BuildContextMenu()
        {
            // Lets listeners stop waiting on a test before the menu appears.
            OnEndWaitingForClashTestRequested?.Invoke();
            var affectedClashTests = context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
            // Read once here; the item lambdas use this captured value, not a fresh check.
            bool allChangeOperationsDisabled = LoadedProject.AllChangeOperationsDisabled();
            var hasRightsForTestsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.HasRightsToEditClashTest);
            var hasSyncWithITRightsForTestsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.CanSyncClashTestWithIT);
            var hasRunAndSyncRightsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.CanRunAndSyncWithITTest);
            var canCheckoutTestsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.CanCurrentUserLockTest);
            var hasRunTestRightsForTestsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.CanRunClashTest);
            var amountOfTestsLockedByMeFromThisDeviceOrLocalState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice);
            var amountOfTestsLockedByMeFromThisDevice = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, test => ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice));
            var amountOfTestsAvailableForArchive = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, test => test.Data.IsLocal || !test.Data.IsLocked || ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(test, ClashTestsRightsHelper.eLockType.LockedByMe));
            var amountOfLockedTest = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, (clashTest) => clashTest.Data.IsLocked);
            var hasAdminRightsForTestsState = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(affectedClashTests, ClashTestsRightsHelper.HasAdminRightsForTest);
            ContextMenuBuilder cmb = new ContextMenuBuilder();
            // The interactable getter calls canLockSelectedTests.RefreshValue, which also updates
            // the toolbar checkout button as it computes the value.
            cmb.Add(UT.ClashDetection_ResultsPanel_Checkout, () => canCheckoutTestsState != ClashTestsRightsHelper.eAmount.None, () => canLockSelectedTests.RefreshValue(), () => CheckOutClashTests(affectedClashTests));
            // Counted over every visible test, not only the selected ones, for the relinquish
            // item's no-selection case.
            var amountOfTestsInPanelAvailableForRelinquish = ClashTestsRightsHelper.HowManyClashTestsMatchTheCondition(context.PanelController.GetEnumerationOfAllVisiblePresenters().ToList(), ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice);
            // With a selection, relinquish shows if some selected tests qualify and is enabled
            // only if all do; with none, it shows and is enabled when any visible test qualifies.
            cmb.Add(UT.ClashTestPanel_ContextMenu_Relinquish, () =>
            {
                if (affectedClashTests.Count > 0)
                    return amountOfTestsLockedByMeFromThisDeviceOrLocalState != ClashTestsRightsHelper.eAmount.None;
                return amountOfTestsInPanelAvailableForRelinquish != ClashTestsRightsHelper.eAmount.None;
            }, () =>
            {
                if (allChangeOperationsDisabled)
                    return false;
                if (affectedClashTests.Count > 0)
                    return amountOfTestsLockedByMeFromThisDeviceOrLocalState == ClashTestsRightsHelper.eAmount.All;
                return amountOfTestsInPanelAvailableForRelinquish != ClashTestsRightsHelper.eAmount.None;
            },
            () =>
            {
                // The no-selection fallback list is computed again at click time, so it reflects
                // the panel when the item is chosen.
                var listToRelinquish = affectedClashTests;
                if (listToRelinquish.Count == 0)
                    listToRelinquish = context.PanelController.GetEnumerationOfAllVisiblePresenters().Where((c) => ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(c)).ToList();
                RelinquishClashTests(listToRelinquish);
            });
            cmb.IncGroupIndex();
            // The create and import items are shown by right alone and are disabled only while
            // change operations are off.
            cmb.Add(UT.ClashTestPanel_ContextMenu_NewClashTest, () => ClashTestsRightsHelper.HasRightsToCreateClashTest(), () => !allChangeOperationsDisabled, CreateClashTestButtonClickHandler);
            cmb.Add(UT.Duplicate, () => ClashTestsRightsHelper.HasRightsToCreateClashTest() && affectedClashTests.Count > 0, () => !allChangeOperationsDisabled, () => DuplicateClashTests(affectedClashTests));
            // Rename needs exactly one selected test and admin rights on it; index 0 is therefore
            // safe in both lambdas.
            cmb.Add(UT.Rename, () => affectedClashTests.Count == 1 && ClashTestsRightsHelper.HasAdminRightsForTest(affectedClashTests[0]), () => !allChangeOperationsDisabled, () => RenameClashTest(affectedClashTests[0]));
            // Shown when some selected tests grant admin rights and the settings dialog accepts
            // them; enabled only when every selected test is local or locked by the user on this
            // device, admin rights cover all of them and changes are enabled.
            cmb.Add(UT.ClashTestPanel_ContextMenu_ImportSettingsFromAnotherClashTest, () => affectedClashTests.Count > 0 && hasAdminRightsForTestsState != ClashTestsRightsHelper.eAmount.None && ImportClashTestSettings.CanOpenWithTests(affectedClashTests), () => amountOfTestsLockedByMeFromThisDeviceOrLocalState == ClashTestsRightsHelper.eAmount.All && hasAdminRightsForTestsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, ImportSettingsFromAnotherClashTestButtonClickedHandler);
            // Export appears only on a standalone PC build and is always interactable, even when
            // change operations are off.
            cmb.Add(UT.Export, () => affectedClashTests.Count > 0 && GlobalObservers.IsPC_Standalone.Value, () => true, () => ExportClashTests(affectedClashTests));
            cmb.Add(UT.Import, () => ClashTestsRightsHelper.HasRightsToCreateClashTest() && GlobalObservers.IsPC_Standalone.Value, () => !allChangeOperationsDisabled, ImportButtonClickHandler);

            cmb.IncGroupIndex();
            // Captions for the archive item and its confirmation depend on the selection and are
            // computed once for this build.
            var archiveCaptionsHolder = ClashDetectionDataHelper.GetCaptionsForArchiveTests(affectedClashTests);
            // Example: two selected tests, both with admin rights, one locked by someone else: the
            // archive check gives less than All, so the item shows but is disabled.
            cmb.Add(archiveCaptionsHolder.ButtonCaption, () => affectedClashTests.Count > 0 && hasAdminRightsForTestsState != ClashTestsRightsHelper.eAmount.None, () => hasAdminRightsForTestsState == ClashTestsRightsHelper.eAmount.All && amountOfTestsAvailableForArchive == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => ArchiveClashTests(affectedClashTests, archiveCaptionsHolder.WarningCaption, archiveCaptionsHolder.WarningOkButtonCaption));
            // Always shown; enabled when any presenter is not filtered out. With no selection, the
            // action falls back to all visible tests.
            cmb.Add(UT.ClashTestPanel_ContextMenu_VersionHistory, () => true, () => context.PanelController.TestsPresenters.Any(test => !test.isFiltered), () =>
            {
                var listToRevisions = affectedClashTests;
                if (listToRevisions.Count == 0)
                {
                    listToRevisions = context.PanelController.GetEnumerationOfAllVisiblePresenters().ToList();
                }
                ShowVersionsHistory(listToRevisions);
            });
            // Reads LoadedProject.Instance.IsLocal directly when the menu is built.
            cmb.Add(UT.ClashTestPanel_ContextMenu_ShowArchivedTests, () => ClashTestsRightsHelper.HasClashAdminRights(), () => !LoadedProject.Instance.IsLocal, ShowArchivedTests);
            // Shown when some selected tests are locked by the user on this device; enabled only
            // when all are.
            cmb.Add(UT.ClashTestPanel_ContextMenu_DiscardLocalChanges, () => affectedClashTests.Count > 0 && amountOfTestsLockedByMeFromThisDevice != ClashTestsRightsHelper.eAmount.None, () => amountOfTestsLockedByMeFromThisDevice == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => DiscardLocalChangesButtonHandler(affectedClashTests));

            cmb.IncGroupIndex();
            cmb.Add(UT.ClashTestPanel_ContextMenu_RunClashDetection, () => affectedClashTests.Count > 0 && hasRunTestRightsForTestsState != ClashTestsRightsHelper.eAmount.None, () => hasRunTestRightsForTestsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => RunClashDetection(affectedClashTests));
            cmb.Add(UT.ClashTestPanel_ContextMenu_SyncWithIT, () => affectedClashTests.Count > 0 && hasSyncWithITRightsForTestsState != ClashTestsRightsHelper.eAmount.None, () => hasSyncWithITRightsForTestsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => SyncWithIT(affectedClashTests));
            cmb.Add(UT.ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT, () => affectedClashTests.Count > 0 && hasRunAndSyncRightsState != ClashTestsRightsHelper.eAmount.None, () => hasRunAndSyncRightsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => RunClashDetectionAndSyncWithIT(affectedClashTests));
            cmb.Add(UT.ClashTestPanel_ContextMenu_RegroupClashes, () => affectedClashTests.Count > 0 && hasRightsForTestsState != ClashTestsRightsHelper.eAmount.None, () => amountOfTestsLockedByMeFromThisDeviceOrLocalState == ClashTestsRightsHelper.eAmount.All && hasRightsForTestsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled, () => RegroupClashTests(affectedClashTests));

            cmb.IncGroupIndex();
            // Shown when the selection holds a locked test and admin rights on some of it; enabled
            // when admin rights cover all, changes are enabled, and not every selected test is
            // already locked by the user on this device.
            cmb.Add(UT.ClashTestPanel_ContextMenu_ForceRelinquish, () => affectedClashTests.Count > 0 && amountOfLockedTest != ClashTestsRightsHelper.eAmount.None && hasAdminRightsForTestsState != ClashTestsRightsHelper.eAmount.None, () => hasAdminRightsForTestsState == ClashTestsRightsHelper.eAmount.All && !allChangeOperationsDisabled && amountOfTestsLockedByMeFromThisDevice != ClashTestsRightsHelper.eAmount.All, () => ForceRelinquishClashTests(affectedClashTests));
            // Replaces the dropdown's options with this build's list.
            context.ContextMenu.SetOptions(cmb.Options);
        }

        /// <summary>
        /// Only tests locked by someone other than the user are sent; the confirmation text uses
        /// the single or multi wording based on that filtered count.
        /// </summary>
        void ForceRelinquishClashTests(List<ClashTestDataWrapper> clashTests)
        {
            var clashTestToRelinquish = clashTests.Where(c => c.Data.IsLocked && !c.Data.IsLockedByMe).Select(c => c.Data).ToList();
            String msg = null;
            if (clashTestToRelinquish.Count == 1)
                msg = UserText.ClashDetection_ResultPanel_ForceRelinquish_Single;
            else
                msg = string.Format(UserText.ClashDetection_ResultPanel_ForceRelinquish_Multi, clashTestToRelinquish.Count);
            MessageBoxPopup.Instance.ShowConfirmation(msg, UT.Proceed, UT.Cancel, (value) =>
            {
                if (value)
                {
                    Statistics.AddStat(vim.StatActionType.ClashTestContextMenuForceRelinquish);
                    // Runs only after the user confirms; a failed result shows one error built
                    // from the result's UserInfo.
                    ClashTestsManager.Instance.ForceRelinquishClashTests(clashTestToRelinquish, result =>
                    {
                        if (!result.IsOk)
                        {
                            String text = null;
                            // The error wording is chosen from the count of the list passed in,
                            // not the filtered list.
                            if (clashTests.Count == 1)
                                text = string.Format(UserText.ClashDetection_CantForceRelinquishTest, clashTests[0].Name, result.UserInfo);
                            else
                                text = string.Format(UserText.ClashDetection_CantForceRelinquishTests, clashTests.Count, result.UserInfo);
                            MessageBoxPopup.Instance.ShowError(text);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The confirmation text is formatted with the number of tests; nothing is discarded unless
        /// the user confirms.
        /// </summary>
        void DiscardLocalChangesButtonHandler(List<ClashTestDataWrapper> tests)
        {
            string text = string.Format(UserText.ClashDetection_DiscardUnsyncedChanges_WarningCaption, tests.Count);
            MessageBoxPopup.Instance.ShowConfirmation(text, value =>
            {
                if (value)
                {
                    ClashTestsManager.Instance.DiscardLocalChanges(tests);
                }
            });
        }

        void ShowArchivedTests()
        {
            Statistics.AddStat(vim.StatActionType.ClashTestContextMenuShowArchivedTests);
            LSingleton<ShowArchivedClashTestsScreen>.Instance.Open();
        }

        /// <summary>
        /// One test opens the single revision screen, several open the multi screen, and an empty
        /// list opens nothing.
        /// </summary>
        void ShowVersionsHistory(List<ClashTestDataWrapper> clashTests)
        {
            Statistics.AddStat(vim.StatActionType.ClashTestContextMenuVersionHistory);
            if (clashTests.Count == 1)
            {
                LSingleton<ShowSingleClashTestRevision>.Instance.Open(clashTests[0]);
            }
            else if(clashTests.Count > 1)
            {
                LSingleton<ShowMultiClashTestRevision>.Instance.Open(clashTests);
            }
        }

        /// <summary>
        /// Uses the panel's selected tests read at click time, and applies the imported settings
        /// only when the dialog ends with Done.
        /// </summary>
        void ImportSettingsFromAnotherClashTestButtonClickedHandler()
        {
            List<ClashTestDataWrapper> selectedTests = context.PanelController.GetSelectedClashTests();
            ImportClashTestSettings.Instance.Open(selectedTests, (result) =>
            {
                if (result.Type == ImportClashTestSettings.eResulType.Done)
                {
                    ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(selectedTests, result);
                }
            });
        }

        /// <summary>
        /// After import, scrolls to the last imported test and selects all of them; a null or empty
        /// result leaves the panel alone.
        /// </summary>
        void ImportButtonClickHandler()
        {
            ClashTestsManager.Instance.ImportClashTests((imported) =>
            {
                if (imported != null && imported.Count > 0)
                {
                    context.PanelController.ScrollTo(imported[imported.Count - 1]);
                    context.PanelController.SelectClashTests(imported);
                }
            });
        }

        void ExportClashTests(List<ClashTestDataWrapper> clashTests)
        {
            ClashTestsManager.Instance.ExportClashTests(clashTests);
        }

        /// <summary>
        /// Failures are counted across all results and the first non-empty message is kept.
        /// Example: three tests with two failures show the multi wording with 2 and the first
        /// failure's message; with no failures nothing is shown.
        /// </summary>
        void RelinquishClashTests(List<ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            ClashTestsManager.Instance.RelinquishClashTests(clashTests, (results) =>
            {
                string result = null;
                int errorCount = 0;

                foreach (ResultInfo info in results)
                {
                    if (!info.IsOk)
                    {
                        errorCount++;
                        if (string.IsNullOrEmpty(result))
                        {
                            result = info.UserInfo;
                        }
                    }
                }

                if (errorCount == 0)
                {
                    return;
                }

                string text = null;

                if (errorCount == 1)
                {
                    text = string.Format(UserText.ClashDetection_CantRelinquishTest, clashTests[0].Name, result);
                }
                else
                {
                    text = string.Format(UserText.ClashDetection_CantRelinquishTests, errorCount, result);
                }

                MessageBoxPopup.Instance.ShowError(text);
            });
        }

        /// <summary>
        /// Archives only after the user confirms, then marks the panel's selection dirty so it is
        /// recomputed.
        /// </summary>
        void ArchiveClashTests(List<ClashTestDataWrapper> clashTests, string waningCaption, string buttonOkCaption)
        {
            MessageBoxPopup.Instance.ShowConfirmation(waningCaption, buttonOkCaption, UT.Cancel, (value) =>
            {
                if (value)
                {
                    ClashTestsManager.Instance.ArchiveTests(clashTests);
                    context.PanelController.SetIsSelectionDirty();
                }
            });
        }

        void RenameClashTest(ClashTestDataWrapper clashTest)
        {
            // The input window opens prefilled with the test's current name, and its callback
            // writes the entered value through the manager.
            PropsHelper.InputWindow.Instance.Show(inputWindowConnector, UserText.ClashTestInfo_Name, null, null, null, (string value) =>
            {
                ClashTestsManager.Instance.SetClashTestName(clashTest.Data, value);
            }, null, clashTest.Name);
        }

        /// <summary>
        /// The callback selects the newly created copies in the panel.
        /// </summary>
        void DuplicateClashTests(List<ClashTestDataWrapper> clashTests)
        {
            ClashTestsManager.Instance.DuplicateClashTests(clashTests, (newTests) =>
            {
                context.PanelController.SelectClashTests(newTests);
            });
        }

        /// <summary>
        /// Sends the tests' data objects to the manager with a null callback; failures are reported
        /// by the manager's own error display.
        /// </summary>
        void CheckOutClashTests(List<ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            ClashTestsManager.Instance.LockClashTestsOrShowError(clashTests.ConvertAll(c => c.Data), null);
        }

        /// <summary>
        /// Flips the settings panel and toggle together; the selection is pushed only when the
        /// panel becomes visible, and Panel_SelectionChangedHandler keeps it current while it stays
        /// open.
        /// </summary>
        void Toolbar_ToggleClashTestSettingsHandler()
        {
            bool showSettings = !context.SettingsPanel.Visible;
            context.SettingsPanel.Visible = showSettings;
            context.Toolbar.ToggleClashTestSettings.SetState(showSettings);
            if (showSettings)
            {
                List<ClashTestDataWrapper> selectedTests = context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
                context.SettingsPanel.RefreshSelection(selectedTests);
            }
        }

        /// <summary>
        /// The guard checks the panel's selected count, not the list's length. After the run,
        /// RefreshSettingsPanel redraws the settings panel if it is open.
        /// </summary>
        void RunClashDetection(List<ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            if (context.PanelController.CountSelected > 0)
            {
                Statistics.AddStat(vim.StatActionType.ClashTestContextMenuRunClashDuplicate);
                ClashTestsManager.Instance.RunClashTests(clashTests.ConvertAll(c => c.Data), () => RefreshSettingsPanel());
            }
        }

        void SyncWithIT(List<ClashTestDataWrapper> clashTests)
        {
            Statistics.AddStat(vim.StatActionType.ClashTestContextMenuSyncWithIT);
            OnEndWaitingForClashTestRequested?.Invoke();
            // When the sync completes, each synced test redraws its Issues column, and an open
            // settings panel is hidden and shown again so it rebuilds its content.
            ClashTestsManager.Instance.SyncTestsWithIT(clashTests.ConvertAll(c => c.Data), () =>
            {
                foreach (var clashTest in clashTests)
                {
                    clashTest.RefreshColumnVisual(eHeaderType.Issues);
                }
                if(context.SettingsPanel.Visible)
                {
                    context.SettingsPanel.Visible = false;
                    context.SettingsPanel.Visible = true;
                }
            });
        }

        /// <summary>
        /// An empty list does nothing; after the run and sync, an open settings panel is rebuilt by
        /// toggling its visibility.
        /// </summary>
        void RunClashDetectionAndSyncWithIT(List<ClashTestDataWrapper> clashTests)
        {
            OnEndWaitingForClashTestRequested?.Invoke();
            if (clashTests.Count > 0)
            {
                Statistics.AddStat(vim.StatActionType.ClashTestContextMenuRunClashDuplicateAndSyncWithIT);
                ClashTestsManager.Instance.RunClashTestsAndSyncWithIT(clashTests.ConvertAll(c => c.Data), () =>
                {
                    if (context.SettingsPanel.Visible)
                    {
                        context.SettingsPanel.Visible = false;
                        context.SettingsPanel.Visible = true;
                    }
                });
            }
        }

        /// <summary>
        /// Passes an empty completion callback; the panel learns of the result through the
        /// manager's change notifications.
        /// </summary>
        void RegroupClashTests(List<ClashTestDataWrapper> clashTests)
        {
            if (clashTests.Count > 0)
            {
                Statistics.AddStat(vim.StatActionType.ClashTestContextMenuRegroupClashes);
                ClashTestsManager.Instance.RegroupClashTests(clashTests.ConvertAll(c => c.Data), () => { });
            }
        }

        /// <summary>
        /// Chain of steps: the popup collects a name and two sets, the manager creates the test,
        /// and a non-null new test is selected, scrolled into view and handed to the creation
        /// wizard.
        /// </summary>
        void CreateClashTestButtonClickHandler()
        {
            OnEndWaitingForClashTestRequested?.Invoke();

            editClashTestPopup.OpenToCreate((result) =>
            {
                if (result.Result)
                {
                    // The customization is built from the popup's two sets, A and B.
                    ClashTestCustomization Customization = new ClashTestCustomization(result.SetsA, result.SetsB);
                    ClashTestsManager.Instance.CreateClashTest(result.Name, Customization, (test) =>
                    {
                        if(test != null)
                        {
                            context.PanelController.SelectClashTest(test);
                            context.PanelController.ScrollTo(test);
                            ClashTestCreationWizard.RunClashTestCreationWizard(test);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// While the window is hidden, changes are queued in arrival order; duplicates are kept and
        /// each is replayed.
        /// </summary>
        void ClashTestsManager_ClastTestChangedHandler(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
        {
            if (isWindowActive)
                ApplyChange(clashTest, field, source);
            else
                accumulatedChanges.Add(new AccumulatedChanges(clashTest, field, source));
        }

        /// <summary>
        /// The panel, the filters and the settings panel each process the change, in that order.
        /// </summary>
        void ApplyChange(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
        {
            context.PanelController.ClashTestChangedHandler(clashTest, field, source);
            context.Filters.ProcessClashTestChanged(clashTest, field);
            context.SettingsPanel.ProcessTestChanged(clashTest);

            // Editors decide the lock-based rights checks, so the toolbar is recomputed only when
            // a selected test's Editors flag is set; field is a flags value, so it can carry other
            // flags as well.
            if ((clashTest.IsSelected) && (field.HasFlag(ClashTestsManager.eClashTestChangedField.Editors)))
                RefreshToolbarObservers();
        }

        /// <summary>
        /// Refreshes the five toolbar properties; the lock property goes through its selection
        /// handler, which runs the same RefreshValue.
        /// </summary>
        void Panel_SelectionChangedHandler()
        {
            canRelinquishTests.RefreshValue();
            canLockSelectedTests.OnSelectionChangedHandler();
            canRunClashTest.RefreshValue();
            canSyncWithIT.RefreshValue();
            canRunTestAndSync.RefreshValue();
            // The settings panel gets the new selection only while it is visible.
            if (context.SettingsPanel.Visible)
            {
                List<ClashTestDataWrapper> selectedTests = context.PanelController.GetEnumerationOfAllSelectedAndVisiblePresenters().ToList();
                context.SettingsPanel.RefreshSelection(selectedTests);
            }
        }

        void PanelController_OpenClashTestRequestedHandler(ClashTestDataWrapper test)
        {
            OnOpenClashTestResultsRequested?.Invoke(test);
        }

        /// <summary>
        /// Both scene events lead to the same refresh of every test's status.
        /// </summary>
        void SceneLoader_SceneLinksMovedHandler()
        {
            RefreshCDStatusInAllClashTests();
        }

        void SceneLoader_SceneLoaded()
        {
            RefreshCDStatusInAllClashTests();
        }

        /// <summary>
        /// Iterates all tests held by the manager, including ones the panel filters out.
        /// </summary>
        void RefreshCDStatusInAllClashTests()
        {
            foreach (ClashTestDataWrapper clashTest in ClashTestsManager.Instance.ClashTests)
            {
                clashTest.RefreshCDStatus();
            }
        }

        /// <summary>
        /// Starts true, so changes apply at once until the window reports a state other than Shown.
        /// </summary>
        private bool isWindowActive = true;
        private List<AccumulatedChanges> accumulatedChanges = new List<AccumulatedChanges>();
        /// <summary>
        /// Created in a field initializer, so the constructor can Awake it; its OnChanged handler
        /// is attached only while the mode is subscribed.
        /// </summary>
        private ProjectRightsObserver clashAdminsRightsObs = new ProjectRightsObserver(vim.Marker.OP.ClashAdmin);
        /// <summary>
        /// Set while the window is hidden so a single deferred panel update covers any number of
        /// admin right changes.
        /// </summary>
        private bool clashAdminsRightsChanged = false;

        /// <summary>
        /// Only the Shown state counts as active; on that change the queued work is replayed, and
        /// any other target state starts queuing again.
        /// </summary>
        public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to)
        {
            if (to == ClashDetectionWindowController.eWindowState.Shown)
            {
                isWindowActive = true;
                ApplyAccumulatedChanges();
            }
            else
                isWindowActive = false;
        }

        /// <summary>
        /// Applies a pending admin right change first, then every queued test change in arrival
        /// order, and then empties the queue so nothing is applied twice.
        /// </summary>
        private void ApplyAccumulatedChanges()
        {
            if (clashAdminsRightsChanged)
            {
                clashAdminsRightsChanged = false;
                context.PanelController.ClashTestAdminRightsChangedHandler();
            }
            foreach (AccumulatedChanges ac in accumulatedChanges)
            {
                ApplyChange(ac.ClashTest, ac.Field, ac.Source);
            }
            accumulatedChanges.Clear();
        }

        /// <summary>
        /// Handler for CanCreateClashTest; it keeps the create button in step with the create
        /// right.
        /// </summary>
        private void CreateClashTestsRightsChanged(bool hasRights)
        {
            context.Toolbar.ButtonCreateClashTest.interactable = hasRights;
        }

        /// <summary>
        /// Hiding and then showing the settings panel again makes it rebuild; a hidden panel is
        /// left untouched.
        /// </summary>
        private void RefreshSettingsPanel()
        {
            if (context.SettingsPanel.Visible)
            {
                context.SettingsPanel.Visible = false;
                context.SettingsPanel.Visible = true;
            }
        }
    }
}
