/*
 * Keeps the app's list of clash tests in step with the ClashesAPI singleton, holding one TestPanel
 * wrapper per visible test in ClashTests and guidToClashTestDict, and the open test's result tree
 * in Clashes and ClashesDict. On top of that it runs lock, commit, archive, revert, import,
 * export, run, regroup and sync operations. Most long operations are queued as token-taking tasks
 * through WindowWaitingForOperationsEnd, and async void entry points report back through callbacks
 * or message boxes. Actions that need a test open load it, act on it and close it again, because
 * the API has a single current test. API events and local edits both end in
 * NotifyListenersOfClashTestChange, which refreshes the wrapper and calls registered listeners
 * with a bit mask of changed fields. The wrapper list is filled lazily once the API project is
 * open, and UnloadAll clears it when the project closes.
 */
using aux;
using static SceneBuilder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvirel.Clashes;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ClashDetection.ClashTestRevision;
using fts;
using ui.screens;
using UnityEngine;
using vim;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

namespace ClashDetection
{
	/// <summary>
	/// Holds per-project state: the wrapper lists, the open test's result tree, listener
	/// registrations and the deferred-flush flag; UnloadAll resets all of it.
	/// </summary>
	public class ClashTestsManager
	{
		/// <summary>
		/// Bit flags telling listeners which parts of a test changed. Values combine with |, so
		/// IsLocked | Name is 128 | 2048 = 2176, and None (0) marks no specific field.
		/// </summary>
		public enum eClashTestChangedField
		{
			None = 0,
			Other = (1 << 0),
			IssueStats = (1 << 1),
			ClashStats = (1 << 2),
			ResultState = (1 << 3),
			LevelModel = (1 << 4),
			GridModels = (1 << 5),
			IsLocal = (1 << 6),
			IsLocked = (1 << 7),
			IsVisible = (1 << 8),
			LastITSyncResultState = (1 << 9),
			IsPublic = (1 << 10),
			Name = (1 << 11),
			Customization = (1 << 12),
			Editors = (1 << 13),
			Labels = (1 << 14),
			IssueAutomation = (1 << 15),
		}
		
		/// <summary>
		/// Tags a notification: API when it came from an OnChangedTest event of ClashesAPI, Local
		/// when this manager made the change itself.
		/// </summary>
		public enum eChangeFieldSource
		{
			API,
			Local,
		}
		/// <summary>
		/// Per-test outcome from DoActionWithClashTestsThatNeedToBeOpened. TestResult covers the
		/// load, the action and the state update, and RelinquishResult is the commit result, which
		/// is OK when no commit was requested.
		/// </summary>
		public struct ActionWithTestsResult
		{
			public ResultInfo TestResult;
			public ResultInfo RelinquishResult;
		}

		/// <summary>
		/// Selects which pre-run checks ShowErrorAndWarning performs; CD_AND_SYNC turns on the
		/// checks of both CLASH_DETECTION and SYNC.
		/// </summary>
		private enum OperationCD
		{
			CLASH_DETECTION,
			REGROUP,
			SYNC,
			CD_AND_SYNC
		}

		/// <summary>
		/// Read on every access rather than cached, so a missing API is seen at each call; most
		/// entry points guard with IsAPIExistAndOpened.
		/// </summary>
		private static Evvirel.Clashes.ClashesAPI api => ClashesAPI.Instance;

		/// <summary>
		/// Native clash-test extension, used by the import filter and offered in the export dialog;
		/// any export path not ending in the Excel extension goes to api.Export.
		/// </summary>
		private const string clashTestFileExtension = "vimctst";
		private const string clashExcelFileExtension = "xlsx";

		/// <summary>
		/// Label-to-pattern pairs handed to the open-file dialog; both entries accept only the
		/// native extension.
		/// </summary>
		private Dictionary<string, string> importFilter;
		/// <summary>
		/// Set by Load once OpenProject succeeds, so ClashDetectionWindowOpenedHandler does not
		/// open the project twice; cleared by UnloadAll.
		/// </summary>
		private bool loaded;
		/// <summary>
		/// Lazy-load guard: TryLoadClashTests fills ClashTests only while this is false.
		/// </summary>
		private bool clashTestsLoaded;

		/// <summary>
		/// Shared failure result that is returned, or passed to callbacks, when IsAPIExistAndOpened
		/// fails.
		/// </summary>
		private ResultInfo cantGetAPIResult = new ResultInfo(Result.CantInteractWithComponent, "API does not exist or is not opened");

		public event Action<TestPanel.ClashTestDataWrapper> OnClashTestAdded;
		public event Action<List<TestPanel.ClashTestDataWrapper>> OnClashTestsRemoved;
		public event Action OnClashTestsLoaded;
		public event Action OnCurrentTestChanged;
		public event Action OnChangedAccessEvvirelPlus;
		/// <summary>
		/// Deferred flush request: CurrentTest_FlushChanges only sets it, and
		/// TryToFlushChangesOfCurrentTest does the flush when the test is closed or the project
		/// closes.
		/// </summary>
		private bool needToFlushCurrentTestChanges;
		public bool IsClashTestContextInited;
		/// <summary>
		/// Context copied into each wrapper by TrySpawnWrapper; wrappers spawned before
		/// SetClashTestContext get the field's default value.
		/// </summary>
		private TestPanel.ClashTestDataWrapper.Context ClashTestContext;

		/// <summary>
		/// Labels gathered by labelsTracker, which is updated whenever a wrapper is added or a
		/// test's tags change.
		/// </summary>
		public IReadOnlyCollection<string> Labels => labelsTracker.AllLabels;

		public static ClashTestsManager Instance => LSingleton<ClashTestsManager>.Instance;

		/// <summary>
		/// Wires API events to the handlers below. If the API is missing only an error is logged,
		/// so no test events arrive, but the Stamps subscription is still made.
		/// </summary>
		public ClashTestsManager()
		{
			importFilter = new Dictionary<string, string>() {
				{"All", "*."+ clashTestFileExtension },
				{"*." + clashTestFileExtension, "*."+ clashTestFileExtension },
			};

			if (api != null)
			{
				api.OnRemovedTests += ClashTestsRemovedHandler;
				api.OnChangedTest += OnClashTestsChanged;
				api.OnAddedTests += AddedClashTestsHandler;
				api.OnCurrentTest += CurrentTestChangedHandler;
				// Re-raised unchanged as this manager's own OnChangedAccessEvvirelPlus event.
				api.OnChangedAccessEvvirelPlus += () => OnChangedAccessEvvirelPlus?.Invoke();
			}
			else
			{
				Debug.LogError("Can't get clashes API");
			}

			// A stamp change can alter the stamp fields shown by any test, so every wrapper is
			// refreshed.
			LSingleton<Stamps>.Instance.OnChanged += StampsChangedHandler;
		}

		/// <summary>
		/// Call this before wrappers are spawned, because TrySpawnWrapper copies ClashTestContext
		/// into each new wrapper.
		/// </summary>
		public void SetClashTestContext(TestPanel.ClashTestDataWrapper.Context context)
		{
			ClashTestContext = context;
			IsClashTestContextInited = true;
		}

		private void StampsChangedHandler()
		{
			foreach (var clashTest in ClashTests)
			{
				clashTest.RefreshStampFields();
			}
		}

		/// <summary>
		/// Pending edits of the open test are flushed first, because UnloadAll drops the wrappers
		/// that TryToFlushChangesOfCurrentTest looks up.
		/// </summary>
		public void ProjectClosedHandler()
		{
			TryToFlushChangesOfCurrentTest();
			UnloadAll();
		}

		/// <summary>
		/// Returns null when the API is missing or not opened, and also when no test is open.
		/// </summary>
		public ClashesAPI.IClashesTest GetCurrentTest()
		{
			if (IsAPIExistAndOpened())
				return api.CurrentTest;
			return null;
		}

		/// <summary>
		/// May trigger the lazy load of all wrappers. Returns null for hidden or unknown tests,
		/// since only visible tests are wrapped.
		/// </summary>
		public TestPanel.ClashTestDataWrapper GetClashTest(Guid guid)
		{
			TryLoadClashTests();
			if (guidToClashTestDict.TryGetValue(guid, out var test))
				return test;
			return null;
		}

		/// <summary>
		/// Fire-and-forget entry point. Locking runs as a queued operation, and any non-empty
		/// caption, whether from the API or from a missing API, is shown in an error box. The
		/// callback runs only inside LockClashTestsAsync, so it is not called when the API is
		/// unavailable.
		/// </summary>
		public async void LockClashTestsOrShowError(List<ClashesAPI.IClashesTest> clashTests, Action callback)
		{
			string errorCaption = null;
			if (IsAPIExistAndOpened())
			{
				Statistics.AddStat(StatActionType.ClashTestCheckoutWindowOpened);
				errorCaption = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Lock clash tests", token => LockClashTestsAsync(clashTests, token, callback));
			}
			else if (clashTests.Count == 1)
			{
				// A single test gets the message with its name; any other count, zero included,
				// gets the message with the count.
				errorCaption = string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, cantGetAPIResult);
			}
			else
			{
				errorCaption = string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, cantGetAPIResult);
			}

			if (!string.IsNullOrEmpty(errorCaption))
			{
				MessageBoxPopup.Instance.ShowError(errorCaption);
			}
		}

		/// <summary>
		/// Locks all given tests in one API call. The callback is invoked whether or not locking
		/// succeeded, and the returned caption is null on success.
		/// </summary>
		private async Task<string> LockClashTestsAsync(List<ClashesAPI.IClashesTest> clashTests, CancellationToken token, Action callback)
		{
			string errorCaption = null;
			var resultInfo = await api.LockTestsAsync(token, clashTests);
			if (!resultInfo.IsOk)
			{
				Debug.LogError("Can't lock test. Error:" + resultInfo);
				if (clashTests.Count == 1)
				{
					errorCaption = string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, resultInfo.UserInfo);
				}
				else
				{
					errorCaption = string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, resultInfo.UserInfo);
				}
			}

			callback?.Invoke();
			return errorCaption;
		}

		/// <summary>
		/// Returns silently, without calling the callback, if any test is locked by another user.
		/// Otherwise each test is committed through RelinquisClashTestsAsync and the per-test
		/// results go to the callback. When the API is unavailable the callback gets a one-element
		/// array holding cantGetAPIResult.
		/// </summary>
		public async void RelinquishClashTests(List<TestPanel.ClashTestDataWrapper> clashTests, Action<ResultInfo[]> callback)
		{
			foreach (var clashTest in clashTests)
			{
				if (clashTest.Data.IsLocked && !clashTest.Data.IsLockedByMe)
				{
					return;
				}
			}

			if (IsAPIExistAndOpened())
			{
				Statistics.AddStat(StatActionType.ClashTestsRelinquishedByUser, "OnQuit", "false");
				var results = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Relinquish tests", token => RelinquisClashTestsAsync(clashTests, token));
				callback?.Invoke(results);
			}
			else
			{
				callback?.Invoke(new ResultInfo[] { cantGetAPIResult });
			}
		}

		/// <summary>
		/// True when at least one loaded wrapper is local or locked by this user from this device;
		/// an empty list gives false.
		/// </summary>
		public bool HasTestsToRelinquish()
		{
			return GetAllTestsToRelinquish()?.Count > 0;
		}

		/// <summary>
		/// Scans only the visible wrappers already in ClashTests. It does not trigger
		/// TryLoadClashTests, so before the lazy load has run it returns an empty list.
		/// </summary>
		public List<TestPanel.ClashTestDataWrapper> GetAllTestsToRelinquish()
		{
			var setsForRelinquish = new List<TestPanel.ClashTestDataWrapper>();
			foreach (var test in ClashTests)
			{
				if (ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(test))
				{
					setsForRelinquish.Add(test);
				}
			}

			return setsForRelinquish;
		}

		/// <summary>
		/// Commits each test in order and sets Progress to the fraction done before each commit:
		/// with 4 tests it goes 0, 0.25, 0.5, 0.75, then 1 after the loop. Failures are logged and
		/// do not stop the loop, and an empty list gives 0 then 1.
		/// </summary>
		public async Task RelinquishClashTests(List<TestPanel.ClashTestDataWrapper> setsForRelinquish, 
			RefNullable<float> Progress, 
			CancellationToken token)
		{
			Progress.Value = 0f;
			for (int i = 0; i < setsForRelinquish.Count; i++)
			{
				var clashTest = setsForRelinquish[i];
				Progress.Value = (float)i/ (float)setsForRelinquish.Count;
				var resultInfo = await api.CommitTestAsync(token, clashTest.Data);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't relinquish test. Error: " + resultInfo);
				}
			}
			Progress.Value = 1;
		}

		/// <summary>
		/// Commits the tests one after another; results[i] belongs to tests[i], and a failure is
		/// logged while the remaining tests are still committed.
		/// </summary>
		private async Task<ResultInfo[]> RelinquisClashTestsAsync(List<TestPanel.ClashTestDataWrapper> tests, CancellationToken token)
		{
			var results = new ResultInfo[tests.Count];
			for (int i = 0; i < tests.Count; i++)
			{
				results[i] = await api.CommitTestAsync(token, tests[i].Data);
				if (!results[i].IsOk)
				{
					Debug.LogError($"Can't relinquish test {tests[i].Name}. Reason: {results[i]}");
				}
			}
			return results;
		}

		/// <summary>
		/// Locks the open test unless it is already locked or local. The callback runs on every
		/// path, including the early exits and after a failed lock.
		/// </summary>
		public void RequestLockCurrentTest(Action callback)
		{
			var clashTest = api.CurrentTest;
			if (clashTest == null)
			{
				Debug.LogError("No open test");
				callback?.Invoke();
				return;
			}

			if (clashTest.IsLocked || clashTest.IsLocal)
			{
				Debug.LogError("Clash test already locked");
				callback?.Invoke();
				return;
			}

			Statistics.AddStat(vim.StatActionType.ClashTestCheckoutWindowOpened);
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Lock current test",
				async token =>
				{
					var resultInfo = await api.LockTestsAsync(token, new List<ClashesAPI.IClashesTest>(1) {clashTest});
					if (!resultInfo.IsOk)
					{
						Debug.LogError("Can't lock test. Error: " + resultInfo);
						MessageBoxPopup.Instance.ShowError(string.Format(UserText.ClashDetection_CantCheckoutTest, clashTest.Name, resultInfo.UserInfo));
					}

					callback?.Invoke();
				});
		}

		/// <summary>
		/// Relinquishes by closing the open test, committing it, then loading it again so it is
		/// current once more. The early exits return without invoking the callback.
		/// </summary>
		public void RequestRelinquishCurrentTest(Action callback)
		{
			var clashTest = api.CurrentTest;
			if (clashTest == null)
			{
				Debug.LogError("No open test");
				return;
			}

			if (!clashTest.IsLocked && !clashTest.IsLocal)
			{
				Debug.LogError("Clash test not locked");
				return;
			}

			Statistics.AddStat(StatActionType.ClashTestsRelinquishedByUser, "OnQuit", "false");
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Relinqusih current test with reopen",
				async token =>
				{
					// The test is closed before CommitTestAsync and reloaded afterwards; the
					// clashTest reference captured above keeps it reachable across the close.
					api.CloseTest();
					var resultInfo = await api.CommitTestAsync(token, clashTest);
					if (!resultInfo.IsOk)
					{
						Debug.LogError("Can't relinquish test. Error: " + resultInfo);
						MessageBoxPopup.Instance.ShowError(string.Format(UserText.ClashDetection_CantRelinquishTest, clashTest.Name, resultInfo.UserInfo));
					}

					// A cancel after the commit skips the reload and the callback, which leaves no
					// test open.
					if (token.IsCancellationRequested)
					{
						Debug.LogError("Canceled by user");
						return;
					}
					resultInfo = await api.LoadTestAsync(token, clashTest);
					if (!resultInfo.IsOk)
					{
						Debug.LogError("Can't reopen clash test. Error: " + resultInfo);
					}

					callback?.Invoke();
				});
		}

		/// <summary>
		/// Same close, unlock and reload sequence as RequestRelinquishCurrentTest, but through
		/// ForceUnLockTestsAsync. The callback gets the force-unlock result even when the reload
		/// fails, and a CantInteractWithComponent result when no locked or local test is open. A
		/// missing API returns without a callback.
		/// </summary>
		public void RequestForceRelinquishCurrentTest(Action<ResultInfo> callback)
		{
			if (api == null)
			{
				return;
			}
			var clashTest = api.CurrentTest;
			if (clashTest == null)
			{
				Debug.LogError("No open test");
				callback?.Invoke(new ResultInfo(Result.CantInteractWithComponent));
				return;
			}

			if (!clashTest.IsLocked && !clashTest.IsLocal)
			{
				Debug.LogError("Clash test not locked");
				callback?.Invoke(new ResultInfo(Result.CantInteractWithComponent));
				return;
			}

			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Relinqusih current test with reopen",
				async token =>
				{
					api.CloseTest();
					var forceRelinquishResult = await api.ForceUnLockTestsAsync(token, new List<ClashesAPI.IClashesTest>(1) { clashTest });
					if (!forceRelinquishResult.IsOk)
					{
						Debug.LogError("Can't force relinquish test. Error: " + forceRelinquishResult);
					}

					if (token.IsCancellationRequested)
					{
						Debug.LogError("Canceled by user");
						callback?.Invoke(forceRelinquishResult);
						return;
					}
					var result = await api.LoadTestAsync(token, clashTest);
					if (!result.IsOk)
					{
						Debug.LogError("Can't reopen clash test. Error: " + result);
					}

					callback?.Invoke(forceRelinquishResult);
				});
		}

				
		/// <summary>
		/// Does nothing, and never calls the callback, when the API is missing or not opened.
		/// </summary>
		public void ForceRelinquishClashTests(List<ClashesAPI.IClashesTest> clashTests, Action<ResultInfo> callback)
		{
			if (IsAPIExistAndOpened())
			{
				WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Relinquish tests", 
					(CancellationToken token) => ForceUnlockClashTestsAsync(token, clashTests, callback));
			}
		}

		/// <summary>
		/// Force-unlocks all tests in one call and passes the raw result to the callback on success
		/// and on failure.
		/// </summary>
		private async Task ForceUnlockClashTestsAsync(CancellationToken token, List<ClashesAPI.IClashesTest> clashTests, Action<ResultInfo> callback)
		{
			var res = await api.ForceUnLockTestsAsync(token, clashTests);
			if (!res.IsOk)
			{
				Debug.LogError("Can't force relinquish tests. Error: " + res);
			}

			callback?.Invoke(res);
		}

		/// <summary>
		/// Loaded is true only when TryToLoadClashTestAsync opened the test itself, which tells the
		/// caller to close it again afterwards.
		/// </summary>
		public struct LoadClashResult
		{
			public bool Loaded;
			public bool IsOk;
			public ResultInfo Result;
			public string ErrorCaption;
		}

		/// <summary>
		/// Loading is skipped when the test is already current, compared by reference. On failure
		/// Loaded stays false, so a caller does not close a test this call never opened.
		/// </summary>
		public async Task<LoadClashResult> TryToLoadClashTestAsync(ClashesAPI.IClashesTest test, CancellationToken token)
		{
			bool loadTest = false;
			if (api.CurrentTest != test)
			{
				loadTest = true;
				
				var loadResult = await api.LoadTestAsync(token, test);
				if (!loadResult.IsOk)
				{
					return new LoadClashResult()
					{
						IsOk = false,
						ErrorCaption = $"Can't load test {test.Name}. Error: {loadResult}",
						Result = loadResult,
					};
				}
			}

			return new LoadClashResult()
			{
				IsOk = true,
				Loaded = loadTest,
				Result = new ResultInfo(Result.OK)
			};
		}

		
		/// <summary>
		/// Records the statistic and queues ArchiveTestsAsync; the archive result is discarded
		/// here, so failures appear only in the log.
		/// </summary>
		public async void ArchiveTests(List<TestPanel.ClashTestDataWrapper> tests)
		{
			if (IsAPIExistAndOpened())
			{
				Statistics.AddStat(StatActionType.ClashTestDeleted);
				await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Archive tests",
					token => ArchiveTestsAsync(tests, token));				
			}
		}

		/// <summary>
		/// Locks the tests that are neither local nor already locked, then removes each one. A lock
		/// failure aborts before any removal, and a failed removal is logged and skipped.
		/// Cancellation is checked after each removal, so the test in progress when cancel is
		/// requested is still tried. Only the removed wrappers are dropped from the lists, and OK
		/// is returned once locking has succeeded.
		/// </summary>
		private async Task<ResultInfo> ArchiveTestsAsync(List<TestPanel.ClashTestDataWrapper> tests, CancellationToken token)
		{
			var notCheckedOutTestsList = tests.Select(c => c.Data).Where(c => !c.IsLocal && !c.IsLocked);
			var notCheckedOutTests = notCheckedOutTestsList.ToList();
			var resultInfo = await api.LockTestsAsync(token, notCheckedOutTests);
			if(!resultInfo.IsOk)
			{
				Debug.LogError("Can't lock tests. Error: " + resultInfo);
				return resultInfo;
			}

			var removedClashTests = new List<TestPanel.ClashTestDataWrapper>();
			foreach (var test in tests) 
			{
				resultInfo = await api.RemoveTestAsync(token, test.Data);
				if(!resultInfo.IsOk)
				{
					Debug.LogError($"Can't archive clash test: {test.Name}. Error: { resultInfo}");
				}
				else
				{
					removedClashTests.Add(test);
				}
				if (token.IsCancellationRequested)
					break;
			}

			if (removedClashTests.Count > 0)
			{
				ClashTestsRemovedHandler(removedClashTests);
			}
			
			return new ResultInfo(Result.OK);
		}
		
		/// <summary>
		/// Queues RevertRevisionAsync and passes its result, Cancel included, to the callback.
		/// </summary>
		public async void RevertRevision(TestPanel.ClashTestDataWrapper clashTest, RevisionData revision, Action<ResultInfo> callback)
		{
			var result = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Revert revision",
				token => RevertRevisionAsync(token, clashTest, revision));
			
			callback?.Invoke(result);
		}

		/// <summary>
		/// Locks the live test if needed, then restores the chosen revision into it. Listeners get
		/// Other only when the restore succeeds.
		/// </summary>
		private async Task<ResultInfo> RevertRevisionAsync(CancellationToken token, TestPanel.ClashTestDataWrapper clashTest, RevisionData revision)
		{
			var resultInfo = new ResultInfo(Result.OK);
			if (!clashTest.Data.IsLocked)
			{
				resultInfo = await api.LockTestsAsync(token, new List<ClashesAPI.IClashesTest>(1) { clashTest.Data });
			}
			
			if (!resultInfo.IsOk)
			{
				Debug.LogError($"Can't checkout test. Error: {resultInfo}");
				return resultInfo;
			}
			if (token.IsCancellationRequested)
			{		
				Debug.LogError("Canceled by user");
				return new ResultInfo(Result.Cancel);
			}
			resultInfo = await api.RestoreTestsAsync(token, new List<ClashesAPI.IClashesTest>(1) { revision.Revision });
			if (!resultInfo.IsOk)
			{
				Debug.LogError("Can't restore test. Error : " + resultInfo);
			}
			else
			{			
				NotifyListenersOfClashTestChange(clashTest, eClashTestChangedField.Other, eChangeFieldSource.Local);
			}

			return resultInfo;
		}

		/// <summary>
		/// Clears the local changes of every test before notifying any listener, and notifies all
		/// of them even when some clears failed. Returns OK only when every clear succeeded; an
		/// empty list returns OK.
		/// </summary>
		public ResultInfo DiscardLocalChanges(List<TestPanel.ClashTestDataWrapper> clashTests)
		{
			// NotEnoughRights is returned only when the API object is missing; this check does not
			// need the project to be open.
			if (api == null)
			{
				return new ResultInfo(Result.NotEnoughRights);
			}
			bool isAnyError = false;
			foreach (var clashTest in clashTests)
			{
				var result = api.ClearTestLocalChanges(clashTest.Data);
				if (!result.IsOk)
				{
					Debug.LogError("Can't discard local changed for " + clashTest.Name + ". Error: " + result);
					isAnyError = true;
				}
			}

			foreach (var clashTest in clashTests)
			{
				NotifyListenersOfClashTestChange(clashTest, eClashTestChangedField.Other, eChangeFieldSource.Local);
			}
			
			if (!isAnyError)
			{
				return new ResultInfo(Result.OK);
			}
			else
			{
				return new ResultInfo(Result.CantInteractWithComponent, "Can't discard local changes");
			}
		}

		/// <summary>
		/// Queues the discard. The callback always runs, even when no test is open.
		/// </summary>
		public void RequestDiscardLocalChangesInCurrentTest(Action callback)
		{
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Discard local changes for the current test", (CancellationToken token) =>
			{
				return DiscardLocalChangesInCurrentTestAsync(token, callback);
			});
		}

		private async Task DiscardLocalChangesInCurrentTestAsync(CancellationToken token, Action callback)
		{
			var currentClashTest = api.CurrentTest;
			if (currentClashTest == null)
			{
				Debug.LogError("There is no opened clash test");
				callback?.Invoke();
				return;
			}

			// The test is closed first, its local changes are cleared while it is not open, and
			// then it is loaded again; a failed clear is logged and the reload still happens.
			api.CloseTest();
			var result = api.ClearTestLocalChanges(currentClashTest);
			if (!result.IsOk)
			{
				Debug.LogError($"Can't clear test local changes for test {currentClashTest.Name}. Error: {result}");
			}

			result = await api.LoadTestAsync(token, currentClashTest);
			if (!result.IsOk)
			{
				Debug.LogError($"Can't load clash test {currentClashTest.Name}.Error:{result}");
			}
			
			callback?.Invoke();
		}

		/// <summary>
		/// The group is removed from the API result first, and only on success is its wrapper
		/// released and taken out of ClashesDict and the top-level Clashes list. Its children's
		/// entries in ClashesDict are not touched here.
		/// </summary>
		public void RemoveClashGroup(ResultsPanel.ClashDetectionGroupDataWrapper group)
		{
			if (IsAPIExistAndOpened())
			{
				var result = api.CurrentResult.RemoveGroup(group.ClashGroupData);
				if (!result.IsOk)
				{
					Debug.LogError("Group won't be removed. Error: " + result);
					return;
				}
				group.Release();
				ClashesDict.Remove(group.GUID);
				Clashes.Remove(group);
			}
			else
			{
				Debug.LogError("Can't remove group");
			}
				
		}

		/// <summary>
		/// Only marks the open test as changed; the FlushChanges call itself waits for
		/// TryToFlushChangesOfCurrentTest.
		/// </summary>
		public void CurrentTest_FlushChanges()
		{
			needToFlushCurrentTestChanges = true;
		}

		/// <summary>
		/// Order matters: pending changes are flushed while the test is still current, then the
		/// result wrappers are recycled, then the API test is closed.
		/// </summary>
		public void CloseCurrentClashTest()
		{
			if (IsAPIExistAndOpened())
			{
				if (api.CurrentTest != null)
				{
					TryToFlushChangesOfCurrentTest();
					ClearClashResultData();
					api.CloseTest();
				}
			}
		}
		
		/// <summary>
		/// Like CloseCurrentClashTest, but keeps Clashes and ClashesDict, so the result tree
		/// outlives the closed API test.
		/// </summary>
		public void CloseCurrentClashTestWithoutClearing()
		{
			if (IsAPIExistAndOpened())
			{
				if (api.CurrentTest != null)
				{
					TryToFlushChangesOfCurrentTest();
					api.CloseTest();
				}
			}
		}

		/// <summary>
		/// Recycles each top-level wrapper in Clashes; child clashes are reached only through their
		/// groups, and ClashesDict is emptied without recycling anything.
		/// </summary>
		public void ClearClashResultData()
		{
			ClashesDict.Clear();
			Clashes.ForEach(c => c.Recycle());
			Clashes.Clear();
		}

		/// <summary>
		/// Flushes only when a flush was requested, a test is open, and that test is local or
		/// locked by this user from this device. The flag is cleared only when the flush runs, so a
		/// request made on a test the user cannot edit stays pending.
		/// </summary>
		public void TryToFlushChangesOfCurrentTest()
		{
			if(api == null)
			{
				return;
			}

			bool isCurrentTest = api.CurrentTest != null;
			if (needToFlushCurrentTestChanges && isCurrentTest)
			{
				var clashTest = GetClashTest(api.CurrentTest.GUID);
				if (ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest))
				{
					needToFlushCurrentTestChanges = false;
					FlushCurrentTestChanges();
				}
			}
		}

		/// <summary>
		/// Writes the open result's pending edits through the API; failures are only logged.
		/// </summary>
		private void FlushCurrentTestChanges()
		{
			if (IsAPIExistAndOpened())
			{
				var result = api.CurrentTest.Revision.Result.FlushChanges();
				if (!result.IsOk)
				{
					Debug.LogError($"Can't flush changes. Error: {result}");
				}
			}
		}

		/// <summary>
		/// Loads the test if needed and then rebuilds the result tree from scratch. The callback
		/// runs even when the API is missing or the load failed and nothing was built.
		/// </summary>
		public async void RequestGetClashTestResults(TestPanel.ClashTestDataWrapper clashTest, Action callback)
		{
			if (IsAPIExistAndOpened())
			{
				if (await TryLoadClashTest(clashTest))
				{
					ClearClashResultData();
					BuildClashTestResultData();
				}
			}
			callback?.Invoke();
		}

		/// <summary>
		/// Returns true without reloading if this test is already current, compared by GUID.
		/// Otherwise the current test is flushed, cleared and closed before the new load, so a
		/// failed load leaves no test open.
		/// </summary>
		private async Task<bool> TryLoadClashTest(TestPanel.ClashTestDataWrapper clashTest)
		{
			if (api.CurrentTest != null)
			{
				if (api.CurrentTest.GUID.Equals(clashTest.GUID))
				{
					return true;
				}
			}

			CloseCurrentClashTest();
			var result = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
				"Load clash test",
				token => api.LoadTestAsync(token, clashTest.Data));
			if (result.IsOk)
			{
				return true;
			}
			
			Debug.LogError("Can't load clash test. Reason : " + result);
			return false;
		}

		/// <summary>
		/// Groups are wrapped first so the clashes handled next can find their parent in
		/// ClashesDict by GroupGUID. A clash with an empty GroupGUID, or whose group is missing,
		/// becomes a top-level row; otherwise it is attached only as a child. For example group G1
		/// with clashes C1 in G1 and C2 ungrouped gives Clashes = [G1, C2], with C1 under G1.
		/// </summary>
		private void BuildClashTestResultData()
		{
			ClashesDict.Clear();
			foreach (var apiGroup in api.CurrentResult.Groups)
			{
				var spawnedGroup = new ResultsPanel.ClashDetectionGroupDataWrapper();
				spawnedGroup.SetClashGroup(apiGroup, ResultsPanel.ResultPanelController.Context);
				ClashesDict[spawnedGroup.GUID] = spawnedGroup;
				Clashes.Add(spawnedGroup);
			}

			foreach (var apiClash in api.CurrentResult.Clashes)
			{
				var spawnedClash = SpawnClashData(apiClash);
				bool needToAddToList = true;
				ClashesDict[spawnedClash.GUID] = spawnedClash;
				if (!apiClash.GroupGUID.Equals(Guid.Empty))
				{
					needToAddToList = false;
					// If the GUID belongs to a wrapper that is not a group, the clash is neither
					// attached nor listed.
					if (ClashesDict.TryGetValue(apiClash.GroupGUID, out var group))
					{
						if (group is ResultsPanel.ClashDetectionGroupDataWrapper clashGroup)
						{
							spawnedClash.SetParent(clashGroup);
							// Children are attached with false, and each group's
							// ChildrenChangedHandler is called once, after every clash has been
							// placed.
							clashGroup.AddChild(spawnedClash, false);
						}
					}
					else
					{
						needToAddToList = true;
						Debug.LogError("Can't find group for subClash");
					}
				}

				if (needToAddToList)
				{
					Clashes.Add(spawnedClash);
				}
			}

			foreach (var clash in Clashes)
			{
				if (clash.IsGroup)
				{
					if (clash is ResultsPanel.ClashDetectionGroupDataWrapper group)
					{
						group.ChildrenChangedHandler();
					}
				}
			}
		}

		public delegate void GetHistoryHandler(HistoryDataContainer container);
		/// <summary>
		/// One page of history: ListOfRevisions is filtered to the requested tests, LastTimeStamp
		/// is the cursor for the next page and ShowLoadMore drives paging.
		/// </summary>
		public struct HistoryDataContainer
		{
			public ResultInfo ResultInfo;
			public List<RevisionData> ListOfRevisions;
			public bool ShowLoadMore;
			public string LastTimeStamp;
		}

		/// <summary>
		/// Queues GetHistoryTestAsync and hands the container to the callback; stampSync goes to
		/// the API unchanged, and a previous page's LastTimeStamp can be passed back here.
		/// </summary>
		public async void RequestGetHistoryTests(List<TestPanel.ClashTestDataWrapper> clashTests, string stampSync, GetHistoryHandler callback)
		{
			var result = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Get clash test revision",
				token => GetHistoryTestAsync(token, clashTests, stampSync));

			callback?.Invoke(result);
		}

		/// <summary>
		/// Items are filtered to the requested test GUIDs, but LastTimeStamp comes from the last
		/// unfiltered item, so paging moves past entries that were filtered out.
		/// </summary>
		public async Task<HistoryDataContainer> GetHistoryTestAsync(CancellationToken token, List<TestPanel.ClashTestDataWrapper> clashTests, string stampSync)
		{
			var tests = clashTests.Select(c => c.Data).ToList();
			var historyTestsResult = await api.GetHistoryTestsAsync(token, tests, stampSync);
			var resultContainer = new HistoryDataContainer() {ResultInfo = historyTestsResult.resInfo};
			if (historyTestsResult.resInfo.IsOk)
			{
				var listOfRevisions = new List<RevisionData>();
				foreach (var item in historyTestsResult.Items)
				{
					if (clashTests.FindIndex(c => c.GUID.Equals(item.Test.GUID)) != -1)
					{
						var revisionData = new RevisionData(item.Test, item.StampSync);
						listOfRevisions.Add(revisionData);
					}
				}
				resultContainer.ListOfRevisions = listOfRevisions;

				if (historyTestsResult.Items != null && historyTestsResult.Items.Count > 0)
				{
					resultContainer.LastTimeStamp = historyTestsResult.Items[historyTestsResult.Items.Count - 1].StampSync;
				}
				else
				{
					resultContainer.LastTimeStamp = null;
				}
				// More pages exist while the pages seen so far cover fewer items than total: page
				// 0, limit 20, total 45 gives 20 < 45, true; page 2 gives 60 < 45, false.
				resultContainer.ShowLoadMore = (historyTestsResult.page + 1) * historyTestsResult.limit < historyTestsResult.total;
				
				return resultContainer;
			}
			Debug.LogError("Can't get revision. Error: " + historyTestsResult.resInfo);
			// On failure ListOfRevisions is left null and ShowLoadMore is set to true.
			resultContainer.ShowLoadMore = true;
			return resultContainer;
		}

		/// <summary>
		/// Variant that takes only a revision: it does nothing when the API is unavailable and
		/// reports its outcome only through a message box and the log.
		/// </summary>
		public void RevertRevision(RevisionData revision)
		{
			if (IsAPIExistAndOpened())
			{
				WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Revert revision",
					(CancellationToken token) => RevertRevisionAsync(token, revision));
			}
		}

		/// <summary>
		/// Locks and restores the revision object itself rather than a live wrapper. Listeners are
		/// notified through the revision's TestGUID, which does nothing if that test has no
		/// wrapper.
		/// </summary>
		private async Task RevertRevisionAsync(CancellationToken token, RevisionData revision)
		{
			var result = new ResultInfo(Result.OK);

			List<ClashesAPI.IClashesTest> revisionAsList = new List<ClashesAPI.IClashesTest>(1) { revision.Revision };
			if (!revision.Revision.IsLocked)
			{
				result = await api.LockTestsAsync(token, revisionAsList);
			}
			
			if (!result.IsOk)
			{
				Debug.LogError($"Can't checkout test. Error: {result}");
				return;
			}

			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				return;
			}
			
			result = await api.RestoreTestsAsync(token, revisionAsList);
			
			if (!result.IsOk)
			{
				Debug.LogError("Can't restore test. Error : " + result);
			}
			else
			{			
				NotifyListenersOfClashTestChange(revision.TestGUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				MessageBoxPopup.Instance.ShowInformation(string.Format(UserText.ClashTestRevision_AfterRevisionMessage, revision.Number));
			}
		}

		/// <summary>
		/// Outcome of RevertRevisionsAsync; ToString reports the archive error first, then the
		/// revert error, else OK.
		/// </summary>
		public struct RevertRevisionsData
		{
			public ResultInfo ArchiveResult;
			public ResultInfo RevertResult;

			public override string ToString()
			{
				if (!this.ArchiveResult.IsOk)
				{
					return this.ArchiveResult.ToString();
				}

				if (!this.RevertResult.IsOk)
				{
					return this.RevertResult.ToString();
				}

				return ResultInfo.Ok.ToString();
			}
		}
		
		/// <summary>
		/// Archives testsToArchive, locks the revisions not yet checked out, restores them all in
		/// one call, commits the restored tests whose revision is marked removed, and notifies
		/// listeners. Reverting goes on even when archiving failed; that outcome appears only in
		/// ArchiveResult.
		/// </summary>
		public async Task<RevertRevisionsData> RevertRevisionsAsync(CancellationToken token,
			List<RevisionData> revisions, List<TestPanel.ClashTestDataWrapper> testsToArchive)
		{
			RevertRevisionsData result = new RevertRevisionsData();
			
			result.ArchiveResult = await ArchiveTestsAsync(testsToArchive, token);

			if(token.IsCancellationRequested)
			{
				result.RevertResult = new ResultInfo(Result.Cancel);
				return result;
			}
	
			List<ClashesAPI.IClashesTest> listOfRevisions = revisions.Select(c => c.Revision).ToList();
			List<ClashesAPI.IClashesTest> notCheckedOutTestsList = listOfRevisions.FindAll(c => !c.IsLocked && !c.IsLocal);
			
			result.RevertResult = new ResultInfo(Result.OK);
			if (notCheckedOutTestsList.Count > 0)
			{
				var resultInfo = await api.LockTestsAsync(token, notCheckedOutTestsList);

				if (!resultInfo.IsOk)
				{
					Debug.LogError($"Can't checkout test. Error: {resultInfo}");
					result.RevertResult = resultInfo;
					return result;
				}
			}

			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				result.RevertResult = new ResultInfo(Result.Cancel);
				return result;
			}

			var revertResult = await api.RestoreTestsAsync(token, listOfRevisions);
			if (!revertResult.IsOk)
			{
				Debug.LogError("Can't restore test. Error : " + revertResult);
				result.RevertResult = revertResult;
			}
			else
			{
				// Restored revisions marked removed are committed at once through their wrappers;
				// those without a wrapper in guidToClashTestDict are skipped.
				foreach (var clashesTest in listOfRevisions)
				{
					if (clashesTest.Revision.IsRemoved)
					{
						if (guidToClashTestDict.TryGetValue(clashesTest.GUID, out var clashTest))
						{
							var resultInfo = await api.CommitTestAsync(token, clashTest.Data);
							if (!resultInfo.IsOk)
							{
								Debug.LogError($"Can't commit test. Error: {resultInfo}");
							}
						}
					}
				}
				foreach (var clashesTest in listOfRevisions)
				{
					NotifyListenersOfClashTestChange(clashesTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
			}

			return result;
		}

		/// <summary>
		/// Queues GetArchivedTestsAsync; the callback gets null on API failure and a list, possibly
		/// empty, otherwise.
		/// </summary>
		public void RequestGetArchivedTests(Action<List<ArchivedTestsScreen.ArchivedTestData>> callback)
		{
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Getting removed clash tests",
				(CancellationToken token) => GetArchivedTestsAsync(token, callback));
		}

		private async Task GetArchivedTestsAsync(CancellationToken token, Action<List<ArchivedTestsScreen.ArchivedTestData>> callback)
		{
			var removedTestsResult = await api.GetRemovedTestsAsync(token);
			if (removedTestsResult.resInfo.IsOk)
			{
				List<ArchivedTestsScreen.ArchivedTestData> removedTests = new List<ArchivedTestsScreen.ArchivedTestData>();
				foreach (var item in removedTestsResult.Items)
				{
					removedTests.Add(new ArchivedTestsScreen.ArchivedTestData(item));
				}
				callback?.Invoke(removedTests);
			}
			else
			{
				Debug.LogError("Can't get archived tests. Error: " + removedTestsResult.resInfo);
				callback?.Invoke(null);
			}
		}
		
		/// <summary>
		/// Restores archived tests only when the user has Admin rights on every one of them. A
		/// result that is not OK, Cancel included, is shown in an error box, and the final result
		/// always goes to the callback.
		/// </summary>
		public void RequestRestoreArchivedTests(List<ClashesAPI.IClashesTest> tests, Action<ResultInfo> callback)
		{
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Restoring tests",
				(CancellationToken token) => RestoreArchivedTestsAsync(token, tests, callback));
		}

		private async Task RestoreArchivedTestsAsync(CancellationToken token, List<ClashesAPI.IClashesTest> tests, Action<ResultInfo> callback)
		{
			var resultInfo = ResultInfo.Ok;
			foreach (var test in tests)
			{
				// The first test without Admin rights ends the check and blocks the whole batch.
				if (api.GetRights(test) != ClashesAPI.RightsEnum.Admin)
				{
					resultInfo = new ResultInfo(Result.NotEnoughRights);
					break;
				}
			}

			if (!resultInfo.IsOk)
			{
				Debug.LogError("User hasn't admin rights");
			}

			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				resultInfo = new ResultInfo(Result.Cancel);
			}
			else if (resultInfo.IsOk)
			{
				// This loop runs only when the rights check passed, and each
				// UnRemoveTestAsync overwrites resultInfo.
				foreach (var test in tests)
				{
					resultInfo = await api.UnRemoveTestAsync(token, test);
					if (!resultInfo.IsOk)
					{
						Debug.LogError($"Can't restore test. Error: {resultInfo}");
						break;
					}
					
					if (token.IsCancellationRequested)
					{
						Debug.LogError("Canceled by user");
						resultInfo = new ResultInfo(Result.Cancel);
						break;
					}
				}
			}

			if (!resultInfo.IsOk)
			{
				MessageBoxPopup.Instance.ShowError(resultInfo.ToString());
			}
			callback?.Invoke(resultInfo);
		}

		/// <summary>
		/// Opens a save dialog offering the native and Excel formats. The default name is the
		/// single test's name, or the project title plus a suffix, with invalid file-name
		/// characters replaced. The ending of the chosen path picks the exporter.
		/// </summary>
		public void ExportClashTests(List<TestPanel.ClashTestDataWrapper> clashTests)
		{
			var options = new List<NativeDialogs.ExtensionFilter>
			{
				new NativeDialogs.ExtensionFilter(clashTestFileExtension, "Evvirel Clashes"),
				new NativeDialogs.ExtensionFilter(clashExcelFileExtension, "Microsoft Excel"),
			};
			var fileNameFilter = NativeDialogs.MakeExtensionFilterString(options);

			string defaultFileName = aux.ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(
				clashTests.Count == 1
					? clashTests[0].Name
					: LoadedProject.Instance.Title + " clash tests");

			NativeDialogs.ShowSaveFileDialog((confirm, path) =>
			{
				if (confirm)
				{
					Statistics.AddStat(StatActionType.ClashTestExported);
					if (path.EndsWith(clashExcelFileExtension))
					{
						ProgressScreen.OperationName = UserText.ExportingClashesToExcel;
						ProgressScreen.Information = null;
						// ProgressScreen pulls progress values from the local iterator below.
						ProgressScreen.Run(ExportClashesToExcelCoroutine(), null, null);
						
						// Starts the async Excel export on the first step and then yields its
						// progress value, copying the current message into the progress screen,
						// until the task has completed.
						IEnumerable<float> ExportClashesToExcelCoroutine()
						{
							ProgressWithMessage progress = new ProgressWithMessage(1.0f);
							var task = ExportClashesToExcel(clashTests, path, progress);
							while (!task.IsCompleted)
							{
								ProgressScreen.Information = progress.Message;
								yield return progress.Value;
							}
						}
					}
					else
					{
						// Native export of all selected tests in one call; failures are only
						// logged.
						var result = api.Export(path, clashTests.ConvertAll<ClashesAPI.IClashesTest>(c => c.Data));
						if (!result.IsOk)
						{
							Debug.LogError($"Can't export clash tests. Error: {result}");
						}
					}
				}
				}, defaultFileName, fileNameFilter);
		}
		
		/// <summary>
		/// SimpleProgress plus a text message, read by the export iterator while the task runs.
		/// </summary>
		private class ProgressWithMessage : SimpleProgress
		{
			public ProgressWithMessage(float coeff) : base(coeff)
			{
			}
			
			public string Message { get; set; }
		}
		
		/// <summary>
		/// Serializes the tests, gathers groups and clashes test by test, and hands everything to
		/// the viewer's Excel exporter, finishing when its callback fires. Each test is loaded and
		/// closed in turn unless exactly one test is exported and it is already open with a result.
		/// Each step adds 0.8 / count / 2: with 4 tests that is 0.1, so two steps per test reach
		/// 0.8 before writing, and 1 once the file is written.
		/// </summary>
		private static async Task ExportClashesToExcel(List<TestPanel.ClashTestDataWrapper> clashTests, string path, ProgressWithMessage progress)
		{
			var tests = clashTests.ConvertAll<SClashesTestWrapper>(c => c.GetSerializable());
			var groups = new List<SGroupWrapper>();
			var clashWrappers = new List<SClashWrapper>();
			// A default token, so the per-test loads in this method cannot be cancelled.
			CancellationToken ct = default;
			bool loadTests = api.CurrentResult == null || clashTests.Count != 1 || api.CurrentTest?.GUID != clashTests[0].GUID;
			float currentProgress = 0;
			float testProgress = 0.8f / clashTests.Count / 2;
			foreach (var test in clashTests)
			{
				progress.Message = string.Format(UserText.ProcessingClashTest, test.Name);
				if (loadTests)
				{
					await api.LoadTestAsync(ct, test.Data);
					progress.Report(currentProgress += testProgress);
				}
				
				await LoadDataFromTest(test, groups, clashWrappers);
				
				if (loadTests)
				{
					api.CloseTest();
				}
				
				// When tests are not loaded only this step runs, so progress reaches 0.4 rather
				// than 0.8 before writing.
				progress.Report(currentProgress += testProgress);
			}

			// Turns the exporter's callback into an awaitable task; the callback's resInfo is not
			// inspected, and the file's location is shown either way.
			TaskCompletionSource<float> tcs = new TaskCompletionSource<float>();
			
			progress.Message = UserText.WritingDataToFile;
			
			DorviLin.ViewerMaster.Instance
				.RequestExportClashesToExcel(vim.Marker.api.CurrentProjectReference(), 
					LoadedProject.Instance.Title, tests, groups, clashWrappers, path, (resInfo) =>
				{
					tcs.SetResult(1);
					TypeHelper.TryShowPathInExplorer(path);
				});
			
			await tcs.Task;
			progress.Report(1);
		}

		/// <summary>
		/// Appends the open test's groups and clashes to the shared lists. Groups linked to a
		/// loaded issue take its deadline, stamp, assignee, priority, status and id. Clashes are
		/// serialized, then their authoring tool ids are filled by one batched attribute query per
		/// side instead of one query per entity.
		/// </summary>
		private static async Task LoadDataFromTest(TestPanel.ClashTestDataWrapper test,
			List<SGroupWrapper> groups, List<SClashWrapper> clashWrappers)
		{
			if (api.CurrentResult?.Groups != null)
			{
				foreach (var apiGroup in api.CurrentResult?.Groups)
				{
					var group = ((ClashesAPI.Group)apiGroup).GetSerializable();
					group.TestName = test.Name;
					if(apiGroup.IssueGUID != Guid.Empty)
					{
						var issue = vim.Marker.api.GetLoaded(apiGroup.IssueGUID);
						if(issue != null)
						{
							group.Deadline = ClashDetectionDataHelper.DateTimeToString(issue.Deadline);
							group.Stamp = ClashDetectionDataHelper.GetStampNameForExport(issue.StampAbbr);
							group.Assignee = ClashDetectionDataHelper.GetUserNameForExport(issue.Assigned);
							group.Priority = (int)issue.Priority;
							group.IssueStatus = (int)issue.Status;
							group.IssueId = (long)issue.Id;
						}
					}
					groups.Add(group);
				}
			}		
			using (new LogStopwatch("Retrieve clashes"))
			{
				var localClashes = new List<SClashWrapper>();
				var clashedApiClashes = api.CurrentResult?.Clashes?.ToList();
				if (clashedApiClashes != null)
				{
					var attributes = new List<AttribBase>
					{
						EntityAttributes.EvvirelAuthoringToolIdAttrib
					};
					var count = clashedApiClashes.Count();
					// Maps each side-A entity to every clash that references it, so one query
					// result can fill several clashes; an entity shared by two clashes appears
					// twice in the id list but only once as a key.
					var relWrapper_EntityA = new Dictionary<EntityID, List<SClashWrapper>>(count);
					var relWrapper_EntityB = new Dictionary<EntityID, List<SClashWrapper>>(count);
					var beids_EntityA = new List<EntityID>(count);
					var beids_EntityB = new List<EntityID>(count);
					foreach (var apiClash in clashedApiClashes)
					{
						SClashWrapper clash = ((ClashesAPI.Clash)apiClash).GetSerializable();
						localClashes.Add(clash);

						// false selects the side-A entities and true the side-B ones; their
						// results fill AuthoringToolId1 and AuthoringToolId2.
						var eids = apiClash.EntityIds(false);
						beids_EntityA.AddRange(eids);
						foreach (var eid in eids)
						{
							if (!relWrapper_EntityA.ContainsKey(eid))
								relWrapper_EntityA[eid] = new List<SClashWrapper>();
							relWrapper_EntityA[eid].Add(clash);
						}
						
						var eids2 = apiClash.EntityIds(true);
						beids_EntityB.AddRange(eids2);
						foreach (var eid in eids2)
						{
							if (!relWrapper_EntityB.ContainsKey(eid))
								relWrapper_EntityB[eid] = new List<SClashWrapper>();
							relWrapper_EntityB[eid].Add(clash);
						}
					}
					
					var treeModelResults = await ((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).GetQuickAttribValuesAsync(beids_EntityA, attributes);
					foreach (var item in treeModelResults.Items)
					{
						if(item.Props.Count > 0)
						{
							// The indexer relies on the query returning only entities from
							// beids_EntityA. An id already set on a clash is kept, and only the
							// first returned property value is used.
							foreach (var clash in relWrapper_EntityA[item.EntityID])
							{
								if(string.IsNullOrEmpty(clash.AuthoringToolId1))
								{
									string value = item.Props.First()?.Value?.ToString();
									clash.AuthoringToolId1 = value;
								}
							}
						}
					}
					var treeModelResults2 = await ((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).GetQuickAttribValuesAsync(beids_EntityB, attributes);
					foreach (var item in treeModelResults2.Items)
					{
						if(item.Props.Count > 0)
						{
							foreach (var clash in relWrapper_EntityB[item.EntityID])
							{
								if(string.IsNullOrEmpty(clash.AuthoringToolId2))
								{
									string value = item.Props.First()?.Value?.ToString();
									clash.AuthoringToolId2 = value;
								}
							}
						}
					}
				}
				
				// Sorting by ClashNumber happens per test before appending, so the shared list is
				// in number order within each test while tests stay in input order.
				localClashes.Sort((p, q) => p.ClashNumber.CompareTo(q.ClashNumber));
				clashWrappers.AddRange(localClashes);	
			}
		}
		
		/// <summary>
		/// Multi-select import. For each file the API imports its tests, and each test is made
		/// public and given null editors, then wrapped and announced through OnClashTestAdded. A
		/// file that fails to import is skipped, and a test whose public or editors update fails is
		/// imported but not wrapped here. The callback is not invoked when the dialog was
		/// cancelled.
		/// </summary>
		public void ImportClashTests(Action<List<TestPanel.ClashTestDataWrapper>> callback)
		{
			NativeDialogs.OpenSelectFileDialog(
				(bool success, string[] arrayOfFiles) =>
				{
					WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Importing clash tests", 
						token => WorkOp(token, success, arrayOfFiles));

					async Task WorkOp(CancellationToken token, bool confirm, string[] files)
					{
						if (confirm)
						{
							Statistics.AddStat(StatActionType.ClashTestImported);

							var testsStatsContainers = new List<TestPanel.ClashTestDataWrapper>();
							foreach (var file in files)
							{
								var resultInfo = api.Import(file, out var clashTests);
								if (!resultInfo.IsOk)
								{
									Debug.LogError("Can't import file " + file + ". Error: " + resultInfo);
									continue;
								}

								foreach (var clashTest in clashTests)
								{
									var t = await api.SetTestPublicAsync(token, clashTest, true);
									if (!t.IsOk) {
										Debug.LogError("Can't set public");
										continue;
									}

									var e = await api.SetTestEditorsAsync(token, clashTest, null);
									if (!e.IsOk) {
										Debug.LogError("Can't set editors");
										continue;
									}

									var newClashTestData = CreateClashTestWrapperAndAddToList(clashTest);
									if (newClashTestData != null)
									{
										testsStatsContainers.Add(newClashTestData);
										OnClashTestAdded?.Invoke(newClashTestData);
									}
								}
							}
							callback?.Invoke(testsStatsContainers);
						}				
					}
				}, importFilter, true);
		}

		/// <summary>
		/// Treats every test as visible when the API is unavailable; otherwise defers to
		/// api.IsVisible.
		/// </summary>
		public bool IsVisible(TestPanel.ClashTestDataWrapper test)
		{
			if (!IsAPIExistAndOpened())
			{
				return true;
			}
			
			return api.IsVisible(test.GUID);
		}

		/// <summary>
		/// Rebuilds the open test's statistics from the top-level rows. Each row adds its new count
		/// and counts once as a clashing or resolved group by its own state; a non-group row also
		/// counts as one clash, and each child counts as a clash. Example: a clashing group with
		/// IsNewCount 2 and 3 children, 2 clashing and 1 resolved, adds ClashesNew 2, GroupsNew 1,
		/// GroupsClashing 1, ClashesClashing 2, ClashesResolved 1.
		/// </summary>
		public ResultInfo RecalculateCurrentTestStats(IEnumerable<ResultsPanel.IClashData> highLevelClashes)
		{
			if (IsAPIExistAndOpened())
			{
				SClashesTestStat stat = new SClashesTestStat();
				foreach (var clash in highLevelClashes)
				{
					stat.ClashesNew += clash.IsNewCount;
					stat.GroupsNew += clash.IsNewCount > 0 ? 1 : 0;
					if (clash.ClashingState == ResultsPanel.eClashState.Clashing)
					{
						stat.GroupsClashing++;
					}
					else
					{
						stat.GroupsResolved++;
					}
					
					// Only rows without a target marker GUID can count toward GroupsReviewed, and
					// only with a Reviewed or Approved status.
					if (clash.TargetMarkerGUID == default)
					{
						if (clash.ReviewStatus == ResultsPanel.eReviewStatus.Reviewed ||
							clash.ReviewStatus == ResultsPanel.eReviewStatus.Approved)
						{
							stat.GroupsReviewed++;
						}
					}

					if (!clash.IsGroup)
					{
						if (clash.ClashingState == ResultsPanel.eClashState.Clashing)
						{
							stat.ClashesClashing++;
						}
						else
						{
							stat.ClashesResolved++;
						}
					}

					if (clash.Children != null)
					{
						foreach (var inclash in clash.Children)
						{
							if (inclash.ClashingState == ResultsPanel.eClashState.Clashing)
							{
								stat.ClashesClashing++;
							}
							else
							{
								stat.ClashesResolved++;
							}
						}
					}
				}
				// Listeners are notified with ClashStats whether or not storing the stats
				// succeeded.
				var result = api.SetCurrentTestStats(stat, true);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set curret test stats. Error: " + result);
				}

				var currenTest = api.CurrentTest;

				NotifyListenersOfClashTestChange(currenTest.GUID, eClashTestChangedField.ClashStats, eChangeFieldSource.Local);
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Queues creation and passes the new wrapper to the callback, or null on any failure or
		/// when the test is hidden.
		/// </summary>
		public async void CreateClashTest(string name, ClashTestCustomization customizationInfo, Action<TestPanel.ClashTestDataWrapper> callback)
		{
			var clashTestDataWrapper = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
				"Creating clash test",
				token => CreateClashTestAsync(token, name, customizationInfo));
			callback?.Invoke(clashTestDataWrapper);
		}

		/// <summary>
		/// Creates the test, makes it public, then applies the search sets and the default view
		/// settings, grouping, naming, automation, metadata, ignore options and rule, in that order
		/// and with notifications off, and flushes once. After the first failure
		/// CallOperationIfResultIsOk skips every later step, including the flush, and null is
		/// returned.
		/// </summary>
		private async Task<TestPanel.ClashTestDataWrapper> CreateClashTestAsync(CancellationToken token, string name, ClashTestCustomization customization)
		{
			var resultInfo = new ResultInfo(Result.OK);
			if (IsAPIExistAndOpened())
			{
				Statistics.AddStat(StatActionType.ClashTestCreated, new Dictionary<string, string>() { { "LeftSSCount", customization.SetsA.Count.ToString() }, { "RightSSCount", customization.SetsB.Count.ToString() } });
				resultInfo = api.CreateTest(name, out var clashTest);

				if (resultInfo.IsOk)
				{
					resultInfo = await api.SetTestPublicAsync(token, clashTest, true);
					if (resultInfo.IsOk)
					{
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestCustomization(clashTest, customization, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashIssueViewSettings(clashTest, defaultViewSettings, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestGrouping(clashTest, defaultGrouping, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashNaming(clashTest, defaultNaming, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestAutomation(clashTest, defaultAutomation, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestMetadata(clashTest, defaultMetadata, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestIgnoreClashesData(clashTest, new IgnoreClashes.IgnoreClashesData(DefaultRule), false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashingType(clashTest, DefaultRule, false), resultInfo);
						resultInfo = CallOperationIfResultIsOk(() => api.FlushCustomizationsChanges(), resultInfo);
						if (resultInfo.IsOk)
						{
							var newClashTestData = CreateClashTestWrapperAndAddToList(clashTest);
							if (newClashTestData != null)
							{
								OnClashTestAdded?.Invoke(newClashTestData);
							}
							return newClashTestData;
						}
					}
					else
					{
						Debug.LogError("Can't set test to public. Error: " + resultInfo);
					}
				}
				else
				{
					Debug.LogError("Can't create test. Error: " + resultInfo);
				}
			}

			return null;
		}

		/// <summary>
		/// Chains steps: a failed currentInfo is returned unchanged, otherwise func runs. After one
		/// failed step every later step is skipped, and the first failure is carried to the end.
		/// </summary>
		private ResultInfo CallOperationIfResultIsOk(Func<ResultInfo> func, ResultInfo currentInfo)
		{
			if (!currentInfo.IsOk)
			{
				return currentInfo;
			}

			return func.Invoke();
		}

		/// <summary>
		/// The API tests are captured before queuing, so later changes to the passed list do not
		/// affect the run.
		/// </summary>
		public void DuplicateClashTests(List<TestPanel.ClashTestDataWrapper> clashTestToDuplicate, Action<List<TestPanel.ClashTestDataWrapper>> callback)
		{
			var tests = clashTestToDuplicate.ConvertAll(test => test.Data);
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Duplicate clash test",
				(CancellationToken token) => DuplicateClashTestsAsync(token, tests, callback));
		}

		/// <summary>
		/// Creates a copy of each test named with a (Copy) suffix and copies its public flag, its
		/// tags and, when present, its full customization. Failing to create the copy, or to set
		/// its public flag or tags, stops the whole batch; customization failures are only logged,
		/// and that copy is still flushed, wrapped and announced. The callback gets the wrappers
		/// made so far.
		/// </summary>
		private async Task DuplicateClashTestsAsync(CancellationToken token, List<ClashesAPI.IClashesTest> clashTests, Action<List<TestPanel.ClashTestDataWrapper>> callback)
		{
			if (IsAPIExistAndOpened())
			{
				Statistics.AddStat(StatActionType.ClashTestDuplicated);
				List<TestPanel.ClashTestDataWrapper> newTests = new List<TestPanel.ClashTestDataWrapper>();
				foreach (var test in clashTests)
				{
					var resultInfo = api.CreateTest(test.Name + "(Copy)", out var clashTest);
					if (resultInfo.IsOk)
					{
						resultInfo = await api.SetTestPublicAsync(token, clashTest, test.IsPublic);
						if (!resultInfo.IsOk)
						{
							Debug.LogError("Can't set is public for test. Error: " + resultInfo);
							break;
						}
						// Tags are copied only when the source has a tag list; with null the copy
						// gets none.
						if(test.Tags != null)
						{
							resultInfo = await api.SetTestTagsAsync(token, clashTest, test.Tags.ToList());
							if (!resultInfo.IsOk)
							{
								Debug.LogError($"Can't set labels for test. Error: {resultInfo}");
								break;
							}
						}
						if (test.Revision != null && test.Revision.Customization != null)
						{
							resultInfo = ApplyCustomizationInfoToAPICustomization(clashTest, test.Revision.Customization, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestClashingType(clashTest, test.Revision.Customization.Rule, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestMetadata(clashTest, test.Revision.Customization.ClashMetadata, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestLevels(clashTest, test.Revision.Customization.LevelModel, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestGrids(clashTest, test.Revision.Customization.GridModels, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestGrouping(clashTest, test.Revision.Customization.Grouping, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestClashNaming(clashTest, test.Revision.Customization.ClashNaming, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestClashIssueViewSettings(clashTest, test.Revision.Customization.IssueViewSettings, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestAutomation(clashTest, test.Revision.Customization.IssueAutomation, false);
							if (resultInfo.IsOk)
								resultInfo = SetClashTestIgnoreClashesData(clashTest, new IgnoreClashes.IgnoreClashesData(test), false);
						}

						if (!resultInfo.IsOk)
						{
							Debug.LogError($"Can't correct duplicate test {test.Name}. Error: {resultInfo}");
						}
						// Runs even after a customization failure, so settings copied before the
						// failure are kept.
						api.FlushCustomizationsChanges();

                        // The copy is placed right after its original: an original at index 2
                        // gives 3, and an original missing from ClashTests gives -1 + 1 = 0, which
                        // puts the copy first.
                        int indexForDublicate = ClashTests.FindIndex(t => t.Data == test) + 1;
						var newClashTestData = CreateClashTestWrapperAndInsertIntoList(clashTest, indexForDublicate);
						if(newClashTestData != null)
						{
							OnClashTestAdded?.Invoke(newClashTestData);
							newTests.Add(newClashTestData);
						}
					}
					else
					{
						Debug.LogError("Can't duplicate clash test. " + resultInfo);
						break;
					}

					clashTest = null;
				}
				
				callback?.Invoke(newTests);
			}
		}

		/// <summary>
		/// Queues copying the chosen parts of result.SelectedTest's settings onto each target test.
		/// </summary>
		public void ImportSettingsFromClashTestToClashTests(List<TestPanel.ClashTestDataWrapper> clashTests, ImportClashTestSettings.Result result)
		{
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Import clash test",
				(CancellationToken token) => ImportSettingsFromClashTestToClashTestsAsync(token, clashTests, result));
		}

		/// <summary>
		/// Setter results are ignored, and each setter runs with notifications off. changedFields
		/// collects the union over all tests, and that same mask goes to every target after a
		/// single FlushCustomizationsChanges. Cancellation is checked after a test's settings are
		/// applied, so that test keeps them but gets no statistic and later tests are skipped;
		/// listeners are still notified for every test in the list.
		/// </summary>
		private async Task ImportSettingsFromClashTestToClashTestsAsync(CancellationToken token, List<TestPanel.ClashTestDataWrapper> clashTests, ImportClashTestSettings.Result result)
		{
			Dictionary<string, string> addParams = new Dictionary<string, string>();
			eClashTestChangedField changedFields = eClashTestChangedField.None;
			foreach (var clashTest in clashTests)
			{
				if (result.ClashingType)
				{
					SetClashTestClashingType(clashTest.Data, result.SelectedTest.Data.Revision.Customization.Rule, false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.LevelsModel)
				{
					SetClashTestLevels(clashTest.Data, result.SelectedTest.Data.Revision.Customization.LevelModel, false);
					changedFields |= eClashTestChangedField.LevelModel;
				}

				if (result.GridsModels)
				{
					SetClashTestGrids(clashTest.Data, result.SelectedTest.Data.Revision.Customization.GridModels, false);
					changedFields |= eClashTestChangedField.GridModels;
				}

				if (result.GroupingAndGroupNamings)
				{
					SetClashTestGrouping(clashTest.Data, result.SelectedTest.Data.Revision.Customization.Grouping, false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.ClashNaming)
				{
					SetClashTestClashNaming(clashTest.Data, result.SelectedTest.Data.Revision.Customization.ClashNaming, false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.Metadata)
				{
					SetClashTestMetadata(clashTest.Data, result.SelectedTest.Data.Revision.Customization.ClashMetadata, false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.ClashViewIssueScreenshot)
				{
					SetClashTestClashIssueViewSettings(clashTest.Data, result.SelectedTest.Data.Revision.Customization.IssueViewSettings, false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.IssueAutomation)
				{
					SetClashTestAutomation(clashTest.Data, result.SelectedTest.Data.Revision.Customization.IssueAutomation, false);
					changedFields |= eClashTestChangedField.IssueAutomation;
				}
				if (result.Labels && result.SelectedTest.Data.Tags != null)
				{
					// Labels are merged rather than replaced: the target's own tags keep their
					// order and the source's missing ones are appended, so [a, b] plus [b, c]
					// gives [a, b, c].
					var labels = clashTest.Data.Tags != null ? new List<string>(clashTest.Data.Tags): new List<string>();
					foreach (var tag in result.SelectedTest.Data.Tags)
					{
						if (!labels.Contains(tag))
						{
							labels.Add(tag);
						}
					}

					await api.SetTestTagsAsync(token, clashTest.Data, labels);
					changedFields |= eClashTestChangedField.Labels;
				}

				if (result.ClashTestEditors)
				{
					await SetClashTestEditorsAsync(token, clashTest.Data, result.SelectedTest.Data.Editors?.ToList());
					changedFields |= eClashTestChangedField.Other;
				}

				if (result.IgnoreClashes)
				{
					SetClashTestIgnoreClashesData(clashTest.Data, new IgnoreClashes.IgnoreClashesData(result.SelectedTest.Data), false);
					changedFields |= eClashTestChangedField.Other;
				}

				if (token.IsCancellationRequested)
				{
					Debug.LogError("Canceled by user");
					break;
				}

				// One statistics record per processed test, stating which setting groups were
				// chosen.
				addParams.Clear();
				addParams["ClashingType"] = ToBoolString(result.ClashingType);
				addParams["Grouping"] = ToBoolString(result.GroupingAndGroupNamings);
				addParams["ClashNaming"] = ToBoolString(result.ClashNaming);
				addParams["Metadata"] = ToBoolString(result.Metadata);
				addParams["ViewScreenshot"] = ToBoolString(result.ClashViewIssueScreenshot);
				addParams["Automation"] = ToBoolString(result.IssueAutomation);
				addParams["Editors"] = ToBoolString(result.ClashTestEditors);
				addParams["Levels"] = ToBoolString(result.LevelsModel);
				addParams["Grids "] = ToBoolString(result.GridsModels);

				Statistics.AddStat(StatActionType.ClashTestsSettingsImported, addParams);
				
			}
			api.FlushCustomizationsChanges();

			foreach (var clashTest in clashTests)
			{
				NotifyListenersOfClashTestChange(clashTest, changedFields, eChangeFieldSource.Local);
			}
		}

		/// <summary>
		/// Lower-case text values for statistics parameters.
		/// </summary>
		internal static string ToBoolString(bool value)
		{
			if (value)
				return "true";
			else
				return "false";
		}

		/// <summary>
		/// Runs the checks chosen by op on every test and reports through one popup. Any error
		/// shows an error box whose button continues with false; warnings alone show a Skip/Cancel
		/// confirmation that passes the user's choice; with neither, continueCallback(true) runs
		/// synchronously. Per-test texts are built in blockMessage and warnMessage and joined into
		/// resultMessage.
		/// </summary>
		private void ShowErrorAndWarning(OperationCD op, List<ClashesAPI.IClashesTest> clashTests, Action<bool> continueCallback)
		{
			bool block;
			bool warn;
			StringBuilder resultMessage;
			StringBuilder blockMessage;
			StringBuilder warnMessage;

			// Records a blocking error for the current test, set apart from the previous one by a
			// blank line; block stays true for the rest of the run.
			void SetError(string errorText, ref int errorsCount)
			{
				if (errorsCount > 0)
				{
					blockMessage.Append("\n\n"); // append gap
				}
				errorsCount++;
				block = true;

				blockMessage.Append(errorText);
			}
			
			// Same as SetError for non-blocking warnings, setting warn instead.
			void SetWarning(string errorText, ref int errorsCount)
			{
				if (errorsCount > 0)
				{
					warnMessage.Append("\n\n"); // append gap
				}
				errorsCount++;
				warn = true;

				warnMessage.Append(errorText);
			}
			
			// Only the first 5 tests with errors or warnings get full texts, and later ones get a
			// count line: with 7 such tests the 6th and 7th show only their counts. Tests without
			// problems do not use up the allowance.
			int maxPrintCount = 5;
			block = false;
			warn = false;
			// Project-wide level and grid settings, read once and compared against each test's own
			// descriptors in the checks below.
			var levels = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;
			var gridsToCheckSearchset = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;

			resultMessage = new StringBuilder();
			blockMessage = new StringBuilder();
			warnMessage = new StringBuilder();
			foreach (var test in clashTests)
			{
				int errorsCount = 0;
				int waringsCount = 0;

				// The per-test buffers are emptied for each test, while resultMessage keeps
				// growing across tests.
				blockMessage.Clear();
				warnMessage.Clear();
				var customization = test.Revision.Customization;
				var groupingRules = customization.Grouping.Items;
				var levelModel = customization.LevelModel;
				var gridModel = customization.GridModels;
				var zones = project.settings.VisualTabModelImpl.Instance?.Zones.SearchSetRef;
				var levelsDescriptors = levelModel.LinkIdNamed;
				var gridsDescriptors = gridModel.LinkIdNameds;

				if (op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
				{
					// SYNC and CD_AND_SYNC are blocked when the global observer reports that issue
					// creation is not enabled.
					if(GlobalObservers.isCreateIssueOperationEnabled.Value == false)
					{
						SetError(UserText.GetLocalizedString("You have not been granted permission to create issues on this project. Please contact project administrator"), ref errorsCount);
					}
				}

				if(op == OperationCD.CLASH_DETECTION || op == OperationCD.CD_AND_SYNC)
				{
					// Search-set problems block detection only; REGROUP and SYNC skip this check.
					var (hasSearchSetError, searchSetErrorText) = aux.CDStateHelper.GetSearchsetABWarning_CD(customization.SearchSets(false), customization.SearchSets(true));
					if(hasSearchSetError)
						SetError(searchSetErrorText, ref errorsCount);

					if (test.Revision.Customization.IgnoreRules?.Count > 0)
					{
						var ignoreSearchSetWarning = aux.CDStateHelper.GetIgnoreClashesSearchSetWarningCaption(test.Revision.Customization.IgnoreRules, false);
						if(!string.IsNullOrEmpty(ignoreSearchSetWarning))
						{
							SetError($"{aux.UserText.IgnoreClashes_CantRunClashDetectionCaption}\n{ignoreSearchSetWarning}\n{UserText.CD_ReferToIgnoreClashes}", ref errorsCount);
						}
					}
				}

				if (op == OperationCD.CLASH_DETECTION || op == OperationCD.REGROUP || op == OperationCD.CD_AND_SYNC)
				{
					// Grouping checks run for detection and regrouping, and each applies only when
					// the test has a grouping rule of that type.
					if(groupingRules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.LEVEL_INFO) == true)
					{
						var (isNotAvailable, cantUse, _) = aux.CDStateHelper.GetCantUseLevelsWarning(levelsDescriptors, levels);
						if(isNotAvailable)
							SetError(UserText.CantGroupByLevel + " " + cantUse + " " + UserText.CD_PleaseReferToGrouping, ref errorsCount);
					}
					if(groupingRules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.GRID_INFO) == true)
					{
						var (isNotAvailable, cantUse, _) = aux.CDStateHelper.GetCantUseGridsWarning(gridsDescriptors, gridsToCheckSearchset);
						if(isNotAvailable)
							SetError(UserText.CantGroupByGrid + " " + cantUse + " " + UserText.CD_PleaseReferToGrouping, ref errorsCount);
					}
					if(groupingRules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.ZONE_INFO) == true)
					{
						var (isNotAvailable, cantUse, _) = aux.CDStateHelper.GetCantUseZonesWarning(zones);
						if(isNotAvailable)
							SetError(UserText.CantGroupByZone + " " + cantUse + " " + UserText.CD_PleaseReferToGrouping, ref errorsCount);
					}
				}

				if(op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
				{
					var (hasError, errorText) = aux.CDStateHelper.GetAppearenceTemplateWarning_CD_Sync(customization.IssueViewSettings.IssueScreenshotSettings.Appearence);
					if (hasError)
						SetError(errorText, ref errorsCount);
				}

				if (op == OperationCD.CLASH_DETECTION || op == OperationCD.REGROUP || op == OperationCD.CD_AND_SYNC)
				{
					// Metadata problems are only warnings, added when the helper reports both an
					// error and that the metadata would be useless.
					var (hasError1, useless1, errorText1, _) = aux.CDStateHelper.GetLevelInfoMetadataWarning(customization.ClashMetadata, levelsDescriptors, levels);
					if(hasError1 && useless1)
						SetWarning(UserText.LevelsMetaWontBeCalculated + " " + errorText1 + " " + UserText.CD_PleaseReferToMetadata, ref waringsCount);
					var (hasError2, useless2, errorText2, _) = aux.CDStateHelper.GetGridInfoMetadataWarning(customization.ClashMetadata, gridsDescriptors, gridsToCheckSearchset, false);
					if(hasError2 && useless2)
						SetWarning(UserText.GridsMetaWontBeCalculated + " " + errorText2 + " " + UserText.CD_PleaseReferToMetadata, ref waringsCount);
					var (hasError3, useless3, errorText3, _) = aux.CDStateHelper.GetZoneInfoMetadataWarning(customization.ClashMetadata, zones, false);
					if(hasError3 && useless3)
						SetWarning(UserText.ZonesMetaWontBeCalculated + " " + errorText3 + " " + UserText.CD_PleaseReferToMetadata, ref waringsCount);
				}

				if(op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC) {
					// Simple automation has its stamp and assignee checked as errors and its
					// watchers as a warning; advanced automation gets both texts from one helper
					// call.
					if (ClashDetection.IssueAutomation.IssueAutomationHelper.IsSimpleAutomation(customization.IssueAutomation))
					{
						var (hasStampError, errorTextStamp) = aux.CDStateHelper.GetSimpleAutomationStampWarning(customization.IssueAutomation);
						var (hasAssigneeError, errorTextAssignee) = aux.CDStateHelper.GetSimpleAutomationAssigneeWarning(customization.IssueAutomation);
						if (hasStampError || hasAssigneeError)
						{
							SetError(UserText.ClashDetection_CantCreateIssues + " " + errorTextStamp+" "+ errorTextAssignee+" "+ UserText.CD_ReferToAutomation, ref errorsCount);
						}
						
						var (hasAssigneeWatchersWarning, errorTextAssigneeWatchers) = aux.CDStateHelper.GetSimpleAutomationWatchersWarning(customization.IssueAutomation);
						if (hasAssigneeWatchersWarning)
						{
							SetWarning(errorTextAssigneeWatchers + " " + UserText.CD_ReferToAutomation, ref waringsCount);
						}
					}
					else
					{
						aux.CDStateHelper.GetAdvancedAutomationITSyncWarnings(customization.IssueAutomation, out var errorText, out var warningText);
						
						if (!string.IsNullOrEmpty(errorText))
						{
							SetError(UserText.ClashDetection_CantCreateIssues +"\n" + errorText + "\n" + UserText.CD_ReferToAutomation, ref errorsCount);
						}
						
						if (!string.IsNullOrEmpty(warningText))
						{
							SetWarning(warningText + " " + UserText.CD_ReferToAutomation, ref waringsCount);
						}
					}
				}

				if (maxPrintCount > 0)
				{
					if (errorsCount > 0 || waringsCount > 0)
					{
						maxPrintCount--;
						if (errorsCount > 0)
						{
							SetText(test.Name + ": " + string.Format(UserText.ErrorsFromat, errorsCount) + "\n\n" + blockMessage);
						}
						if (waringsCount > 0)
						{
							SetText(test.Name + ": " + string.Format(UserText.WarningsFormat, waringsCount) + "\n\n" + warnMessage);
						}
					}
				}
				else
				{
					if (errorsCount > 0)
					{
						SetText(test.Name + ": " + string.Format(UserText.ErrorsFromat, errorsCount));
					}
					if (waringsCount > 0)
					{
						SetText(test.Name + ": " + string.Format(UserText.WarningsFormat, waringsCount));
					}
				}
			}

			if (block)
			{
				MessageBoxPopup.Instance.ShowError(resultMessage.ToString(), UserText.Cancel, () => continueCallback(false));
				return;
			}
			else if (warn)
			{
				MessageBoxPopup.Instance.ShowConfirmation(resultMessage.ToString(), UserText.Skip, UserText.Cancel, continueCb => continueCallback(continueCb));
				return;
			}

			continueCallback(true);
			return;

			// Declared after the return statements, which C# allows for local functions.
			void SetText(string newLine)
			{
				if (resultMessage.Length > 0)
				{
					resultMessage.Append("\n\n"); // append gap
				}
				resultMessage.Append(newLine);
			}
		}

		/// <summary>
		/// Runs the checks, then queues a ClashDetectionProcess that carries the callback; when the
		/// API is unavailable or the user stops at the popup, the callback is invoked directly.
		/// </summary>
		public void RunClashTests(List<ClashesAPI.IClashesTest> clashTests, Action callback = null)
		{
			if (IsAPIExistAndOpened())
			{
				ShowErrorAndWarning(OperationCD.CLASH_DETECTION, clashTests, Continue);
			}
			else
			{
				callback?.Invoke();
			}

			void Continue(bool continueV)
			{
				if (continueV)
				{
					var process = new ClashDetectionProcess(clashTests, callback);
					Singleton<ProgressScreenController>.Instance.QueueProcess(process);
					return;
				}

				callback?.Invoke();
			}
		}

		/// <summary>
		/// Regroups each local or self-locked test by opening it, calling RegroupAsync and closing
		/// it again, reporting ResultState; nothing is committed and the IT-sync state is not
		/// updated.
		/// </summary>
		public void RegroupClashTests(List<ClashesAPI.IClashesTest> clashTests, Action callback = null)
		{
			if (IsAPIExistAndOpened())
			{
				ShowErrorAndWarning(OperationCD.REGROUP, clashTests, (bool continueV) =>
				{
					if (continueV)
					{
						WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
								"Regroup clash tests",
								token => DoActionWithClashTestsThatNeedToBeOpened(clashTests, eClashTestChangedField.ResultState, token, async (test, a) =>
								{
									// a is the cancellation token passed in by
									// DoActionWithClashTestsThatNeedToBeOpened; the regroup
									// statistics are discarded.
									var (resInfo, stat) = await api.RegroupAsync(a);
									return resInfo;
								}, callback, false, false))
							;
					}
					else
					{
						callback?.Invoke();
					}
				});
			}
			else
			{
				callback?.Invoke();
			}
		}

		/// <summary>
		/// Sync runs in stages: checks, locking and verifying hand-changed issues, a preview per
		/// test, the preview popup, and finally a queued SyncClashTestsProcess. An empty list, an
		/// unavailable API, a refusal at any stage or a cancel each end in the callback.
		/// </summary>
		public void SyncTestsWithIT(List<ClashesAPI.IClashesTest> clashTests, Action callback, Action<bool> reviewedOnlyPickedCallback = null)
		{
			if (clashTests.Count > 0)
			{
				if (IsAPIExistAndOpened())
				{
					ShowErrorAndWarning(OperationCD.SYNC, clashTests, continueV =>
					{
						if (continueV)
						{
							WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
								"Lock tests and check manual... issues",
								async token =>
								{
									var (res, msg) = await LockClashTestsAndCheckManualRemovedClosedReopenedIssues(token, clashTests);

									if (res == Result.OK)
									{							
										// Filled by the action below in processing order; tests
										// that are neither local nor locked by the user add no
										// entry.
										List<ClashesAPI.SyncPreviewData> stats = new List<ClashesAPI.SyncPreviewData>();
										Task<ActionWithTestsResult[]> DoAction(CancellationToken token)
										{
											return DoActionWithClashTestsThatNeedToBeOpened(clashTests, eClashTestChangedField.None, token, async (test, token) =>
											{
												// The preview needs the test open, which
												// DoActionWithClashTestsThatNeedToBeOpened provides;
												// its callback opens the popup after all tests have
												// been processed.
												var (ret, se) = api.GetSyncPreviewData(token);
												stats.Add(se);
												return await Task.FromResult(ret);
											}, () =>
											{
												Singleton<ClashTestsSyncPreviewPopup>.Instance.Open(stats, (userResponse) =>
												{
													if (userResponse.userResponse)
													{
														reviewedOnlyPickedCallback?.Invoke(userResponse.onlyApproved);
														var process = new SyncClashTestsProcess(clashTests, userResponse.onlyApproved, callback);
														Singleton<ProgressScreenController>.Instance.QueueProcess(process);
													}
													else
														callback?.Invoke();
												});
											}, false, false);
										}

										WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Get test stats before sync", DoAction);
									}
									else if (res == Result.Cancel)
									{
										callback?.Invoke();
									}
									else
									{
										MessageBoxPopup.Instance.ShowError(msg, UserText.Cancel, () => { });
										callback?.Invoke();
									}
								});
						}
						else
						{
							callback?.Invoke();
						}
					});
				}
				else
				{
					callback?.Invoke();
				}
			}
			else
			{
				callback?.Invoke();
			}

		}

		/// <summary>
		/// Fails early when some tests are local and the user may not create tests. Locks the
		/// non-local tests in one call, then loads each test, checks issues that were removed,
		/// closed or reopened by hand, and closes it again. A user cancel at any point maps to
		/// Cancel with an empty message; other failures return the result code with a text for the
		/// error box.
		/// </summary>
		private async Task<(Result res, string msg)> LockClashTestsAndCheckManualRemovedClosedReopenedIssues(CancellationToken token, List<ClashesAPI.IClashesTest> clashTests)
		{
			var nonLocalClashTests = clashTests.FindAll(c => !c.IsLocal);

			if (!(nonLocalClashTests.Count == clashTests.Count) && !api.IsEnableCreateTest())
			{
				return (Result.CantInteractWithComponent, UserText.ClashDetection_HasntRightsToCreateClashTest);
			}

			var result = await api.LockTestsAsync(token, nonLocalClashTests);
			if (result.IsUserCancel)
			{
				return (Result.Cancel, string.Empty);
			}

			if (!result.IsOk)
			{
				string sync_errMsg = "";
				if (clashTests.Count == 1)
				{
					sync_errMsg = string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, result.UserInfo);

				}
				else
				{
					sync_errMsg = string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, result.UserInfo);
				}

				return (result.res, sync_errMsg);
			}

			foreach (var test in clashTests)
			{
				bool loaded = false;
				result = await api.LoadTestAsync(token, test);
				if (result.IsOk)
				{
					loaded = true;
					
					var (apiRes, stats) = await api.CheckManualRemovedClosedReopenedIssuesAsync(token, new ClashesAPI.ProgressData(test.Name));
					result = apiRes;
				}
				// Closed only when this load succeeded.
				if (loaded) {
					api.CloseTest();
				}

				if (result.IsUserCancel)
				{
					return (Result.Cancel, string.Empty);
				}

				if (!result.IsOk)
				{
					return (result.res, UserText.ClashDetection_CantLoadIssues);
				}
			}

			return (Result.OK, string.Empty);
		}

		/// <summary>
		/// Runs the checks, then either syncs directly or asks through the preview popup which
		/// clashes to sync, and queues a combined detection-and-sync process.
		/// </summary>
		public void RunClashTestsAndSyncWithIT(List<ClashesAPI.IClashesTest> clashTests, Action callback = null)
		{
			if (IsAPIExistAndOpened())
			{
				ShowErrorAndWarning(OperationCD.CD_AND_SYNC, clashTests, Continue);
			}
			else
			{
				callback?.Invoke();
			}

			void Continue(bool continueV)
			{
				if (continueV)
				{
					// block review state picking process for simple automation
					if (clashTests.TrueForAll(t => t.Revision.Customization.IssueAutomation.IsSyncAllClashes))
					{
						// (true, false) means go ahead with onlyApproved false.
						SyncPickedClashTests((true, false));
						return;
					}

					Singleton<ClashTestsSyncPreviewPopup>.Instance.OpenForRunAndSync(clashTests, SyncPickedClashTests);
				}
				else
					callback?.Invoke();
			}

			void SyncPickedClashTests((bool userResponse, bool onlyApproved) userResponse)
			{
				if (userResponse.userResponse)
				{
					var process = new ClashDetectionAndSyncProcess(clashTests, userResponse.onlyApproved, callback);
					Singleton<ProgressScreenController>.Instance.QueueProcess(process);
				}
				else
				{
					callback?.Invoke();
				}
			}
		}

		/// <summary>
		/// Applies action to each test that is local or locked by the current user (&amp;&amp;
		/// binds tighter than ||), loading it first if it is not current and closing it afterwards
		/// only if this call loaded it. Cancellation turns an OK result into Cancel both before and
		/// after the action. The test can also be committed and its last IT-synced result state
		/// updated; listeners are notified for each processed test, and the callback runs once at
		/// the end.
		/// </summary>
		public async Task<ActionWithTestsResult[]> DoActionWithClashTestsThatNeedToBeOpened(List<ClashesAPI.IClashesTest> tests,
			eClashTestChangedField changedField,
			CancellationToken token,
			Func<ClashesAPI.IClashesTest, CancellationToken, Task<ResultInfo>> action, Action callback,
			bool refreshTestLastITSyncedResultState = false,
		    bool commitTests = false)
		{
			// One slot per input test, but only processed tests fill slots, packed from index 0:
			// for [local, locked by another user, local], slots 0 and 1 are filled and slot 2
			// stays default.
			var outResult = new ActionWithTestsResult[tests.Count];
			int currentIndex = 0;
			foreach (var test in tests)
			{
				var actionWithTestsResult = new ActionWithTestsResult();
				var fieldForCurrentTest = changedField;
				if (test.IsLocal || test.IsLocked && test.IsLockedByMe)
				{
					Guid newLastSyncITResultState = Guid.Empty;
					var loadResult = await TryToLoadClashTestAsync(test, token);
					var testResult = loadResult.Result;
					if(testResult.IsOk && token.IsCancellationRequested)
					{
						testResult = new ResultInfo(Result.Cancel);
					}
					
					if (testResult.IsOk && action != null)
					{
						testResult = await action(test, token);
					}
					if(testResult.IsOk && token.IsCancellationRequested)
					{
						testResult = new ResultInfo(Result.Cancel);
					}
					if (testResult.IsOk && refreshTestLastITSyncedResultState)
					{
						// Read from CurrentRevision before the test is closed below, and written
						// after the optional commit.
						newLastSyncITResultState = api.CurrentRevision.ResultState;
					}
						
					if (loadResult.Loaded)
					{
						api.CloseTest();
					}

					var commitResult = new ResultInfo(Result.OK);
					if (commitTests)
					{
						commitResult = await api.CommitTestAsync(token, test);	
					}
					
					if (testResult.IsOk && refreshTestLastITSyncedResultState)
					{					
						testResult = await api.SetTestLastITSyncedResultStateAsync(token, test, newLastSyncITResultState);
						if (testResult.IsOk)
						{
							fieldForCurrentTest |= eClashTestChangedField.LastITSyncResultState;
						}
					}

					ClashAutomationProcessBase.LogTheOutcome(testResult, commitResult);
					
					NotifyListenersOfClashTestChange(test.GUID, fieldForCurrentTest, eChangeFieldSource.Local);

					actionWithTestsResult.TestResult = testResult;
					actionWithTestsResult.RelinquishResult = commitResult;
					outResult[currentIndex] = actionWithTestsResult;

					currentIndex++;
				}
			}

			callback?.Invoke();

			return outResult;
		}

		/// <summary>
		/// Public lock helper with the same rights check and single lock call as the sync path, but
		/// it returns NotEnoughRights for the rights failure and an empty message for both OK and
		/// Cancel.
		/// </summary>
		public async Task<(Result res, string msg)> RequestLockClashTests(CancellationToken token, List<ClashesAPI.IClashesTest> clashTests)
		{
			var nonLocalClashTests = clashTests.FindAll(c => !c.IsLocal);
			if (!(nonLocalClashTests.Count == clashTests.Count) && !api.IsEnableCreateTest())
			{
				return (Result.NotEnoughRights, UserText.ClashDetection_HasntRightsToCreateClashTest);
			}

			string errMsg;
			var result = await Evvirel.Clashes.ClashesAPI.Instance.LockTestsAsync(token, nonLocalClashTests);
			if (result.res == Result.OK)
			{
				errMsg = "";
			}
			else if (result.res == Result.Cancel)
			{
				errMsg = "";
			}
			else if (clashTests.Count == 1)
			{
				errMsg = string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, result.UserInfo);

			}
			else
			{
				errMsg = string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, result.UserInfo);
			}

			return (result.res, errMsg);
		}

		/// <summary>
		/// Loads, checks and closes each test in turn, stopping at the first failing load or check;
		/// with an empty list the default-constructed ResultInfo is returned. A failed load returns
		/// before CloseTest is reached.
		/// </summary>
		public async Task<ResultInfo> CheckManualRemovedClosedReopenedIssues(CancellationToken token, List<ClashesAPI.IClashesTest> clashTests)
		{
			ResultInfo result = new ResultInfo();
			foreach (var clashTest in clashTests)
			{
				result = await Evvirel.Clashes.ClashesAPI.Instance.LoadTestAsync(token, clashTest);
				if (!result.IsOk)
				{
					break;
				}

				var (apiRes, stats) = await Evvirel.Clashes.ClashesAPI.Instance.CheckManualRemovedClosedReopenedIssuesAsync(token, new ClashesAPI.ProgressData(clashTest.Name));
				result = apiRes;

				Evvirel.Clashes.ClashesAPI.Instance.CloseTest();

				if (!result.IsOk)
				{
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Applies the grouping to the test's customization; with isFlushChanges set, listeners get
		/// Other even when the call failed.
		/// </summary>
		public ResultInfo SetClashTestGrouping(ClashesAPI.IClashesTest clashTest, ClashesAPI.ClashesGrouping grouping,
			bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetGrouping(grouping, false);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set grouping. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// isFlushChanges also goes to the API call; when it is true, listeners get Other whatever
		/// the result.
		/// </summary>
		public ResultInfo SetClashTestClashNaming(ClashesAPI.IClashesTest clashTest, SClashesTestClashNaming clashNaming,
			bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetClashNaming(clashNaming, isFlushChanges);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set clash naming. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Unlike the other setters, this one notifies listeners, with IssueAutomation, only when
		/// the update succeeded, and logs nothing on failure.
		/// </summary>
		public ResultInfo SetClashTestAutomation(ClashesAPI.IClashesTest clashTest, SClashesTestIssueAutomation automation, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetIssueAutomation(automation, isFlushChanges);
				if (result.IsOk && isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.IssueAutomation, eChangeFieldSource.Local);
				}

				return result;
			}

			return cantGetAPIResult;
		}
		
		/// <summary>
		/// Metadata counterpart of the setters above; with isFlushChanges set, listeners get Other
		/// whatever the result.
		/// </summary>
		public ResultInfo SetClashTestMetadata(ClashesAPI.IClashesTest clashTest, SClashesTestClashMetadata metaData, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetClashMetadata(metaData, isFlushChanges);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set metadata. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// With isCustom the level descriptor is stored in the test; otherwise it is written into
		/// the project-wide visual settings and applied, and the test gets a default
		/// ClashesTestLevelModel. Either way the change is flushed and listeners are notified.
		/// </summary>
		public ResultInfo SetClashTestLevels(ClashesAPI.IClashesTest clashTest, bool isCustom, bool isUseLevelAbovePoint, EntityIdNamed descriptor)
		{
			ClashesAPI.ClashesTestLevelModel levels = new ClashesAPI.ClashesTestLevelModel();
			if (isCustom)
			{
				levels.IsUseLevelAboveClash = isUseLevelAbovePoint;
				levels.LinkIdNamed = descriptor;
			}
			else
			{
				var modelLevel = new project.settings.LevelModel();
				modelLevel.IsUseLevelAbovePoint = isUseLevelAbovePoint;
				modelLevel.LinkIdNamed = descriptor;
				project.settings.VisualTabModelImpl.Instance.Level = modelLevel;
				project.settings.VisualTabModelImpl.Instance.ApplyChanges();
			}
			
			return SetClashTestLevels(clashTest, levels, true);
		}

		/// <summary>
		/// Stores the level model in the test and reports LevelModel to listeners when
		/// isFlushChanges is set, whatever the result.
		/// </summary>
		public ResultInfo SetClashTestLevels(ClashesAPI.IClashesTest clashTest, ClashesAPI.ClashesTestLevelModel levels, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetLevelModel(levels, isFlushChanges);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set clash level. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.LevelModel, eChangeFieldSource.Local);
				}
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Same split as the level overload: custom grid descriptors and proximity go into the
		/// test, otherwise into the project-wide grid settings while the test gets a default grid
		/// model.
		/// </summary>
		public ResultInfo SetClashTestGrids(ClashesAPI.IClashesTest clashTest, bool isCustom, bool isStoreGridIntersectionsInProximity, float proximityOfGridIntersections, List<EntityIdNamed> descriptors)
		{
			ClashesAPI.ClashesTestGridModels grids = new ClashesAPI.ClashesTestGridModels();
			if (isCustom)
			{
				grids.IsStoreGridIntersectionsInProximity = isStoreGridIntersectionsInProximity;
				grids.LinkIdNameds = descriptors;
				grids.ProximityOfGridIntersections = proximityOfGridIntersections;
			}
			else
			{
				var modelLevel = new project.settings.GridModels();
				modelLevel.IsStoreGridIntersectionsInProximity = isStoreGridIntersectionsInProximity;
				modelLevel.LinkIdNameds = descriptors;
				modelLevel.ProximityOfGridIntersections = proximityOfGridIntersections;
				project.settings.VisualTabModelImpl.Instance.Grids = modelLevel;
				project.settings.VisualTabModelImpl.Instance.ApplyChanges();
			}
			return SetClashTestGrids(clashTest, grids, true);
		}

		/// <summary>
		/// Stores the grid models in the test and reports GridModels to listeners when
		/// isFlushChanges is set, whatever the result.
		/// </summary>
		public ResultInfo SetClashTestGrids(ClashesAPI.IClashesTest clashTest, ClashesAPI.ClashesTestGridModels grids, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetGridModels(grids, isFlushChanges);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set grids. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.GridModels, eChangeFieldSource.Local);
				}
				return result;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Stores issue view settings; with isFlushChanges set, listeners get Other whatever the
		/// result.
		/// </summary>
		public ResultInfo SetClashTestClashIssueViewSettings(ClashesAPI.IClashesTest clashTest, SClashesTestIssueViewSettings settings, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var result = clashTest.Revision.Customization.SetIssueViewSettings(settings, isFlushChanges);
				if (!result.IsOk)
				{
					Debug.LogError("Can't set clash/issue view. Error: " + result);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return result;
			}
			return cantGetAPIResult;
		}

		/// <summary>
		/// The API result is awaited and then discarded.
		/// </summary>
		private async Task SetClashTestEditorsAsync(CancellationToken token, ClashesAPI.IClashesTest clashTest, List<SClashesTestEditor> editors)
		{
			await api.SetTestEditorsAsync(token, clashTest, editors);
		}

	 	/// <summary>
	 	/// A name equal to the current one is rejected before the API is touched, with a
	 	/// CantInteractWithComponent result. The rename runs as a queued operation, and listeners
	 	/// get Other only when it succeeded and isFlushChanges is set.
	 	/// </summary>
	 	public async void SetClashTestName(ClashesAPI.IClashesTest clashTest, string name, bool isFlushChanges = true, Action<ResultInfo> resultHandler = null)
		{
			if (clashTest.Name == name)
			{
				resultHandler?.Invoke(new ResultInfo(Result.CantInteractWithComponent, "Same name"));
				return;
			}

			if (IsAPIExistAndOpened())
			{
				var resultInfo = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Renaming clash test", cancellationToken => api.SetTestNameAsync(cancellationToken, clashTest, name));

				if (!resultInfo.IsOk)
				{
					Debug.LogError($"Can't change clash test \"{clashTest.Name}\" name. Error : {resultInfo}");
				}
				else if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				resultHandler?.Invoke(resultInfo);
			}
			else
			{
				resultHandler?.Invoke(cantGetAPIResult);
			}
		}

		/// <summary>
		/// Sets labels on several tests in one queued operation, asking labelsGetter for each
		/// test's list. A null test adds an error entry, and the loop stops on cancellation, so
		/// results can be shorter than the input. labelsTracker is updated for every non-null test
		/// whether or not its call succeeded; listeners are notified, after the loop, only for the
		/// tests that succeeded.
		/// </summary>
		public async void SetClashTestsLabels(IEnumerable<ClashesAPI.IClashesTest> clashTests, Func<ClashesAPI.IClashesTest, List<string>> labelsGetter, bool isFlushChanges = true, Action<List<ResultInfo>> resultHandler = null)
		{
			if (IsAPIExistAndOpened())
			{
				var resultInfo = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Set clash test labels",
					async cancellationToken =>
					{
						var affectedTests = new List<ClashesAPI.IClashesTest>();
						var results = new List<ResultInfo>();
						foreach (var clashTest in clashTests)
						{
							if (cancellationToken.IsCancellationRequested)
								break;
							if (clashTest == null)
							{
								results.Add(new ResultInfo(Result.CantInteractWithComponent, "Clash test == null"));
								continue;
							}
							var labels = labelsGetter.Invoke(clashTest);
							var resultInfo = await api.SetTestTagsAsync(cancellationToken, clashTest, labels);

							if (!resultInfo.IsOk)
							{
								Debug.LogError($"Can't set clash test \"{clashTest.Name}\" labels. Error : {resultInfo}");
							}
							else
							{
								affectedTests.Add(clashTest);
							}
							labelsTracker.UpdateFrom(clashTest);

							results.Add(resultInfo);
						}

						foreach (var clashesTest in affectedTests)
						{
							NotifyListenersOfClashTestChange(clashesTest.GUID, eClashTestChangedField.Labels, eChangeFieldSource.Local);
						}
						return results;
					});
				resultHandler?.Invoke(resultInfo);
			}
			else
			{
				resultHandler?.Invoke(new List<ResultInfo>(){cantGetAPIResult});
			}
		}

		/// <summary>
		/// Single-test version; labelsTracker is refreshed from the test after the call, whatever
		/// its result.
		/// </summary>
		public async void SetClashTestLabels(ClashesAPI.IClashesTest clashTest, List<string> labels, bool isFlushChanges = true, Action<ResultInfo> resultHandler = null)
		{
			if (IsAPIExistAndOpened())
			{
				var resultInfo = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Set clash test labels",
					(cancellationToken => api.SetTestTagsAsync(cancellationToken, clashTest, labels)));
				labelsTracker.UpdateFrom(clashTest);

				if (!resultInfo.IsOk)
				{
					Debug.LogError($"Can't set clash test \"{clashTest.Name}\" labels. Error : {resultInfo}");
				}
				else if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Labels, eChangeFieldSource.Local);
				}
				resultHandler?.Invoke(resultInfo);
			}
			else
			{
				resultHandler?.Invoke(cantGetAPIResult);
			}
		}

		/// <summary>
		/// Sets search set A, then B; a failure on A returns before B is touched. The B call passes
		/// true to the API whatever isFlushChanges is.
		/// </summary>
		public ResultInfo SetClashTestCustomization(ClashesAPI.IClashesTest clashTest, ClashTestCustomization customizationInfo, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var resultInfo = clashTest.Revision.Customization.SetSearchSets(false, customizationInfo.SetsA, false);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set A SearchSets. Error: " + resultInfo);
					return resultInfo;
				}
				resultInfo = clashTest.Revision.Customization.SetSearchSets(true, customizationInfo.SetsB, true);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set B SearchSets. Error: " + resultInfo);
					return resultInfo;
				}
				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return new ResultInfo(Result.OK);
			}
			return cantGetAPIResult;
		}

		/// <summary>
		/// Applies the rule in five steps: surface flags, tolerance, test type and the two
		/// first-object options. The first failure returns at once, and the steps before it stay
		/// applied.
		/// </summary>
		public ResultInfo SetClashTestClashingType(ClashesAPI.IClashesTest clashTest, SClashesTestRule rule, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				var resultInfo = clashTest.Revision.Customization.SetRuleSurfaceFlags(rule.SurfaceType, true);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set surface flags option. Error: " + resultInfo);
					return resultInfo;
				}

				resultInfo = clashTest.Revision.Customization.SetRuleTolerance(rule.Tolerance, false);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set tolerance value. Error: " + resultInfo);
					return resultInfo;
				}

				resultInfo = clashTest.Revision.Customization.SetRuleTestType((TestTypeEnum)rule.TestType, false);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set test type. Error: " + resultInfo);
					return resultInfo;
				}

				resultInfo = clashTest.Revision.Customization.SetRuleIsCollideInFirstObject(rule.IsCollideInFirstObject, false);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set composite value. Error: " + resultInfo);
					return resultInfo;
				}

				resultInfo = clashTest.Revision.Customization.SetRuleIsCollideAsFirstObject(rule.IsCollideAsFirstObject, isFlushChanges);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set FirstObject value. Error: " + resultInfo);
					return resultInfo;
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}
				return new ResultInfo(Result.OK);
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Applies the ignore options in sequence and skips the rest after the first failure.
		/// Listeners are notified when isFlushChanges is set even if a step failed, and before the
		/// failure is logged.
		/// </summary>
		public ResultInfo SetClashTestIgnoreClashesData(ClashesAPI.IClashesTest clashTest, 
			IgnoreClashes.IgnoreClashesData data, bool isFlushChanges = true)
		{
			if (IsAPIExistAndOpened())
			{
				ResultInfo resultInfo = ResultInfo.Ok;
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleIgnoreDuplicates(data.IgnoreDuplicates, false);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleNotCollideInSameModel(data.IgnoreBothObjectsInSameModel, true);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleNotCollideAreas(data.IgnoreAreas, true);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleNotCollideRooms(data.IgnoreRooms, true);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleNotCollideSpaces(data.IgnoreSpaces, true);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetRuleNotCollideZones(data.IgnoreZones, true);
				}
				if (resultInfo.IsOk)
				{
					resultInfo = clashTest.Revision.Customization.SetIgnoreRules(data.BuildIgnoreRules(), true);
				}

				if (isFlushChanges)
				{
					NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
				}

				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't set the ignore rules. Reason: " + resultInfo);
				}

				return resultInfo;
			}

			return cantGetAPIResult;
		}

		/// <summary>
		/// Only the A and B search sets go through this path; DuplicateClashTestsAsync copies the
		/// other parts with separate setters.
		/// </summary>
		private ResultInfo ApplyCustomizationInfoToAPICustomization(ClashesAPI.IClashesTest clashTest, ClashesAPI.IClashesTestCustomization customizationToCopy, bool isFlushChanges = true)
		{
			ClashTestCustomization customization = ConvertAPICustomizationToCustomizationInfo(customizationToCopy);
			return SetClashTestCustomization(clashTest, customization, isFlushChanges);
		}

		private ClashTestCustomization ConvertAPICustomizationToCustomizationInfo(ClashesAPI.IClashesTestCustomization customization)
		{
			return new ClashTestCustomization(customization.SearchSets(false), customization.SearchSets(true));
		}

		/// <summary>
		/// An iterator: TryLoadClashTests runs on the first MoveNext, not when the method is
		/// called, and ClashTests must not change while it is being enumerated.
		/// </summary>
		public IEnumerable<TestPanel.ClashTestDataWrapper> GetAllLoadedClashTest()
		{
			TryLoadClashTests();
			foreach (var clashTest in ClashTests)
			{
				yield return clashTest;
			}
		}

		public int GetClashTestsCount()
		{
			TryLoadClashTests();
			return ClashTests.Count;
		}

		/// <summary>
		/// Runs once per project load: the flag is set before filling, a wrapper is built for each
		/// visible API test, the list is sorted by the default column order, and OnClashTestsLoaded
		/// fires. UnloadAll resets the flag.
		/// </summary>
		private void TryLoadClashTests()
		{
			if (!clashTestsLoaded && IsAPIExistAndOpened())
			{
				clashTestsLoaded = true;
				ClashTests.Clear();
				guidToClashTestDict.Clear();
				foreach (var clashTest in api.ClashesTests)
				{
					CreateClashTestWrapperAndAddToList(clashTest);
				}

				TestPanel.ColumnSortComparer.Instance.SortByDefaultValues(ClashTests);
				OnClashTestsLoaded?.Invoke();
			}
		}

		/// <summary>
		/// Returns null for tests the API reports as invisible, so hidden tests never enter
		/// ClashTests.
		/// </summary>
		public TestPanel.ClashTestDataWrapper TrySpawnWrapper(ClashesAPI.IClashesTest testData)
		{
			if (!api.IsVisible(testData.GUID))
			{
				return null;
			}
			var spawnObj = new TestPanel.ClashTestDataWrapper(testData);
			spawnObj.SetContext(ClashTestContext);
			
			return spawnObj;
		}

		/// <summary>
		/// Appends the wrapper and keeps guidToClashTestDict and labelsTracker in step with
		/// ClashTests; hidden tests return null and change nothing.
		/// </summary>
		private TestPanel.ClashTestDataWrapper CreateClashTestWrapperAndAddToList(ClashesAPI.IClashesTest clashTest)
		{
			var resultObj = TrySpawnWrapper(clashTest);
			if (resultObj != null)
			{
				ClashTests.Add(resultObj);
				guidToClashTestDict[resultObj.GUID] = resultObj;	
				labelsTracker.UpdateFrom(resultObj);
			}

			return resultObj;
		}
		
		/// <summary>
		/// Indices from 0 to Count inclusive insert in place, with Count inserting at the end; any
		/// other index falls back to appending.
		/// </summary>
		private TestPanel.ClashTestDataWrapper CreateClashTestWrapperAndInsertIntoList(ClashesAPI.IClashesTest clashTest, int index)
		{
			if (index < 0 || index > ClashTests.Count)
			{
				return CreateClashTestWrapperAndAddToList(clashTest);
			}
			
			var resultObj = TrySpawnWrapper(clashTest);
			if (resultObj != null)
			{
				ClashTests.Insert(index, resultObj);
				guidToClashTestDict[resultObj.GUID] = resultObj;
				labelsTracker.UpdateFrom(resultObj);
			}

			return resultObj;
		}

		/// <summary>
		/// Creates a manual group with the given name in the open result and registers its wrapper
		/// in ClashesDict only; it is not added to the Clashes list here.
		/// </summary>
		public ResultsPanel.ClashDetectionGroupDataWrapper TryCreateGroup(string name)
		{
			if (!IsAPIExistAndOpened())
			{
				return null;
			}

			if (api.CurrentResult == null)
			{
				Debug.LogError("api.CurrentResult is null");
				return null;
			}

			var resultInfo = api.CurrentResult.CreateGroup(out var apiClash);
			if (resultInfo.IsOk)
			{
				apiClash.Name = name;
				apiClash.IsManual = true;

				var spawnedClash = SpawnGroupData(apiClash);
				ClashesDict[spawnedClash.GUID] = spawnedClash;
				return spawnedClash;
			}
			Debug.LogError("Can't create group. Result : " + resultInfo);
			return null;
		}

		/// <summary>
		/// GUID index of ClashTests; each add, insert and removal in this class updates both
		/// together.
		/// </summary>
		private Dictionary<Guid, TestPanel.ClashTestDataWrapper> guidToClashTestDict = new Dictionary<Guid, TestPanel.ClashTestDataWrapper>();

		/// <summary>
		/// Every group and clash wrapper of the open result, children included, keyed by GUID.
		/// </summary>
		public Dictionary<Guid, ResultsPanel.ClashBase> ClashesDict = new Dictionary<Guid, ResultsPanel.ClashBase>();
		/// <summary>
		/// Top-level rows only: groups and ungrouped clashes, with grouped clashes held under their
		/// group.
		/// </summary>
		public List<ResultsPanel.ClashBase> Clashes = new List<ResultsPanel.ClashBase>();
		public List<TestPanel.ClashTestDataWrapper> ClashTests = new List<TestPanel.ClashTestDataWrapper>();
		/// <summary>
		/// Registrations that NotifyListenersOfClashTestChange walks on each change.
		/// </summary>
		private List<ChangeClashTestListener> listeners = new List<ChangeClashTestListener>();
		private ClashTestLabelsTracker labelsTracker = new ClashTestLabelsTracker();

		/// <summary>
		/// Default issue view settings that CreateClashTestAsync applies to each new test.
		/// </summary>
		private Evvirel.Clashes.SClashesTestIssueViewSettings defaultViewSettings = new Evvirel.Clashes.SClashesTestIssueViewSettings
		{
			ClashColorSelectionA = -416206848,
	        ClashColorSelectionB = 937438464,
	        ClashColorResolvedIgnored = 1485161215,
	        DefaultZoomFactor = 0.5f,
	        DefaultBoxSize = 15,
	        HeightIsDefinedByNeigboringLevels = false,
	        IssueScreenshotSettings = new SClashesTestIssueViewSettings.ScreenshotSettings
	        {
		        IsApplySectionBox = true,
		        Grids = true,
		        TransparentA = true,
		        Isolation = 1,
		        Appearence = new SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct
		        {
			        Type = 1,
		        },
	        },
		};

		/// <summary>
		/// Default grouping for new tests: a single proximity rule.
		/// </summary>
		private ClashesAPI.ClashesGrouping defaultGrouping = new ClashesAPI.ClashesGrouping
		{
			Items = new List<ClashesAPI.GroupingItem>()
			{
				new ClashesAPI.GroupingByProximity(new SGroupingByProximity()
				{
					Distance = 49.2126f,
				}),
			}
		};

		private Evvirel.Clashes.SClashesTestClashNaming defaultNaming = new Evvirel.Clashes.SClashesTestClashNaming
		{
			NameFormat = new List<Evvirel.Clashes.SClashesNameFormatItem>(GroupingPopup.DefaultClashNaming),
		};

		private Evvirel.Clashes.SClashesTestIssueAutomation defaultAutomation = new Evvirel.Clashes.SClashesTestIssueAutomation
		{
			IsAddClashNumberToIssueName = true,
        };

		private Evvirel.Clashes.SClashesTestClashMetadata defaultMetadata = new Evvirel.Clashes.SClashesTestClashMetadata
		{
			CollectAll = true,
		};
        
		/// <summary>
		/// Public default rule, used for a new test's clashing type and its ignore options.
		/// </summary>
		public Evvirel.Clashes.SClashesTestRule DefaultRule = new Evvirel.Clashes.SClashesTestRule
		{
			IsCollideAsFirstObject = true,

			NotCollideAreas = true,
			NotCollideZones = true,
			NotCollideSpaces = true,
			NotCollideRooms = true,
		};
		
		/// <summary>
		/// A registration: with ListenAll it gets changes of every test, otherwise only of the test
		/// whose GUID matches.
		/// </summary>
		private struct ChangeClashTestListener
		{
			public Guid ClashTestGUID;
			public bool ListenAll;
			public Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> Listener;

			public ChangeClashTestListener(Guid guid, bool listenAll, Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
			{
				this.ClashTestGUID = guid;
				this.ListenAll = listenAll;
				this.Listener = listener;
			}
		}

		public void AddListenerToSpecificClashTest(Guid guid, Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
		{
			var l = new ChangeClashTestListener(guid, false, listener);
			listeners.Add(l);
		}

		public void AddListenerToAllClashTests(Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
		{
			var l = new ChangeClashTestListener(Guid.Empty, true, listener);
			listeners.Add(l);
		}

		/// <summary>
		/// Removes every registration that uses this delegate, specific and listen-all alike.
		/// </summary>
		public void RemoveListener(Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> action)
		{
			listeners.RemoveAll(l => l.Listener == action);
		}

		/// <summary>
		/// Does nothing when the GUID has no wrapper, as with hidden tests or before the lazy load.
		/// </summary>
		public void NotifyListenersOfClashTestChange(Guid guid, eClashTestChangedField changedFields, eChangeFieldSource source)
		{
			if (guidToClashTestDict.TryGetValue(guid, out var test))
			{
				NotifyListenersOfClashTestChange(test, changedFields, source);
			}
		}

		/// <summary>
		/// Refreshes the wrapper from its API data first, so listeners read current values.
		/// Listeners must not add or remove registrations during the call, because the list is
		/// walked with foreach and List&lt;T&gt; throws when changed during enumeration.
		/// </summary>
		public void NotifyListenersOfClashTestChange(TestPanel.ClashTestDataWrapper clashTest, eClashTestChangedField changedFields, eChangeFieldSource source)
		{
			clashTest.RefreshByCurrentData();
			foreach (var listener in listeners)
			{
				if (listener.ListenAll || clashTest.GUID == listener.ClashTestGUID)
				{
					listener.Listener?.Invoke(clashTest, changedFields, source);
				}
			}
		}

		/// <summary>
		/// Removes the wrappers from both indexes, releases them, then raises one
		/// OnClashTestsRemoved for the whole batch.
		/// </summary>
		private void ClashTestsRemovedHandler(List<TestPanel.ClashTestDataWrapper> tests)
		{
			foreach (var clashTest in tests)
			{
				ClashTests.Remove(clashTest);
				guidToClashTestDict.Remove(clashTest.GUID);
				clashTest.Release();
			}

			OnClashTestsRemoved?.Invoke(tests);
		}
		
		/// <summary>
		/// Single-test version, used when a test becomes invisible.
		/// </summary>
		private void RemoveClashTest(TestPanel.ClashTestDataWrapper test)
		{
			ClashTests.Remove(test);
			guidToClashTestDict.Remove(test.GUID);
			test.Release();

			OnClashTestsRemoved?.Invoke(new List<TestPanel.ClashTestDataWrapper> { test });
		}

		/// <summary>
		/// Maps API tests to existing wrappers, skipping unknown ones, then uses the wrapper
		/// overload; GetClashTest may run the lazy load first.
		/// </summary>
		private void ClashTestsRemovedHandler(List<ClashesAPI.IClashesTest> tests)
		{
			List<TestPanel.ClashTestDataWrapper> wrappedTests = new List<TestPanel.ClashTestDataWrapper>();
			foreach (var test in tests)
			{
				var clashTestData = GetClashTest(test.GUID);
				if (clashTestData != null)
				{
					wrappedTests.Add(clashTestData);
				}				
			}

			ClashTestsRemovedHandler(wrappedTests);
		}

		/// <summary>
		/// Hidden tests are not wrapped and raise no OnClashTestAdded.
		/// </summary>
		private void AddedClashTestsHandler(List<ClashesAPI.IClashesTest> tests)
		{
			foreach (var test in tests)
			{
				var clashTestData = CreateClashTestWrapperAndAddToList(test);
				if (clashTestData != null)
				{
					OnClashTestAdded?.Invoke(clashTestData);
				}
			}
		}

		private void CurrentTestChangedHandler()
		{
			OnCurrentTestChanged?.Invoke();
		}

		/// <summary>
		/// Opens the API project only on the first call after a load or unload.
		/// </summary>
		public void ClashDetectionWindowOpenedHandler()
		{
			if (!loaded)
			{
				Load();
			}
		}

		/// <summary>
		/// Logs only when the API object is missing; a project that is not open returns false
		/// without logging.
		/// </summary>
		private bool IsAPIExistAndOpened()
		{
			if (api == null)
			{
				Debug.LogError("ClashesAPI == null");
				return false;
			}

			if (!api.IsOpen())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Opens the clash project for the loaded project and then loads the wrappers. If the API
		/// is already open nothing happens here and loaded stays false; a failed open also leaves
		/// loaded false, so the next window opening tries again.
		/// </summary>
		private void Load()
		{
			if (api == null)
			{
				return;
			}

			if (!api.IsOpen())
			{
				var resultInfo = api.OpenProject(LoadedProject.Instance);
				if (!resultInfo.IsOk)
				{
					Debug.LogError("Can't open clash detection project. Error: " + resultInfo);
					return;
				}
				loaded = true;

				TryLoadClashTests();
			}
		}

		/// <summary>
		/// Resets both load flags so the next access reopens and rewraps; wrappers are released and
		/// the result tree is recycled.
		/// </summary>
		private void UnloadAll()
		{
			loaded = false;
			clashTestsLoaded = false;
			ClashTests.ForEach(c => c.Release());
			ClashTests.Clear();
			guidToClashTestDict.Clear();
			ClearClashResultData();
			labelsTracker.Clear();
		}

		/// <summary>
		/// Maps API change flags one by one onto eClashTestChangedField, so Locked plus Name
		/// becomes IsLocked | Name. Tag changes also update labelsTracker, and visibility changes
		/// add or remove the wrapper before listeners are notified with source API.
		/// </summary>
		private void OnClashTestsChanged(ClashesAPI.IClashesTest test, ClashesAPI.ChangedField apiField)
		{
			eClashTestChangedField field = ClashTestsManager.eClashTestChangedField.None;
			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.IsLocal))
			{
				field = field | eClashTestChangedField.IsLocal;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Locked))
			{
				field = field | eClashTestChangedField.IsLocked;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Result))
			{
				field = field | eClashTestChangedField.ResultState;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.IsVisible))
			{
				field = field | eClashTestChangedField.IsVisible;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Name))
			{
				field = field | eClashTestChangedField.Name;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Stats))
			{
				field = field | eClashTestChangedField.ClashStats;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.LastITSyncedResultState))
			{
				field = field | eClashTestChangedField.LastITSyncResultState;
			}
			
			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.IsPublic))
			{
				field = field | eClashTestChangedField.IsPublic;
			}
			
			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Customization))
			{
				field = field | eClashTestChangedField.Customization;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Editors))
			{
				field = field | eClashTestChangedField.Editors;
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.Tags))
			{
				field = field | eClashTestChangedField.Labels;
				labelsTracker.UpdateFrom(test);
			}

			if (apiField.HasFlag(Evvirel.Clashes.ClashesAPI.ChangedField.IsVisible))
			{
				ClashTestIsVisibleOrIsPublicChangedHandler(test);
			}

			NotifyListenersOfClashTestChange(test.GUID, field, eChangeFieldSource.API);
		}

		/// <summary>
		/// Pooled group wrapper bound to the results panel context.
		/// </summary>
		private ResultsPanel.ClashDetectionGroupDataWrapper SpawnGroupData(ClashesAPI.IClashGroup apiGroup)
		{
			var spawnedGroup = ResultsPanel.ClashDetectionGroupDataWrapper.Spawn();
			spawnedGroup.SetClashGroup(apiGroup, ResultsPanel.ResultPanelController.Context);

			return spawnedGroup;
		}

		/// <summary>
		/// Pooled clash wrapper bound to the results panel context.
		/// </summary>
		private ResultsPanel.ClashDetectionDataWrapper SpawnClashData(ClashesAPI.IClash apiClash)
		{
			var spawnedGroup = ResultsPanel.ClashDetectionDataWrapper.Spawn();
			spawnedGroup.SetClash(apiClash, ResultsPanel.ResultPanelController.Context);

			return spawnedGroup;
		}

		/// <summary>
		/// Marks the open test for a deferred flush.
		/// </summary>
		private void OnFlushRequested()
		{
			CurrentTest_FlushChanges();
		}

		/// <summary>
		/// Keeps ClashTests in step with visibility: a newly visible test without a wrapper is
		/// added and announced, a hidden test with a wrapper is removed, and otherwise nothing
		/// changes.
		/// </summary>
		private void ClashTestIsVisibleOrIsPublicChangedHandler(ClashesAPI.IClashesTest clashTest)
		{
			if (api == null)
			{
				return;
			}
			var isVisible = api.IsVisible(clashTest.GUID);
			TestPanel.ClashTestDataWrapper dataWrapper = null;
			guidToClashTestDict.TryGetValue(clashTest.GUID, out dataWrapper);
			if (isVisible && dataWrapper == null)
			{
				var newData = CreateClashTestWrapperAndAddToList(clashTest);
				if (newData != null)
				{
					OnClashTestAdded?.Invoke(newData);
				}
			}
			else if (!isVisible && dataWrapper != null)
			{
				RemoveClashTest(dataWrapper);
			}
		}

		/// <summary>
		/// Reports the API's IsChanged flag for the test.
		/// </summary>
		public static bool HasTestLocalChanges(ClashesAPI.IClashesTest clashTest)
		{
			return clashTest.IsChanged;
		}
	}

}
