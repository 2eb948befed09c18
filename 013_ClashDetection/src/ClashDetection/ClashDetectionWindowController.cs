/*
 * Runs the clash detection window by switching it between a clash test mode, a clash result mode
 * and a mode shown when Evvirel Plus is off. Each mode is built fresh by a factory delegate passed
 * to ChangeCurrentMode, which closes the old mode before building the new one. Input goes through
 * a queue of five consumers, and two combined gesture handlers, one for gestures and one for
 * blockers, are offered to the caller. A request to show a clash of a test not yet known stores
 * the awaited GUID and clash number, and the test-added event completes it; mode changes, window
 * state changes and project changes clear that wait. A change of Evvirel Plus access while the
 * window is not VisibleActivated is held in a flag and applied on the next activation.
 */
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;
using Evvirel.Clashes;
using System;
using System.Linq;
using UnityEngine;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using aux;
using input2;
using input2.tools;
using ResultsFiltersCore = ClashDetection.ResultsPanel.FiltersCore;
using ralveto;

namespace ClashDetection
{
    public class ClashDetectionWindowController : IConsumer
	{
		/// <summary>
		/// Open and Shown have the same value as VisibleActivated, so comparing against any of the
		/// three gives the same result.
		/// </summary>
		public enum eWindowState
		{
			VisibleActivated,
			VisibleDeactivated,
			Closed,
			Open = VisibleActivated, Shown = VisibleActivated, // the result and test modes' names
		}

		private ClashDetectionWindow view => Singleton<ClashDetectionWindow>.Instance;


		private AdvancedMultiGestureHandler multiGestureHandler;
		private AdvancedMultiGestureHandler blockersGestureHandler;
		private ConsumersQueueAll consumersQ;
		private ClashDetection.TestPanel.FiltersController testsFilters;
		private ClashDetection.ResultsPanel.FiltersController resultsFilters;
		/// <summary>
		/// Starts as Closed, so the first SetIsActive call with any other state runs the full
		/// transition.
		/// </summary>
		private eWindowState currentState = eWindowState.Closed;
		/// <summary>
		/// Set only while the old mode closes and the new one is built; a nested mode change during
		/// that span logs an error but still goes ahead.
		/// </summary>
		private bool isChangingState;
		private IMode currentMode;
		/// <summary>
		/// The default value has an empty GUID, which ClashTestsManager_ClashTestAddedHandler reads
		/// as nothing being awaited.
		/// </summary>
		private WaitForClashTestData waitingForClashTestData;
		private ClashTestPanelController clashTestPanelControler;
		/// <summary>
		/// Set when Evvirel Plus access changes while the window is not VisibleActivated;
		/// SetIsActive clears it and refreshes the mode on the next activation.
		/// </summary>
		private bool isEvvirelPlusStateChanged;

		public ClashDetectionWindowController()
		{
			view.OnTick += Update;

			clashTestPanelControler = LSingleton<ClashTestPanelController>.Instance;
			clashTestPanelControler.Init(view.ClashTestPanelView);

			LoadedProject.OnProjectWasChanged += LoadedProject_ProjectWasChanged;

			// The filters must be created before the registrations and blocker list below read
			// testsFilters and resultsFilters; otherwise null would be passed in.
			CreateFilters();

			consumersQ = new ConsumersQueueAll("ClashDetectionWindow", true);
			consumersQ.Register(testsFilters);
			consumersQ.Register(resultsFilters);
			consumersQ.Register(view.ClashTestSettingsPanel);
			consumersQ.Register(view.ResultPanel);
			consumersQ.Register(clashTestPanelControler);

			// Gestures come from the result and test panels only, while blockers come from six
			// sources, including both filter panels and the dropdowns.
			multiGestureHandler = new AdvancedMultiGestureHandler(new IGestureHandler[] { view.ResultPanel.GetGestureHandler(),
																						  clashTestPanelControler.GetGestureHandler() });
			blockersGestureHandler = new AdvancedMultiGestureHandler(new IGestureHandler[] { view.ResultPanel.GetGestureBlockers(),
																							clashTestPanelControler.GetGestureBlockers(),
																							testsFilters.GetGesturesBlockers(),
																							resultsFilters.GetGesturesBlockers(),
																							view.ClashTestSettingsPanel.gestureBlockers,
																							view.DropdownsGestureHandler });

			ClashTestsManager.Instance.OnClashTestAdded += ClashTestsManager_ClashTestAddedHandler;
			ClashTestsManager.Instance.OnChangedAccessEvvirelPlus += AccessEvvirelPlusChangedHandler;
		}

		private void Update()
		{
			// The test panel controller is ticked only while it is active.
			if (clashTestPanelControler.IsActive)
			{
				clashTestPanelControler.Update();
			}
		}

		public void OpenClashTestAndShowClash(Guid clashTestGuid, long clashNumber)
		{
			ClashTestDataWrapper clashTest = ClashTestsManager.Instance.GetClashTest(clashTestGuid);

			// If a mode other than ClashTestMode is open, the window switches to test mode first;
			// with no mode yet, nothing is entered. The wait is recorded afterwards because every
			// mode change clears it.
			if (clashTest == null)
			{
				if (currentMode != null && currentMode is not ClashTestMode)
				{
					EnterClashTestMode();
				}

				StartWaitForClashTest(clashTestGuid, clashNumber);
			}
			else
			{
				EnterClashResultModeAndSelectClash(clashTest, clashNumber);
			}
		}

		/// <summary>
		/// A loaded project reopens test mode, and an unloaded one removes result casts; a pending
		/// wait is dropped in both cases.
		/// </summary>
		private void LoadedProject_ProjectWasChanged(Project from, Project to)
		{
			if (to != null)
			{
				EnterClashTestMode();
			}
			else
			{
				ResultsSelectionCastManager.RemoveAllCasts();
			}

			EndWaitingForClashTest();
		}

		private void CreateFilters()
		{
			ClashDetection.TestPanel.FiltersCore testsFiltersCore = new ClashDetection.TestPanel.FiltersCore();
			testsFilters = new ClashDetection.TestPanel.FiltersController(testsFiltersCore, view.testsTabFiltersPanel, ClashTestsManager.Instance.ClashTests);

			ResultsFiltersCore resultsFiltersCore = new ResultsFiltersCore();
			resultsFilters = new ClashDetection.ResultsPanel.FiltersController(resultsFiltersCore, view.resultsTabFiltersPanel, ClashTestsManager.Instance.Clashes);
		}

		/// <summary>
		/// A call with the current state does nothing. On activation, the clash test context is set
		/// only once, and a deferred access change rebuilds the mode before that mode gets the
		/// (old, new) transition below.
		/// </summary>
		public void SetIsActive(eWindowState state)
		{
			if (currentState != state)
			{
				if (state == eWindowState.VisibleActivated)
				{
					if (!ClashTestsManager.Instance.IsClashTestContextInited)
					{
						ClashTestsManager.Instance.SetClashTestContext(clashTestPanelControler.GetClashTestContext());
					}
					ClashTestsManager.Instance.ClashDetectionWindowOpenedHandler();

					HelperV5.HackRefreshCanvasPixelPerfect(view.gameObject);

					if (isEvvirelPlusStateChanged)
					{
						isEvvirelPlusStateChanged = false;
						RefreshCurrentModeByEvvirelPlusState();
					}
				}

				if (currentMode != null)
				{
					currentMode.WindowChangedStateHandler(currentState, state);
				}

				// Any real state change cancels a pending wait for a clash test.
				currentState = state;

				EndWaitingForClashTest();
			}
		}

		private void ClashTestsManager_ClashTestAddedHandler(ClashTestDataWrapper clashTest)
		{
			// An empty GUID means nothing is waiting. Only a test with the awaited GUID completes
			// the wait.
			if (waitingForClashTestData.TestGUID.Equals(Guid.Empty) == false
				&& clashTest.GUID == waitingForClashTestData.TestGUID)
			{
				// The clash number is passed as an argument before ChangeCurrentMode resets the
				// wait, so the new mode still receives the awaited number.
				EnterClashResultModeAndSelectClash(clashTest, waitingForClashTestData.ClashNumber);

				EndWaitingForClashTest();
			}
		}

		public void EnterClashTestMode()
		{
			if (!ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterNoEvvirelPlusMode();
				return;
			}

			// Guid.Empty is passed as the selected test when no test is to be preselected.
			ChangeCurrentMode(() => ClashTestModeGetter(Guid.Empty));
		}

		private void EnterClashTestModeAndSelectClashTest(Guid selectClashTest)
		{
			if (!ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterNoEvvirelPlusMode();
				return;
			}

			ChangeCurrentMode(() => ClashTestModeGetter(selectClashTest));
		}

		/// <summary>
		/// Every call builds a new ClashTestMode over the same shared panels and filters and
		/// subscribes this controller to its requests.
		/// </summary>
		private IMode ClashTestModeGetter(Guid selecteClashTest)
		{
			ClashTestMode result = new ClashTestMode(new ClashTestMode.Context
			{
				PanelController = clashTestPanelControler,
				Filters = testsFilters,
				ClashTestTab = view.ClashTestsTab,
				Toolbar = view.ClashTestToolbar,
				SettingsPanel = view.ClashTestSettingsPanel,
				ContextMenu = view.ContextMenu
			}, selecteClashTest);

			result.OnOpenClashTestResultsRequested += Mode_OnOpenClashTestResultsRequested;
			result.OnEndWaitingForClashTestRequested += EndWaitingForClashTest;

			return result;
		}

		private void Mode_OnOpenClashTestResultsRequested(ClashTestDataWrapper clashTest)
		{
			LoadClashTestResults(clashTest);
		}

		private void LoadClashTestResults(ClashTestDataWrapper clashTest)
		{
			EnterClashResultMode(clashTest);
		}

		private void EnterClashResultMode(ClashTestDataWrapper clashTest)
		{
			if (!ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterNoEvvirelPlusMode();
				return;
			}

			ChangeCurrentMode(() => ClashResultModeGetter(clashTest));
		}

		private void EnterClashResultModeAndSelectClash(ClashTestDataWrapper clashTest, long clashNumber)
		{
			if (!ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterNoEvvirelPlusMode();
				return;
			}

			ChangeCurrentMode(() => ClashResultModeGetter(clashTest, clashNumber));
		}

		private IMode ClashResultModeGetter(ClashTestDataWrapper clashTest)
		{
			return ClashResultModeGetter(clashTest, null);
		}

		/// <summary>
		/// clashNumber is null when results are opened without a clash to select.
		/// </summary>
		private IMode ClashResultModeGetter(ClashTestDataWrapper clashTest, long? clashNumber)
		{
			var getter = new ClashResultMode(new ClashResultMode.Context
			{
				ResultPanel = view.ResultPanel,
				ResultsTab = view.ResultsTab,
				Filters = resultsFilters,
				Toolbar = view.ResultsPanelToolbar,
				TopToolbar = view.TopToolbar,
				ContextMenu = view.ContextMenu,
				LoadingScreen = view.ClashResultPanelLoadingScreen,
				UngroupArrowSprite = view.UngroupButtonArrowIcon,
				UngroupCrossSprite = view.UngroupButtonCrossIcon
			}, clashTest, clashNumber);
			// When the result mode asks to exit, the window goes back to test mode with that
			// test's GUID selected.
			getter.OnExitFromModeAndSelectClashTestRequested += Mode_ExitFromModeAndSelectClashTestRequestHandler;

			return getter;
		}

		private void Mode_ExitFromModeAndSelectClashTestRequestHandler(Guid guid)
		{
			EnterClashTestModeAndSelectClashTest(guid);
		}

		private void EnterNoEvvirelPlusMode()
		{
			ChangeCurrentMode(NoEvvirelPlusModeGetter);
		}

		private IMode NoEvvirelPlusModeGetter()
		{
			NoEvvirelPlusMode result = new NoEvvirelPlusMode(new NoEvvirelPlusMode.Context
			{
				PanelController = view.NoEvvirelPlusPanel
			});

			return result;
		}

		/// <summary>
		/// The steps run in this order: clear the wait, close the old mode, build the new one,
		/// activate it, then pass the current state as both old and new so the mode matches the
		/// window's visibility. A getter that returns null makes Activate throw.
		/// </summary>
		private void ChangeCurrentMode(Func<IMode> modeGetter)
		{
			EndWaitingForClashTest();

			if (isChangingState)
			{
				Debug.LogError("Change ISectionMode recursive");
			}

			isChangingState = true;
			if (currentMode != null)
			{
				currentMode.Close();
			}

			currentMode = modeGetter();
			isChangingState = false;
			currentMode.Activate();
			currentMode.WindowChangedStateHandler(currentState, currentState);
		}

		public IAdvancedGestureHandler GetGestureHandler()
		{
			return multiGestureHandler;
		}

		public IAdvancedGestureHandler GetGestureBlockersHandler()
		{
			return blockersGestureHandler;
		}

		/// <summary>
		/// Consume and Fill both forward to the consumer queue, which reaches all five registered
		/// consumers.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			consumersQ.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			consumersQ.Fill(log);
		}

		private void StartWaitForClashTest(Guid testGUID, long clashNumber)
		{
			waitingForClashTestData = new WaitForClashTestData(testGUID, clashNumber);
		}

		private void EndWaitingForClashTest()
		{
			waitingForClashTestData = default(WaitForClashTestData);
		}

		/// <summary>
		/// The mode is rebuilt at once only while the window is VisibleActivated; in any other
		/// state the change waits for SetIsActive.
		/// </summary>
		private void AccessEvvirelPlusChangedHandler()
		{
			if (currentState == eWindowState.VisibleActivated)
			{
				RefreshCurrentModeByEvvirelPlusState();
			}
			else
			{
				isEvvirelPlusStateChanged = true;
			}
		}

		private void RefreshCurrentModeByEvvirelPlusState()
		{
			if (ClashTestsRightsHelper.IsEvvirelPlusEnabled())
			{
				EnterClashTestMode();
			}
			else
			{
				EnterNoEvvirelPlusMode();
			}
		}

		/// <summary>
		/// Holds the target of a pending OpenClashTestAndShowClash; the default value (empty GUID,
		/// clash 0) means no wait.
		/// </summary>
		private struct WaitForClashTestData
		{
			public Guid TestGUID;
			public long ClashNumber;

			public WaitForClashTestData(Guid testGUID, long clashNumber)
			{
				TestGUID = testGUID;
				ClashNumber = clashNumber;
			}
		}
	}
}
