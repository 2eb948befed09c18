/*
 * Runs the sync of a list of clash tests to the issue tracker as a frame-stepped process that
 * reports Progress and Details. ProcessRoutine reloads links, then drives the async SyncClashTests
 * loop by yielding each frame until it finishes, then restores link load state. Each test that
 * passes TestIsLockedOrLocal is loaded, synced, closed, committed and has its last-synced result
 * state stored. Progress for that work comes from the weights in GetClashTestMainProgress and
 * GetProgressAndText. Cancellation is checked between steps so a cancelled test still reaches the
 * commit.
 */
using amazon.lib;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

using ClashDetection;

public class SyncClashTestsProcess : ClashAutomationProcessBase
{
	private const float mainOperationPrc = 1.0f;
	private bool reviewedOnlyForManualTest;
	//============================
	// Test Process
	private const float testCheckoutPrc = 0.04f;
	/// <summary>
	/// With checkout and commit at 0.04 each, sync gets 1.0 - 0.04 - 0.04 = 0.92 of each test's
	/// share.
	/// </summary>
	private const float syncPrc = mainOperationPrc - testCheckoutPrc - testCommitPrc;
	private const float testCommitPrc = 0.04f;
	//============================

	//============================
	// Sync Process
	private const float changingExistingIssuesPersents = 0.3f;
	private const float newIssuesCreationPersents = 0.7f;
	//============================

	protected override string operationName => localizedStrings.syncToIT;
	protected override string operationNameXofYTest => localizedStrings.syncToITXofY;
	protected override ClashHelper.CD_Operation operationType => ClashHelper.CD_Operation.SYNC;

	public SyncClashTestsProcess(List<IClashesTest> clashTests, bool reviewedOnlyForManualTest, Action callback) : base(clashTests, callback) 
	{
		this.reviewedOnlyForManualTest = reviewedOnlyForManualTest;
	}

	protected override IEnumerable<float> ProcessRoutine()
	{
		//  Reload links here is necessary for test synchronisation in case if some of strategies requires 
		//  custom BIM360-doc files comparison.
		//  We use 1 case here: comparison before sync process (when test linking in the revit project is used)
		var tokenSrc = cancelTokenSrc;
		// Link loading reports its own progress, which is reset to 0 afterwards before syncing
		// starts.
		var loadingLinks = ReloadTheLinksIfAnyUnloaded(tokenSrc).GetEnumerator();
		while(loadingLinks.MoveNext())
		{
			Progress = loadingLinks.Current;
			yield return Progress;
		}

		Progress = 0.0f;

		//All the operations are cancellable
		if(!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
		{
			// The task runs on its own while this routine yields once per frame, so the caller
			// keeps receiving Progress until it completes.
			var avoidableTask = SyncClashTests(clashTests, ClashDetection.ClashTestsManager.eClashTestChangedField.None, cancelTokenSrc.Token, () => { });
			while(!avoidableTask.IsCompleted)
			{
				yield return Progress;
			}

			// A faulted sync stops the link-restore step and is only logged.
			if(avoidableTask.IsFaulted)
			{
				finishedWithError = true;
				Debug.LogException(avoidableTask.Exception);
			}
		}

		if(!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
		{
			Progress = 0.0f;
			var restoreLinksLoadState = RestoreLinksIsLoadState(cancelTokenSrc).GetEnumerator();
			while(restoreLinksLoadState.MoveNext())
			{
				Progress = restoreLinksLoadState.Current;
				yield return Progress;
			}
		}

		// Progress always ends at 1.0, whether the run completed, failed or was cancelled.
		Progress = mainOperationPrc;
		yield return Progress;
	}
	private async Task SyncClashTests(List<IClashesTest> tests, ClashTestsManager.eClashTestChangedField changedField, CancellationToken token, Action callback)
    {
	    // some vars are explicitly declared to avoid possible undefined behaviour 
		// with local functions changing main method's local variables.
	    StringBuilder detailBuilder = new StringBuilder();

		// Captured before the loop so per-test progress is added on top of where the routine
		// stood, which is 0 after the reset above.
		var beforeCycleProgress = Progress;

	    foreach(IClashesTest test in tests)
		{
		    if(token.IsCancellationRequested)
				break;

		    // The "X of Y" title is used only when there are two or more tests.
		    if(clashTests.Count >= 2)
				Operation = string.Format(this.operationNameXofYTest, currentTestIndex + 1, clashTests.Count);

			float alreadyCompletedTestsPersents = currentTestIndex / (float)clashTests.Count;
			RunTestStat totalStat = new RunTestStat(test.Name);

			// Copied per test so a flag added for one test does not carry into the next.
			var fieldForCurrentTest = changedField;

		    void RefreshProgressOnCycle(float testMainProgress)
			{
				// Example with 4 tests, currentTestIndex 1 and test progress 0.5: 0 + 1.0 × (0.25
				// + 0.5 / 4) = 0.375.
				Progress = beforeCycleProgress + mainOperationPrc * (alreadyCompletedTestsPersents + testMainProgress / clashTests.Count);
			}

			void RefreshProgressAndDetails()
		    {
			    GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out float newProgress);

			    Details = detailBuilder.ToString();
				RefreshProgressOnCycle(GetClashTestMainProgress(isCheckedOut: true, sync_Progress: newProgress));
		    }

			if(TestIsLockedOrLocal(test))
			{
				Details = $"\"{test.Name}\", {aux.UserText.Loading}";

				var loadResult = await ClashTestsManager.Instance.TryToLoadClashTestAsync(test, token);
				ResultInfo testResult = loadResult.Result;

				RefreshProgressOnCycle(GetClashTestMainProgress(isCheckedOut: true));

				// if test was canceled and had been checked out previously -> proceed to Relinquish
				if(testResult.IsOk && token.IsCancellationRequested)
					testResult = ResultInfo.CreateCanceled();

				if(testResult.IsOk)
				{
					currentTestProgress = new ProgressData(test.Name);
					// Polled with Task.Yield so progress and details refresh between checks while
					// the sync runs.
					var syncTask = Evvirel.Clashes.ClashesAPI.Instance.SyncITAsync(token, reviewedOnlyForManualTest, currentTestProgress, false);
					while(!syncTask.IsCompleted)
					{
						RefreshProgressAndDetails();
						await Task.Yield();
					}
					// Item1 is the sync result and Item2 holds the statistics merged into this
					// test's stats.
					testResult = syncTask.Result.Item1;
					totalStat.Add(syncTask.Result.Item2);
				}

				// if test was canceled and had been checked out previously -> proceed to Relinquish
				if(testResult.IsOk && token.IsCancellationRequested)
					testResult = ResultInfo.CreateCanceled();

				RefreshProgressOnCycle(GetClashTestMainProgress(isCheckedOut: true, sync_Progress: 1.0f));

				// The revision's result state is read before CloseTest, while the test is still
				// open.
				Guid newLastSyncITResultState = Guid.Empty;
				if(testResult.IsOk)
					newLastSyncITResultState = api.CurrentRevision.ResultState;

				// The test is closed only if this call loaded it.
				if(loadResult.Loaded)
				{
					api.CloseTest();
				}

				ResultInfo commitResult = default(ResultInfo);
				// The commit runs whenever the token is not cancelled, even if the sync failed.
				if(!token.IsCancellationRequested)
				{
					commitResult = ResultInfo.CreateOk();
					Details = $"\"{test.Name}\", {aux.UserText.ClashDetection_Relinquish}";
					Debug.Log($"SYNC: CommitTestAsync");
					commitResult = await api.CommitTestAsync(token, test);
					Debug.Log($"SYNC: CommitTestAsync - {commitResult.res.ToString()}");
					RefreshProgressOnCycle(GetClashTestMainProgress(isCheckedOut: true, sync_Progress: 1.0f, isCommited: true));
				}
				else
				{
					commitResult = ResultInfo.CreateCanceled();
				}

				// The last-synced state is stored only after a successful sync, and then marks the
				// changed field.
				if(testResult.IsOk)
				{
					Debug.Log($"SYNC: SetTestLastITSyncedResultStateAsync");
					testResult = await api.SetTestLastITSyncedResultStateAsync(token, test, newLastSyncITResultState);
					Debug.Log($"SYNC: SetTestLastITSyncedResultStateAsync - {testResult.res.ToString()}");
					if(testResult.IsOk)
						fieldForCurrentTest |= ClashTestsManager.eClashTestChangedField.LastITSyncResultState;

					if(testResult.IsOk && token.IsCancellationRequested)
						testResult = ResultInfo.CreateCanceled();
				}
				RefreshProgressOnCycle(GetClashTestMainProgress(isCheckedOut: true, sync_Progress: 1.0f, isCommited: true, isLastSyncSet: true));

				NotifyClashTestChanged(test.GUID, fieldForCurrentTest);

				LogTheOutcome(testResult, commitResult);

				totalStat.TestResult = testResult;
				totalStat.RelinquishResult = commitResult;
				stats.Add(totalStat);

				// currentTestIndex advances only for tests that enter this branch.
				currentTestIndex++;
			}
		}
	}

	/// <summary>
	/// Sums the weights of the finished steps. Example: checked out with sync at 0.5 gives 0.04 +
	/// 0.5 × 0.92 = 0.5, and adding a commit gives 0.54.
	/// </summary>
	private static float GetClashTestMainProgress(bool isCheckedOut = false,  float sync_Progress = 0.0f, bool isCommited = false, bool isLastSyncSet = false)
	{
		float mainProgress = 0.0f;
		if(isCheckedOut)
			mainProgress += testCheckoutPrc;

		mainProgress += sync_Progress * syncPrc;

		if(isCommited)
			mainProgress += testCommitPrc;

		if(isLastSyncSet)
			mainProgress += syncPrc;

		return mainProgress;
	}
	/// <summary>
	/// Rebuilds detailBuilder from scratch as the quoted test name plus a state message, and
	/// returns the sync fraction of the test in Progress.
	/// </summary>
	public static void GetProgressAndText(ProgressData currentTestProgress, StringBuilder detailBuilder, LocalizedStrings loc, ref bool loggedError, out float Progress)
	{
		void AddClashTestName(StringBuilder strBuilder)
		{
			strBuilder.Append($"\"{ currentTestProgress.clashTestName }\",");
		}
		void AddLineUpdatingIssues(StringBuilder strBuilder)
		{
			// Advanced automation takes priority. Updating existing issues is shown while that
			// part is below 1, and creation counts are shown after it.
			if(currentTestProgress.RunningAdvancedAutomation)
				strBuilder.Append(loc.runningAdvancedAutomation);
			else if(currentTestProgress.changeExistingIssuesInIT_Progress < 1.0f)
			{
				if(currentTestProgress.stats.screenshotsTaken > 0)
					strBuilder.Append(string.Format(loc.closingUpdatingIssuesScreenshots, currentTestProgress.stats.screenshotsTaken));
				else
					strBuilder.Append(loc.closingUpdatingIssues);
			}
			else
			{
				if(currentTestProgress.toCreateNewIssues > currentTestProgress.createdNewIssues)
					strBuilder.Append(string.Format(loc.creatingNewIssues, currentTestProgress.createdNewIssues, currentTestProgress.toCreateNewIssues));
				else
					strBuilder.Append(loc.processing);
			}
		}

		Progress = 0.0f;

		var detBuilder = detailBuilder;
		detBuilder.Clear();

		AddClashTestName(detBuilder);
		detBuilder.Append(" ");

		switch(currentTestProgress.state)
		{
			// Loading issues leaves Progress at 0.
			case ProgressState.LOADING_ISSUES:
				detBuilder.Append(loc.loadingIssues);
				break;
			case ProgressState.PROCESSING_ISSUES:
				// Example: existing issues done (1.0) and 2 of 4 new issues created gives 0.3 +
				// 0.5 × 0.7 = 0.65. With no new issues to create, a flat 0.35 is added, so 0.5 on
				// existing issues gives 0.15 + 0.35 = 0.5.
				Progress = currentTestProgress.changeExistingIssuesInIT_Progress * SyncClashTestsProcess.changingExistingIssuesPersents;
				if(currentTestProgress.toCreateNewIssues > 0)
					Progress += (currentTestProgress.createdNewIssues / (float)currentTestProgress.toCreateNewIssues) * SyncClashTestsProcess.newIssuesCreationPersents;
				else
					Progress += 0.35f;

				detBuilder.Append(" ");
				AddLineUpdatingIssues(detBuilder);
				break;
			// Unexpected state: show an error message and exit
			default:
				// loggedError is passed by ref so an unexpected state is logged only once across
				// repeated calls.
				if(!loggedError)
				{
					loggedError = true;
					Debug.LogError($"unexpected progress state {currentTestProgress.state}");
				}
				break;
		}
	}
}
