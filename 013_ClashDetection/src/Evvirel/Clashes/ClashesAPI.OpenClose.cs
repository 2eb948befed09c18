/*
 * Keeps the clash-test registry and the current test for one open project, loading every stored
 * test from the SQLite cache on open and clearing it all on close. OpenProject rebuilds the
 * registry through readAllTests and readRevision, and CloseProject tears it down. Changes to tests
 * are queued under actionsLock by the post methods and sent to the events in one pass on the main
 * thread. Sync and issue-check calls must pass open, current-test, scene, read-only, lock and
 * rights guards before they reach the current result. The convert helpers move boxes and cameras
 * between stored world and link-local frames and viewer coordinates.
 */
namespace Evvirel.Clashes
{
	using amazon.lib;
	using aux;
	using settings;
	using SQLite;
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using static ralveto.Project;
	using static ralveto.Project.Props5;
	using static ralveto.Utils;
	using vim;

	/// <summary>Collision tests API.</summary>
	public partial class ClashesAPI
	{
		#region Clashes API (Open/Close)

		/// <summary>
		/// Singleton. Use it to access to API.
		/// </summary>
		public static ClashesAPI Instance
		{
			[System.Diagnostics.DebuggerHidden]
			get { return instance; }
		}
		/// <summary>
		/// Sets the current test statistics.
		/// </summary>
		/// <param name="stats">The statistics.</param>
		/// <param name="setIssuesStat">if set to <c>true</c> [set issues stat].</param>
		public ResultInfo SetCurrentTestStats(SClashesTestStat stats, bool setIssuesStat = true)
		{
			// The guards run in a fixed order, so a closed API reports "not open" before any other
			// check is made.
			if (!IsOpen())
				return new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)} not open");
			if (currentTest == null)
				return new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}.CurrentTest not open");
			if (IsRO)
				return new ResultInfo(Result.ROModeForbidden, $"{nameof(ClashesAPI)} open in R/O mode");

			// The stats are written into the in-memory revision body before the commit runs, so
			// that body holds the new values whatever the transaction returns.
			var rev = currentRevision;
			rev.internal_body.Stat.SetClashes(stats);
			if (setIssuesStat)
				rev.internal_body.Stat.SetIssues(stats);
			// ResultState is copied into the stat block so the persisted body carries the
			// revision's current state with the counts.
			rev.internal_body.Stat.ResultState = rev.ResultState;

			// The update runs inside a cache transaction, and its ResultInfo is what the caller
			// gets back.
			return cache.try_transaction_commit((dbc) =>
			{
				cache.Update(ref rev.internal_body);
				return ResultInfo.Ok;
			});
		}

		#endregion // Clashes API (Open/Close)

		#region Event Handlers

		/// <summary>Occurs when adding new tests.</summary>
		public event Action<List<IClashesTest>> OnAddedTests;

		/// <summary>Occurs when removing any tests.</summary>
		public event Action<List<IClashesTest>> OnRemovedTests;

		/// <summary>Occurs when change test.</summary>
		public event Action<IClashesTest, ChangedField> OnChangedTest;

		/// <summary>Occurs when changed <see cref="ClashesAPI.currentTest"/>.</summary>
		public event Action OnCurrentTest;

		/// <summary>Occurs when changed access Evvirel+.</summary>
		public event Action OnChangedAccessEvvirelPlus;

		/// <summary>
		/// Called once per instance, because OpenProject guards the call with the inited flag.
		/// Calling it again would attach every handler a second time.
		/// </summary>
		void subscribe()
		{
			vim.Marker.api.OnPermissionsChanged += onPermissionsChanged;
			amazon.lib.Notifier.NetworkBaseClient.Instance.OnClashTestsOperation += OnClashTestsOperation;
			amazon.lib.Notifier.NetworkBaseClient.Instance.OnRoomReadyEstablished += opOnlineOn;
			SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
		}

		/// <summary>
		/// The message bytes are not read here. Any clash-test operation on the network triggers
		/// opNotifier, but only while a project is open.
		/// </summary>
		private void OnClashTestsOperation(byte[] msg)
		{
			if (project == null)
				return;

			opNotifier(null);
		}

		#endregion // Event Handlers

		/// <summary>
		/// Execute all tests asynchronously.
		/// </summary>
		public async Task<(ResultInfo, RunTestStat)> SyncITAsync(CancellationToken cancellationToken, bool reviewedOnlyForManualTest, ProgressData progress, bool isRunAndSyncOperation)
		{
			if (!IsOpen())
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)} not open"), null);
			if (currentTest == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}.CurrentTest not open"), null);
			if (SceneBuilder.Instance == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}: Scene not loaded"), null);
			if (IsRO)
				return (new ResultInfo(Result.ROModeForbidden, $"{nameof(ClashesAPI)} open in R/O mode"), null);
			// Sync needs a test that is local or locked by this user, and it also needs Admin
			// rights. CheckManualRemovedClosedReopenedIssuesAsync accepts any rights other than
			// the default value.
			if((currentTest.IsLocal || currentTest.IsLockedByMe) == false)
				return (new ResultInfo(Result.ROModeForbidden), null);
			if (GetRights(currentTest.GUID) != RightsEnum.Admin)
				return (new ResultInfo(Result.ROModeForbidden), null);

			using (new LogStopwatch($"{nameof(ClashesAPI)}.{nameof(SyncITAsync)}", debugLog: true))
			{
				// Screenshot settings are changed for the sync and restored afterwards, even when
				// the sync throws; the camera margins set here are never reset in
				// RestoreFromScreenshots.
				var context = PrepareForScreenshot(currentTest);
				try
				{
					var result = await currentResult.SyncITAsync(cancellationToken, reviewedOnlyForManualTest, progress, isRunAndSyncOperation);
					// progress.stats is read here and returned below. The caller's ProgressData
					// must be non-null and is expected to be filled in by the result's sync.
					UnityEngine.Debug.LogWarning($"{currentTest?.Name ?? "null test"} \nSync: {result.res}" + (progress.stats.GetLogString() ?? "null stats"));
					return (result, progress.stats);
				}
				finally
				{
					RestoreFromScreenshots(context);
				}
			}
		}

		/// <summary>Preview synchronize</summary>
		public (ResultInfo, SyncPreviewData) GetSyncPreviewData(CancellationToken cancellationToken)
		{
			// Unlike SyncITAsync, this preview skips the lock and rights checks. It only needs an
			// open, writable API, a current test and a loaded scene.
			if (!IsOpen())
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)} not open"), default);
			if (currentTest == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}.CurrentTest not open"), default);
			if (SceneBuilder.Instance == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}: Scene not loaded"), default);
			if (IsRO)
				return (new ResultInfo(Result.ROModeForbidden, $"{nameof(ClashesAPI)} open in R/O mode"), default);

			using (new LogStopwatch($"{nameof(ClashesAPI)}.{nameof(GetSyncPreviewData)}", debugLog: true))
			{
				var data = currentResult.GetSyncPreviewData();
				return (new ResultInfo(Result.Ok), data);
			}
		}

		/// <summary>
		/// Changes global settings and camera margins for screenshot capture, and returns the prior
		/// settings so RestoreFromScreenshots can put them back. Callers must pair the two calls,
		/// as SyncITAsync does with try/finally.
		/// </summary>
		public static StoredContext PrepareForScreenshot(ClashesAPI.ClashesTest currentTest)
		{
			// Selection is cleared inside a CollectChangedVisualState scope so the highlight does
			// not show in screenshots. The null-conditional calls make this a no-op when no scene
			// builder or tree model exists.
			using (new SceneBuilder.CollectChangedVisualState(false))
				SceneBuilder.Instance?.TreeModel?.UnSelectedAll();

			var settings = SettingsService.Instance.CurrentSettings;

			// The stored values are captured before any setting below is changed, otherwise the
			// restore would bring back the screenshot values.
			var s_context = new StoredContext()
			{
				ShowIssueBubblesIn3D = settings.ShowIssueBubblesIn3D.Value,
				ShowGridsIn3D = settings.ShowGridsIn3D.Value,
				GridsIn3DMode = settings.GridsIn3DMode.Value,
			};

			settings.ShowIssueBubblesIn3D.Value = false;

			var s_IssueViewSettings = currentTest.Revision.Customization.IssueViewSettings;
			// The comparison uses == true, so a null or false Grids setting turns grids off.
			if (s_IssueViewSettings.IssueScreenshotSettings.Grids == true)
			{
				settings.ShowGridsIn3D.Value = true;
				settings.GridsIn3DMode.Value = GridsIn3DMode.ByCameraAndPoint;
			}
            else
				settings.ShowGridsIn3D.Value = false;

			var UnityScreenWidth = UnityHelpers.NativeScreenWidth;
			var UnityScreenHeight = UnityHelpers.NativeScreenHeight;

			// Each margin is half the free screen space, divided by the camera area multiplier.
			// For example, with a native width of 1920, a screenshotWidth of 1280 and a multiplier
			// of 1, the margin is round(640 / 2) = 320 on the left and right. A screen narrower
			// than the screenshot gives a negative value, which Max clamps to 0.
			var cameraAreaMult = LSingleton<CameraArea>.Instance.GetMarginsMultiplier();
			var dens2 = 2 * cameraAreaMult;
			var margin2X = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(
				(float)(UnityScreenWidth - screenshotWidth) / dens2));
			var margin2Y = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(
				(float)(UnityScreenHeight - screenshotHeight) / dens2));

			var rct = new RectOffsetStruct(margin2X, margin2X, margin2Y, margin2Y);
			// The shared static cameraConnection carries the margins into CameraArea.
			cameraConnection.Value = rct;
			CameraArea.ConnectHandlerS(cameraConnection);

			return s_context;
		}

		/// <summary>
		/// Restores only the three settings captured in StoredContext.
		/// </summary>
		public static void RestoreFromScreenshots(StoredContext context)
		{
			var settings = SettingsService.Instance.CurrentSettings;
			settings.ShowIssueBubblesIn3D.Value = context.ShowIssueBubblesIn3D;
			settings.ShowGridsIn3D.Value = context.ShowGridsIn3D;
			settings.GridsIn3DMode.Value = context.GridsIn3DMode;
		}

		/// <summary>
		/// Check manual removed/closed/reopened issues asynchronous
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <param name="progress"></param>
		/// <returns></returns>
		public async Task<(ResultInfo, RunTestStat)> CheckManualRemovedClosedReopenedIssuesAsync(CancellationToken cancellationToken, ProgressData progress)
		{
			if (!IsOpen())
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)} not open"), null);
			if (currentTest == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}.CurrentTest not open"), null);
			if (SceneBuilder.Instance == null)
				return (new ResultInfo(Result.NotInitialized, $"{nameof(ClashesAPI)}: Scene not loaded"), null);
			if (IsRO)
				return (new ResultInfo(Result.ROModeForbidden, $"{nameof(ClashesAPI)} open in R/O mode"), null);
			if ((currentTest.IsLocal || currentTest.IsLockedByMe) == false)
				return (new ResultInfo(Result.ROModeForbidden), null);
			if (GetRights(currentTest.GUID) == default(RightsEnum))
				return (new ResultInfo(Result.ROModeForbidden), null);

			using (new LogStopwatch($"{nameof(ClashesAPI)}.{nameof(CheckManualRemovedClosedReopenedIssuesAsync)}", debugLog: true))
			{
				// Unlike SyncITAsync, no screenshot preparation wraps this call.
				var result = await currentResult.CheckManualRemovedClosedReopenedIssues(cancellationToken, progress);

				UnityEngine.Debug.LogWarning($"{currentTest?.Name ?? "null test"} \n{nameof(CheckManualRemovedClosedReopenedIssuesAsync)}: {result.res}" + (progress.stats.GetLogString() ?? "null stats"));
				return (result, progress.stats);
			}
		}

		#region Actions

		/// <summary>
		/// Runs on the main thread after MainThreadActions picks it up. It takes the queued added,
		/// removed and changed tests and the current-test flag under the lock, then raises events
		/// outside the lock so handlers can post new changes without deadlocking.
		/// </summary>
		void testsActionFunc()
		{
			List<IClashesTest> added = null;
			List<IClashesTest> removed = null;
			Dictionary<ClashesTest, ChangedField> changed = null;
			bool currentTestChanged = false;
			lock (actionsLock)
			{
				// Clearing doTestsAction first lets a post that arrives during event dispatch
				// schedule a fresh run. While actionsSleepCounter is non-zero, the queued data
				// stays in place for a later run.
				doTestsAction = null;
				if (actionsSleepCounter != 0)
					return;
				if (addedTests.Count > 0)
				{
					added = new List<IClashesTest>(addedTests);
					addedTests.Clear();
				}
				if (removedTests.Count > 0)
				{
					removed = new List<IClashesTest>(removedTests);
					removedTests.Clear();
				}
				if (changedTest.Count > 0)
				{
					// The dictionary is swapped rather than copied, so posts that arrive during
					// dispatch go into the new instance.
					changed = changedTest;
					changedTest = new Dictionary<ClashesTest, ChangedField>();
				}
				currentTestChanged = this.currentTestChanged;
				this.currentTestChanged = false;
			}

			// Events fire in a fixed order: added, then changed, then removed, then current test.
			// Subscribers can rely on seeing additions before changes to the same tests.
			if (OnAddedTests != null && added != null)
				OnAddedTests(added);

			if (OnChangedTest != null && changed != null)
				foreach (var item in changed)
					OnChangedTest(item.Key, item.Value);

			if (OnRemovedTests != null && removed != null)
				OnRemovedTests(removed);

			if (OnCurrentTest != null && currentTestChanged)
				OnCurrentTest();
		}
		/// <summary>
		/// Must be called while holding actionsLock. A non-null doTestsAction marks a run as
		/// already queued, so a burst of posts schedules only one main-thread run.
		/// </summary>
		void tryAddTestsAction()
		{
			if (doTestsAction == null && actionsSleepCounter == 0)
			{
				doTestsAction = testsActionFunc;
				MainThreadActions.Add(doTestsAction);
			}
		}
		void postAddedTest(ClashesTest test)
		{
			lock (actionsLock)
			{
				// The post methods drop changes while no project is open, so no events are queued
				// for a closed API.
				if (project == null)
					return;
				addedTests.Add(test);
				tryAddTestsAction();
			}
		}
		void postRemovedTest(ClashesTest test)
		{
			lock (actionsLock)
			{
				if (project == null)
					return;
				removedTests.Add(test);
				tryAddTestsAction();
			}
		}
		void postChangedTest(ClashesTest test, ChangedField field)
		{
			lock (actionsLock)
			{
				if (project == null)
					return;
				ChangedField old;
				// Repeated changes to one test before dispatch are merged with a bitwise OR.
				// Fields A and then B produce one OnChangedTest call with A | B.
				if (changedTest.TryGetValue(test, out old))
				{
					old |= field;
					changedTest[test] = old;
				}
				else
					changedTest.Add(test, field);
				tryAddTestsAction();
			}
		}
		void postCurrentTestChanged()
		{
			lock (actionsLock)
			{
				if (project == null)
					return;
				currentTestChanged = true;
				tryAddTestsAction();
			}
		}
		/// <summary>
		/// Empties the queues and resets actionsSleepCounter to 0. It is called from CloseProject
		/// so events from a closed project are not dispatched.
		/// </summary>
		void clearActions()
		{
			lock (actionsLock)
			{
				addedTests.Clear();
				removedTests.Clear();
				changedTest.Clear();
				actionsSleepCounter = 0;
			}
		}
		/// <summary>
		/// Unlike the queued test events, this raises its event at once on the calling thread.
		/// </summary>
		public void PostOnChangedAccessEvvirelPlus()
        {
			OnChangedAccessEvvirelPlus?.Invoke();
        }

        #endregion // Actions

        /// <summary>
        /// Openness and read-only mode live in the cache. IsOpen is true exactly when the cache
        /// holds a project.
        /// </summary>
        ralveto.Project project { get { return cache.project; } }
		bool IsRO { get { return cache.IsRO; } }

		
		#region Test Properties

		public bool IsOpen() { return project != null; }

		/// <summary>Current collision test.</summary>
		public IClashesTest CurrentTest { get { return this.currentTest; } }

		/// <summary>Revision of current collision test.</summary>
		public IClashesTestRevision CurrentRevision { get { return this.currentRevision; } }

		/// <summary>Customization of current collision test.</summary>
		public IClashesTestCustomization CurrentCustomization { get { return this.currentCustomization; } }

		/// <summary>Result of current collision test.</summary>
		public IClashesTestResult CurrentResult { get { return this.currentResult; } }

		/// <summary>Current collision test.</summary>
		/// <remarks>May be null.</remarks>
		public ClashesTest currentTest 
		{ 
			get; 
			private set; 
		}

		/// <summary>Revision of current collision test.</summary>
		/// <remarks>May be null.</remarks>
		public ClashesTestRevision currentRevision 
		{ 
			get 
			{ 
				// currentTest is read into a local once, so the null check and the dereference see
				// the same test even if another thread replaces it.
				var ct = currentTest;
				return ct?.revision; 
			}
		}

		/// <summary>Customization of current collision test.</summary>
		/// <remarks>May be null.</remarks>
		public ClashesTestCustomization currentCustomization 
		{ 
			get 
			{ 
				var ct = currentTest;
				var rev = ct?.revision;
				return rev?.customization; 
			}
		}

		/// <summary>Result of current collision test.</summary>
		/// <remarks>May be null.</remarks>
		public ClashesTestResult currentResult 
		{ 
			get
			{ 
				var ct = currentTest;
				var rev = ct?.revision;
				return rev?.result; 
			}
		}

		#endregion // Test Properties

		#region IClashesTests

		/// <summary>
		/// Get collection of all tests.
		/// </summary>
		public IEnumerable<IClashesTest> ClashesTests
		{
			get
			{
				// Yields the values lazily from the ConcurrentDictionary. Its enumerator tolerates
				// concurrent adds and removes, but the sequence is not a fixed snapshot.
				var e = mapClashesTests.GetEnumerator();
				while (e.MoveNext())
					yield return e.Current.Value;
			}
		}

		private void addClashTest(ClashesTest test)
		{
			mapClashesTests.TryAdd(test.GUID, test);
		}

		private bool removeClashTest(Guid guid)
		{
			// Returns true when the GUID was found by the ContainsKey check, even though the
			// removal is a separate call.
			if (mapClashesTests.ContainsKey(guid))
			{
				mapClashesTests.TryRemove(guid, out _);
				return true;
			}

			return false;
		}

		#endregion // IClashesTests

		/// <summary>
		/// Open collision tests for current project.
		/// </summary>
		/// <param name="project">The project.</param>
		/// <returns>result of operation</returns>
		public ResultInfo OpenProject(ralveto.Project project)
		{
			// An invalid argument is rejected before anything is closed. Any other call closes the
			// previous project first, even if the new one is then refused as local or without
			// clash automation.
			if (project == null || project.IsDisposed)
				return new ResultInfo(Result.InvalidArgument);
			CloseProject();
			if (project.IsLocal)
				return new ResultInfo(Result.ROModeForbidden);
			if (!project.Params.clashAutomation)
				return new ResultInfo(Result.ROModeForbidden);

			var res = cache.OpenProject(project);
			if (!res.IsOk)
			{
				// On any failure after the cache opened, the project is closed again, so the API
				// is never left half-open.
				CloseProject();
				return res;
			}

			res = readAllTests();
			if (!res.IsOk)
			{
				CloseProject();
				return res;
			}
			
			if (!inited)
			{
				inited = true;
				subscribe();
			}
            // Reached only after the cache and all tests have loaded.
            opProjectOpen();
            return ResultInfo.Ok;
		}

		/// <summary>
		/// After a scene reload the current test is closed and listeners are told of the change.
		/// Every registered test then gets its own scene-loaded handling.
		/// </summary>
		void OnSceneLoaded()
		{
			if (IsOpen())
			{
				if (currentTest != null)
				{
					CloseTest();
					postCurrentTestChanged();
				}
				foreach (var test in ClashesTests)
					(test as ClashesTest).onSceneLoaded();
			}
		}

		/// <summary>
		/// Returns null for rev_id 0, and also when the revision, its customization or its result
		/// row is missing. Each missing row is logged. The read-only flag is passed on to the
		/// customization and the result.
		/// </summary>
		ClashesTestRevision readRevision(SQLiteConnection dbc, ClashesTest test, long rev_id, bool IsRO)
		{
			if (rev_id == 0)
				return null;
			var dbrev = dbc.Find<Cache.dbClashesTestRevision>(rev_id);
			if (dbrev == null)
			{
				Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {test.Name}: revision {rev_id} not found");
				return null;
			}

			var s_rev = SClashesTestRevision.Deserialize(dbrev.body);
			s_rev.db_id = dbrev.id;
			s_rev.result_db_id = dbrev.result_id;
			s_rev.custom_db_id = dbrev.custom_id;
			// A zero custom_id is treated as missing, like an absent row.
			if (dbrev.custom_id == 0)
			{
				Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {test.Name}: customization not found");
				return null;
			}

			var dbc_custom = dbc.Find<Cache.dbClashesTestCustomization>(dbrev.custom_id);
			if (dbc_custom == null)
			{
				Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {test.Name}: customization {dbrev.custom_id} not found");
				return null;
			}

			var s_custom = SClashesTestCustomization.Deserialize(dbc_custom.body);
			s_custom.db_id = dbc_custom.id;
			s_custom.IsRO = IsRO;

			var custom = new ClashesTestCustomization(s_custom);
			var dbres = dbc.Find<Cache.dbClashesTestResult>(dbrev.result_id);
			if (dbres == null)
			{
				Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {test.Name}: result {dbrev.result_id} not found");
				return null;
			}

			var s_res = SClashesTestResult.Deserialize(dbres.body);
			s_res.db_id = dbres.id;
			s_res.IsRO = IsRO;
			var result = new ClashesTestResult(s_res);

			var rev = new ClashesTestRevision(s_rev);
			rev.setCustomization(custom);
			rev.setResult(result);
			// The start state is recorded only for writable revisions.
			if (!IsRO)
			{
				custom.setRevisionStartState(rev);
				result.setRevisionStartState(rev);
			}
			return rev;
		}

		/// <summary>
		/// Loads every stored test into a new map, which replaces mapClashesTests only on success.
		/// Rows with a repeated GUID, or whose cloud revision cannot be read, are deleted from the
		/// database.
		/// </summary>
		ResultInfo readAllTests()
		{
			var map_tests = new ConcurrentDictionary<Guid, ClashesTest>();
			var res = cache.try_transaction_commit((dbc) =>
			{
				bool dbRemoved = false;
				var all_dbtests = dbc.Table<Cache.dbClashesTest>();
				foreach (var dbtest in all_dbtests)
				{
					var s_test = SClashesTest.Deserialize(dbtest.body);
					s_test.db_id = dbtest.id;
					// The first row read with a given GUID is kept, and later rows with the same
					// GUID are deleted.
					if (map_tests.ContainsKey(s_test.GUID))
					{
						Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {s_test.Name}: guid {s_test.GUID.ToString()} dublicated -> remove test");
						dbc.Delete<Cache.dbClashesTest>(dbtest.id);
						dbRemoved = true;
						continue;
					}
					s_test.cloud_rev_id = dbtest.cloud_rev_id;
					s_test.local_rev_id = dbtest.local_rev_id;

					var test = new ClashesTest(s_test);

					if (dbtest.cloud_rev_id != 0)
					{
						var cloud = readRevision(dbc, test, dbtest.cloud_rev_id, true);
						if (cloud == null)
						{
							Log.Write($"{nameof(ClashesAPI)}: Ignored ClashTest {s_test.Name}: guid {s_test.GUID.ToString()} empty cloud revision -> remove test");
							dbc.Delete<Cache.dbClashesTest>(dbtest.id);
							dbRemoved = true;
							continue;
						}
						test.setCloudRevision(cloud);
					}

					// The local revision is read-only when the test has a cloud revision locked by
					// someone else, or when the whole API is read-only. For example, cloud_rev_id
					// 5 with IsMyLock false makes it read-only.
					bool IsRO = (!s_test.IsMyLock && dbtest.cloud_rev_id != 0)
						|| this.IsRO;
					var local = readRevision(dbc, test, dbtest.local_rev_id, IsRO);
					// A missing local revision is not an error; the test is kept with only its
					// cloud revision.
					if(local != null)
						test.setLocalRevision(local);

					map_tests.TryAdd(test.GUID, test);
				}
				// DataNotAvailable is returned to try_transaction_commit when no row was deleted.
				// The code after the transaction turns it back into Ok, so callers only see real
				// failures.
				if (!dbRemoved)
					return new ResultInfo(Result.DataNotAvailable);
				return ResultInfo.Ok;
			});
			if(res.res == Result.DataNotAvailable)
				res = ResultInfo.Ok;

			if (res.IsOk)
				mapClashesTests = map_tests;

			return res;
		}

		/// <summary>
		/// Close collision tests for current project.
		/// </summary>
		/// <remarks>This function is clean current context too.</remarks>
		public void CloseProject()
		{
			// Pending update work is disposed and cancelled before the current test is closed, and
			// the cache is closed after that. The reference fields are nulled so a later close
			// does nothing more to them.
			UpdateCollectActions?.Dispose();
			UpdateCollectActions = null;
			UpdateCancellation?.Cancel();
			UpdateCancellation = null;

			updateRequered = false;
			updateRequeredServerStamp = null;

			CloseTest();

			mapClashesTests.Clear();
			cache.CloseProject();
			clearActions();
		}

		/// <summary>
		/// Flush the customizations changes.
		/// </summary>
		/// <returns>The result of the operation.</returns>
		/// <remarks>
		/// If your program forcibly terminate all changes will be lost.
		/// </remarks>
		public ResultInfo FlushCustomizationsChanges() 
		{
			// Read-only mode is refused before any transaction begins. saveCustomizationsChanges
			// runs inside try_transaction_commit.
			if (IsRO)
				return new ResultInfo(Result.ROModeForbidden, $"{nameof(ClashesAPI)} open in R/O mode");
			return cache.try_transaction_commit(saveCustomizationsChanges);
		}

		#region Linking

		/// <summary>
		/// Resolves a stored link to a scene entity. If the link is not found, or its head is not
		/// visible, the id built here stays as it is and the stored name is kept.
		/// </summary>
		static EntityIdNamed? entityIdBySceneBindUniqueId(SPermanentLinkIdNamed sLinkIdNamed)
		{
			var linkInstId = new PermanentInstanceCadPartId()
			{
				sceneBindUniqueId = sLinkIdNamed.sceneBindUniqueId,
			};
			var linkEntityId = new EntityID(-1, -1, 0);
			EntityID tempEntityId;
			if (SceneProps.Instance.Find(linkInstId, out tempEntityId))
				if (SceneProps.Instance.IsHeadVisible(tempEntityId))
					linkEntityId = tempEntityId;
			return new EntityIdNamed(linkEntityId, sLinkIdNamed.Name);
		}

		/// <summary>
		/// The return value of Find is not checked. sceneBindUniqueId is taken from whatever Find
		/// leaves in the out parameter.
		/// </summary>
		static SPermanentLinkIdNamed sceneBindUniqueIdByEntityId(EntityIdNamed entityIdNamed)
		{
			PermanentInstanceCadPartId linkInstId;
			SceneProps.Instance.Find(entityIdNamed.EntityId, out linkInstId);
			return new SPermanentLinkIdNamed()
			{
				sceneBindUniqueId = linkInstId.sceneBindUniqueId,
				Name = entityIdNamed.Name
			};
		}

		#endregion // Linking

		#region Conversion

		/// <summary>
		/// Uses the absolute world values by default. When the link entity is valid and has a
		/// transform, the link-local Bind values are transformed into world space instead.
		/// </summary>
		static ClashesAPI.Box convert(SBox sBox, EntityID linkEntityId)
		{
			var outCenter = sBox.Abs.Center;
			var outExt = sBox.Abs.Ext;
			var outUp = sBox.Abs.Up;
			var outRight = sBox.Abs.Right;
			var bind = SceneBuilder.Handle.project.bind3D;
			if (linkEntityId.IsValid && bind.GetTransform(linkEntityId, out var t2w, false))
			{
				outCenter = t2w.TransformPoint(sBox.Bind.Center);
				outExt = t2w.TransformVector(sBox.Bind.Ext);
				outUp = t2w.TransformVector(sBox.Bind.Up);
				outRight = t2w.TransformVector(sBox.Bind.Right);
			}
			// Extents are made positive because transforming a vector can flip signs. A reflected
			// transform could turn an extent of 2 into -2.
			outExt = new Vector3d(UnityEngine.Mathd.Abs(outExt.x), UnityEngine.Mathd.Abs(outExt.y), UnityEngine.Mathd.Abs(outExt.z));
			// Only the centre goes through the world-to-viewer conversion. The extent is copied as
			// is, and the axes are normalized.
			return new Box()
			{
				Center = bind.ConvertWorldToViewer(outCenter).toUnity2(),
				Ext = outExt.toUnity2(),
				Up = outUp.toUnity2().normalized,
				Right = outRight.toUnity2().normalized,
			};
		}

		static ClashesAPI.Camera convert(SCamera sCamera, EntityID linkEntityId)
		{
			var pos = sCamera.Abs.Pos;
			var forward = sCamera.Abs.Forward;
			var up = sCamera.Abs.Up;
			var bind = SceneBuilder.Handle.project.bind3D;
			if (linkEntityId.IsValid && bind.GetTransform(linkEntityId, out var t2w, false))
			{
				pos = t2w.TransformPoint(sCamera.Bind.Pos);
				forward = t2w.TransformVector(sCamera.Bind.Forward);
				up = t2w.TransformVector(sCamera.Bind.Up);
			}
			// Unlike the box conversion, the camera direction vectors are not normalized here.
			return new Camera()
			{
				Position = bind.ConvertWorldToViewer(pos).toUnity2(),
				Forward = forward.toUnity2(),
				Up = up.toUnity2(),
				Fov = sCamera.Fov,
			};
		}
		/// <summary>
		/// Builds both frames of the box. Abs holds the world position, and Bind holds the same
		/// values moved into the link's local frame by the inverse transform. With no usable link,
		/// Bind is a copy of the world values.
		/// </summary>
		static SBox convert(Box val, EntityID linkEntityId)
		{
			var bind = SceneBuilder.Handle.project.bind3D;

			var viewerPos = val.Center.ToVimVector3d();
			var ext = val.Ext.ToVimVector3d();
			var upDir = val.Up.ToVimVector3();
			var rightDir = val.Right.ToVimVector3();

			var worldPos = bind.ConvertViewerToWorld(viewerPos);

			var ret = new SBox()
			{
				Abs = new SBoxD()
				{
					Center = worldPos,
					Ext = ext,
					Up = upDir,
					Right = rightDir,
				}
			};
			if (linkEntityId.IsValid && bind.GetTransform(linkEntityId, out var w2t, false))
			{
				worldPos = w2t.TransformPointInv(worldPos);
				ext = w2t.TransformVectorInv(ext);
				upDir = w2t.TransformVectorInv(upDir);
				rightDir = w2t.TransformVectorInv(rightDir);
			}
			ret.Bind = new SBoxD()
			{
				Center = worldPos,
				Ext = ext,
				Up = upDir,
				Right = rightDir,
			};
			return ret;
		}
		/// <summary>
		/// Works like the SBox conversion: Abs holds world space, Bind holds link-local space or a
		/// world copy, and Fov is copied unchanged.
		/// </summary>
		static SCamera convert(ClashesAPI.Camera val, EntityID linkEntityId)
		{
			var bind = SceneBuilder.Handle.project.bind3D;

			var viewerPos = val.Position.ToVimVector3d();
			var forwardDir = val.Forward.ToVimVector3();
			var upDir = val.Up.ToVimVector3();

			var worldPos = bind.ConvertViewerToWorld(viewerPos);

			var ret = new SCamera()
			{
				Abs = new SCameraD()
				{
					Pos = worldPos,
					Forward = forwardDir,
					Up = upDir,
				}
			};
			if (linkEntityId.IsValid && bind.GetTransform(linkEntityId, out var w2t, false))
			{
				worldPos = w2t.TransformPointInv(worldPos);
				forwardDir = w2t.TransformVectorInv(forwardDir);
				upDir = w2t.TransformVectorInv(upDir);
			}
			ret.Bind = new SCameraD()
			{
				Pos = worldPos,
				Forward = forwardDir,
				Up = upDir,
			};
			ret.Fov = val.Fov;
			return ret;
		}

		#endregion // Conversion
	}
}
