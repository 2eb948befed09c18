/*
 * Runs a list of clash tests through four stages: lock them, check manually changed issues, run
 * and sync each test, then restore link load state. The caller pumps ProcessRoutine as an iterator
 * and receives a progress value between 0 and 1 at each step. While an async task is pending, the
 * iterator polls its IsCompleted and yields. RunAndSyncClashTests advances the shared Progress,
 * Details and Operation members itself, weighting each stage with GetClashTestMainProgress. A
 * stage runs only if no earlier stage set finishedWithError and no cancellation was requested.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using static Evvirel.Clashes.ClashesAPI;
using amazon.lib;

public class ClashDetectionAndSyncProcess : ClashAutomationProcessBase
{
    /// <summary>
    /// The outer stages weigh lock 0.03, manual-issue check 0.03 and mainOperationPrc 0.94 for all
    /// per-test work, so the three add up to about 1.
    /// </summary>
    private const float  lockTestsPrc = 0.03f;
    private const float  checkManualIssuesPrc = 0.03f;
    /// <summary>
    /// Receives a copy of Progress just before each yield.
    /// </summary>
    private float lastProgressValue;
    private const float  mainOperationPrc = 0.94000006f;
    /// <summary>
    /// These five weights split one test's share of mainOperationPrc: checkout 0.04, detection 0.3,
    /// sync about 0.58, commit 0.04 and last-sync upload 0.04.
    /// </summary>
    private const float  testCheckoutPrc = 0.04f;
    private const float  clashDetectionPrc = 0.3f;
    private const float  syncPrc = 0.5799999f;
    private const float testCommitPrc = 0.04f;
    private const float testUploadLastSyncPrc = 0.04f;
    /// <summary>
    /// Passed unchanged to SyncITAsync for every synced test.
    /// </summary>
    private bool reviewedOnlyForManualTest;

    protected override string operationName => localizedStrings.runAndSync;
    protected override string operationNameXofYTest => localizedStrings.runAndSyncXofY;
    protected override ClashHelper.CD_Operation operationType => ClashHelper.CD_Operation.RUN_SYNC;
    public ClashDetectionAndSyncProcess(List<IClashesTest> clashTests, bool reviewedOnlyForManualTest, Action callback) : base(clashTests, callback)
    {
        this.reviewedOnlyForManualTest = reviewedOnlyForManualTest;

    }

    /// <summary>
    /// Nothing here sleeps, so each poll of a pending task hands control back to the caller with an
    /// unchanged Progress.
    /// </summary>
    protected override IEnumerable<float> ProcessRoutine()
    {
        yield return Progress;
        foreach (var coroutineValue in ReloadTheLinksIfAnyUnloaded(cancelTokenSrc))
        {
            Progress = coroutineValue;
            lastProgressValue = Progress;
            yield return Progress;
        }

        // The reload enumerator's values do not count toward this process's progress, so Progress
        // restarts at 0.
        Progress = 0;

        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            Details = aux.UserText.ClashDetection_ResultsPanel_Checkout;
            // Item1 of the result is the status and Item2 the message shown in the warning.
            var requestLockClashTests = ClashDetection.ClashTestsManager.Instance.RequestLockClashTests(cancelTokenSrc.Token, clashTests);
            while (!requestLockClashTests.IsCompleted)
            {
                Progress = 0;
                lastProgressValue = Progress;
                yield return Progress;
            }

            // A user_cancel status is not treated as an error here.
            if (requestLockClashTests.Result.Item1 != amazon.lib.Result.ok && requestLockClashTests.Result.Item1 != amazon.lib.Result.user_cancel)
            {
                bool handledError = false;
                finishedWithError = true;

                // The warning's callback sets handledError, and the loop keeps yielding until the
                // user dismisses it. finishedWithError has already been set, so the later stages
                // are skipped.
                aux.Trace.Instance.Warning(requestLockClashTests.Result.Item2,
                                            aux.UserText.Cancel, () => { handledError = true; });
                while (!handledError)
                {
                    yield return Progress;
                    lastProgressValue = Progress;
                }
            }

            Progress = lockTestsPrc;
        }

        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            Details = aux.UserText.Loading;
            var checkManualIssuesOperation = ClashDetection.ClashTestsManager.Instance.CheckManualRemovedClosedReopenedIssues(cancelTokenSrc.Token, clashTests);
            while (!checkManualIssuesOperation.IsCompleted)
            {
                Progress = lockTestsPrc;
                lastProgressValue = Progress;
                yield return Progress;
            }

            if (!checkManualIssuesOperation.Result.IsOk && !checkManualIssuesOperation.Result.IsUserCancel)
            {
                bool handledError = false;
                finishedWithError = true;
                aux.Trace.Instance.Warning(aux.UserText.ClashDetection_CantLoadIssues, aux.UserText.Cancel, () => { handledError = true; });
                while (!handledError)
                {
                    yield return Progress;
                    lastProgressValue = Progress;

                }
            }

            // Progress is now 0.06, the starting point that RunAndSyncClashTests captures.
            Progress = lockTestsPrc + checkManualIssuesPrc;
        }

        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            var runJob = RunAndSyncClashTests(clashTests, ClashDetection.ClashTestsManager.eClashTestChangedField.ResultState, cancelTokenSrc.Token, () => { });
            while (!runJob.IsCompleted)
            {
                // RunAndSyncClashTests moves Progress itself as each test runs and syncs.
                lastProgressValue = Progress;
                yield return Progress;
            }

            // A faulted task only logs its exception, and Progress stays where the task left it.
            if (runJob.IsFaulted)
            {
                finishedWithError = true;
                UnityEngine.Debug.LogException(runJob.Exception);
            }
        }

        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            // Link state is restored only on the success path, and the restore enumerator drives
            // Progress from 0 again.
            Progress = 0;
            foreach (var coroutineValue in RestoreLinksIsLoadState(cancelTokenSrc))
            {
                Progress = coroutineValue;
                lastProgressValue = Progress;
                yield return Progress;
            }
        }
        // Progress is reported as 1 however the routine ended, including after errors or
        // cancellation.
        Progress = 1f;
        yield return Progress;
    }

    /// <summary>
    /// Each test's progress is beforeCycleProgress + 0.94 × (completed/count +
    /// stageProgress/count). For example, with 2 tests and the second test finished detecting: 0.06
    /// + 0.94 × (0.5 + 0.34/2) ≈ 0.69. The loop walks the tests parameter, but the count and index
    /// come from the clashTests and currentTestIndex members.
    /// </summary>
    private async Task RunAndSyncClashTests(List<IClashesTest> tests, ClashDetection.ClashTestsManager.eClashTestChangedField changedField, CancellationToken token, Action callback)
    {
        StringBuilder detailBuilder = new StringBuilder();
        float beforeCycleProgress = Progress;

        foreach (var test in tests)
        {
            // Tests after a cancellation get no stats entry.
            if (token.IsCancellationRequested) break;
            // The title is shown only for two or more tests, for example index 1 of 3 is formatted
            // with 2 and 3.
            if (clashTests.Count >= 2)
                Operation = string.Format(operationNameXofYTest, currentTestIndex + 1, clashTests.Count);

            float alreadyCompletedTestsPersents = (float)currentTestIndex / (float)clashTests.Count;


            RunTestStat totalStat = new RunTestStat(test.Name);
            var fieldForCurrentTest = changedField;

            // Tests that fail this check are skipped without an entry in stats.
            if (TestIsLockedOrLocal(test))
            {
                Details = "\"" + test.Name + "\", " + aux.UserText.Loading;
                var loadResult = await ClashDetection.ClashTestsManager.Instance.TryToLoadClashTestAsync(test, token);
                ResultInfo testResult = loadResult.Result;
                // Once the load returns, the test counts as checked out, which is its first 0.04.
                Progress = beforeCycleProgress + mainOperationPrc *
                    (alreadyCompletedTestsPersents +
                        GetClashTestMainProgress(true) / clashTests.Count);

                // An ok result is turned into user_cancel when cancellation was requested, so the
                // following stages are skipped. The same check comes back after each stage.
                if (testResult.IsOk && token.IsCancellationRequested) testResult = new ResultInfo(amazon.lib.Result.user_cancel);

                #region Run
                if (testResult.IsOk)
                {
                    currentTestProgress = new ProgressData(test.Name);
                    var runTestOperation = Evvirel.Clashes.ClashesAPI.Instance.RunTestAsync(token, true, currentTestProgress);
                    // Each pass reads currentTestProgress, rebuilds Details and Progress from it,
                    // and yields to let the run advance.
                    while (!runTestOperation.IsCompleted) //WAIT FOR THE MAIN TEST
                    {
                        ClashDetectionProcess.GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out float mainProgress);
                        Details = detailBuilder.ToString();
                        Progress = beforeCycleProgress + mainOperationPrc * (alreadyCompletedTestsPersents + GetClashTestMainProgress(true, mainProgress, isCommited: false) / clashTests.Count);
                        await Task.Yield();
                    }

                    testResult = runTestOperation.Result.Item1;
                    totalStat.Add(runTestOperation.Result.Item2);
                }

                if (testResult.IsOk && token.IsCancellationRequested) testResult = new ResultInfo(amazon.lib.Result.user_cancel);
                #endregion

                #region Sync
                // The detection share is counted as complete even if the run failed or was
                // skipped.
                Progress = beforeCycleProgress + mainOperationPrc *
                    (alreadyCompletedTestsPersents +
                        GetClashTestMainProgress(true, 1f, sync_Progress: 0, isCommited: false) / clashTests.Count);
                if (testResult.IsOk)
                {
                    // A fresh ProgressData keeps the sync stage from reading the run's leftover
                    // progress.
                    currentTestProgress = new ProgressData(test.Name);
                    var syncOperation_ = Evvirel.Clashes.ClashesAPI.Instance.SyncITAsync(token, reviewedOnlyForManualTest, currentTestProgress, true);
                    while (!syncOperation_.IsCompleted) //WAIT FOR THE MAIN TEST
                    {
                        SyncClashTestsProcess.GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out float mainProgress);
                        Details = detailBuilder.ToString();
                        Progress = beforeCycleProgress + mainOperationPrc *
                    (alreadyCompletedTestsPersents +
                        GetClashTestMainProgress(true, 1f, mainProgress, isCommited: false) / clashTests.Count);

                        await Task.Yield();
                    }

                    testResult = syncOperation_.Result.Item1;
                    totalStat.Add(syncOperation_.Result.Item2);
                }

                if (testResult.IsOk && token.IsCancellationRequested) testResult = new ResultInfo(amazon.lib.Result.user_cancel);
                #endregion

                Progress = beforeCycleProgress + mainOperationPrc *
                    (alreadyCompletedTestsPersents +
                        GetClashTestMainProgress(true, 1f, 1f, isCommited: false) / clashTests.Count);

                // The value stays Guid.Empty unless the run and sync succeeded, and it is uploaded
                // only in that case.
                Guid newLastSyncITResultState = Guid.Empty;

                if (testResult.IsOk)
                {
                    // The value is read from the opened revision, so it has to come before
                    // CloseTest.
                    newLastSyncITResultState = api.CurrentRevision.ResultState;
                }

                // The test is closed only when Loaded reports that this load opened it.
                if (loadResult.Loaded)
                {
                    api.CloseTest();
                }

                ResultInfo commitResult;

                // The commit releases the test even after a failed run or sync, but it is skipped
                // on cancellation and recorded as user_cancel instead.
                if (!token.IsCancellationRequested)
                {
                    commitResult = new ResultInfo(amazon.lib.Result.ok);
                    Details =  "\"" + test.Name + "\", " + aux.UserText.ClashDetection_Relinquish;

                    UnityEngine.Debug.Log("CD and SYNC: CommitTestAsync");
                    commitResult = await api.CommitTestAsync(token, test);
                    UnityEngine.Debug.Log($"CD and SYNC: CommitTestAsync - {commitResult.res}");

                    Progress = beforeCycleProgress + mainOperationPrc *
                        (alreadyCompletedTestsPersents +
                            GetClashTestMainProgress(true, 1f, 1f, isCommited: true) / clashTests.Count);
                }
                else
                {
                    commitResult = new ResultInfo(amazon.lib.Result.user_cancel);
                }

                // On a successful upload, LastITSyncResultState is added to the fields reported as
                // changed.
                if (testResult.IsOk)
                {
                    UnityEngine.Debug.Log("CD and SYNC: SetTestLastITSyncedResultStateAsync");
                    testResult =
                       await api.SetTestLastITSyncedResultStateAsync(token, test, newLastSyncITResultState);
                    UnityEngine.Debug.Log($"CD and SYNC: SetTestLastITSyncedResultStateAsync - {testResult.res}");
                    if (testResult.IsOk)
                        fieldForCurrentTest |= ClashDetection.ClashTestsManager.eClashTestChangedField.LastITSyncResultState;

                    if (testResult.IsOk && token.IsCancellationRequested) testResult = new ResultInfo(amazon.lib.Result.user_cancel);
                }

                // The test's whole share is counted as done whatever the outcomes were, so the
                // next test starts from a clean boundary.
                Progress = beforeCycleProgress + mainOperationPrc *
                    (alreadyCompletedTestsPersents +
                        GetClashTestMainProgress(true, 1f, 1f, isCommited: true, isLastSyncSet: true) / clashTests.Count);

                // Listeners receive ResultState, plus LastITSyncResultState when the upload
                // succeeded.
                NotifyClashTestChanged(test.GUID, fieldForCurrentTest);

                LogTheOutcome(testResult, commitResult);

                // The run/sync result and the commit result are stored separately, so a failed run
                // with a successful commit stays visible.
                totalStat.TestResult = testResult;
                totalStat.RelinquishResult = commitResult;
                stats.Add(totalStat);

                // The index advances only for tests that were processed, and it feeds the next
                // test's completed fraction and "X of Y" title.
                currentTestIndex++;
            }
        }
    }

    //Progress Helper Methods

        private static float GetClashTestMainProgress(bool isCheckedOut = false, float CD_progress = 0, float sync_Progress = 0, bool isCommited = false, bool isLastSyncSet = false)
    {
        // All flags set with both progress values at 1 gives exactly 1.
        float testProgress = 0;
        if (isCheckedOut)
        {
            testProgress += testCheckoutPrc;
        }

        // Both progress values range from 0 to 1 and are scaled by their weights. For example,
        // checked out with detection half done gives 0.04 + 0.5 × 0.3 = 0.19.
        testProgress += CD_progress * clashDetectionPrc;
        testProgress += sync_Progress * syncPrc;

        if (isCommited)
        {
            testProgress += testCommitPrc;
        }

        if (isLastSyncSet)
        {
            testProgress += testUploadLastSyncPrc;
        }
        return testProgress;
    }

}
