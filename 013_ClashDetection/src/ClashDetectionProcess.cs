/*
 * Runs clash detection for a list of clash tests as an iterator that yields a progress fraction on
 * each step, so the caller can advance it frame by frame. ProcessRoutine reloads unloaded links,
 * locks the tests, checks issues, runs the tests and restores link load states. It polls each
 * async task and yields until that task completes, and it skips later steps once finishedWithError
 * is set or the token is cancelled. RunClashTests loads, runs, closes and commits each test. While
 * a test runs, GetProgressAndText turns its ProgressData into detail text and a fraction.
 * Progress, Details, Operation, currentTestIndex and stats are shared state that both methods
 * write.
 */
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using amazon.lib;
using System.Text;
using ClashDetection;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

/// <summary>
/// Handles all steps of Clash Detection operation
/// </summary>
public class ClashDetectionProcess : ClashAutomationProcessBase
{
    protected override string operationName { get => localizedStrings.clashDetection; }
    protected override string operationNameXofYTest { get => localizedStrings.clashDetectionXofY; }

    protected override ClashHelper.CD_Operation operationType => ClashHelper.CD_Operation.RUN;

    //Percents for progress bar
    private const float lockTestsPrc = 0.04f; //4%
    private const float checkManualIssuesPrc = 0.04f; //4%
    /// <summary>
    /// 1 - (0.04 + 0.04) = 0.92, the share left after locking and the issue check.
    /// </summary>
    private const float mainOperationPrc = 1f - (lockTestsPrc + checkManualIssuesPrc); //total 92%

    private const float testCheckoutPrc = 0.04f; //4%
    /// <summary>
    /// Refers to testCommitPrc, which is declared below; C# constants may do so. Checkout 0.04 +
    /// detection 0.92 + commit 0.04 make up one test's full share of 1.
    /// </summary>
    private const float clashDetectionPrc = 1f-(testCheckoutPrc + testCommitPrc); //total 92%
    private const float testCommitPrc = 0.04f; //4%

    //Smaller percents for Clash Detection progress bar (these all together must be 1f)
    private const float loadingIssuesPrc = 0.1f; //10%

    /// <summary>
    /// Loading 0.1, clashing 0.6, grouping 0.1 and existing issues 0.2 together make 1 for a single
    /// run. GetProgressAndText reports at most 0.8 (at PROCESSING_ISSUES), and the jump to 1 comes
    /// when RunClashTests calls SetTestProgress with 1 after the run.
    /// </summary>
    private const float clashingPrc = 0.59999996f; //60%
    private const float groupingPrc = 0.1f; //10%
    
    private const float existingIssuesPrc = 0.2f; //20%

    public ClashDetectionProcess(List<IClashesTest> clashTests, Action callback) : base(clashTests, callback)
    {
        
    }

    /// <summary>
    /// Every yield hands back the current Progress. Each step after the link reload is guarded by
    /// the same error and cancellation check, so one failure skips all the steps that follow it.
    /// </summary>
    protected override IEnumerable<float> ProcessRoutine()
    {
        // so the links can be opened and all pieces can be placed
        foreach(var loadingLinks in ReloadTheLinksIfAnyUnloaded(cancelTokenSrc)) 
        {
            Progress = loadingLinks;
            yield return Progress;
        }
        
        // this must be 0 because we want to halt when it's done (for outside calculations)
        Progress = 0;
		
        // locking
        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            // Stays as a task so the loop below can keep yielding and the UI stays responsive
            // while the lock is requested.
            Task<(Result result, string errorMsg)> lockTask = 
                ClashTestsManager.Instance.RequestLockClashTests(cancelTokenSrc.Token, clashTests);
            Details = aux.UserText.ClashDetection_ResultsPanel_Checkout;
			
            while (!lockTask.IsCompleted)  
                yield return Progress;
			
            // Set whatever the lock result is, so a failure still shows the 4% step as done.
            Progress = lockTestsPrc;
			
            switch (lockTask.Result.result)
            {
                // USER_CANCEL counts as success here; the cancellation token check stops the later
                // steps instead.
                case amazon.lib.Result.OK:
                case amazon.lib.Result.USER_CANCEL:
                    //OK;
                    break;
                default:
                {
                    finishedWithError = true;
                    bool handledError = false;
                    //reporting error to user 
                    string resultMsg = lockTask.Result.errorMsg;
                    // A null message is replaced by an empty string before the warning is shown.
                    aux.Trace.Instance.Warning(resultMsg ?? "",
                        aux.UserText.Cancel, () =>
                        {
                            handledError = true;
                        });
					
                    // Holds the routine until the user dismisses the warning, whose callback sets
                    // handledError.
                    while (!handledError)
                        yield return Progress;
                    break;
                }
            }
        }

        // loading issues
        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            Task<ResultInfo> loadIssuesTask = ClashTestsManager.Instance.CheckManualRemovedClosedReopenedIssues(cancelTokenSrc.Token, clashTests);
            Details = aux.UserText.Loading;
            while(!loadIssuesTask.IsCompleted) 
                yield return Progress;
            
            // Adds to the 0.04 from locking, so Progress reaches 0.08 before the tests run.
            Progress += checkManualIssuesPrc;
            if(!loadIssuesTask.Result.IsOk && !loadIssuesTask.Result.IsUserCancel) 
            {
                finishedWithError = true;
                bool handledError = false;
                aux.Trace.Instance.Warning(aux.UserText.ClashDetection_CantLoadIssues,
                               aux.UserText.Cancel, () =>
                               {
                                   handledError = true;
                               });
				
                while(!handledError) 
                    yield return Progress;                
            }
        }

        // running the clahs detection
        if(!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
        {
            // Polled by yielding instead of awaiting, because this method is an iterator.
            Task runTests = RunClashTests(clashTests, ClashTestsManager.eClashTestChangedField.ResultState, cancelTokenSrc.Token, () => { });
            
            while(!runTests.IsCompleted) 
                yield return Progress;

            // Logs the exception and marks the error, which also skips restoring the link load
            // states.
            if (runTests.IsFaulted)
            {
                finishedWithError = true;
                Debug.LogException(runTests.Exception);
            }
        }

        // if we pre-loaded links that had a higher load state, we need to put them back
        if (!finishedWithError && !cancelTokenSrc.IsCancellationRequested)
	{
		// The restore enumerable reports its own fraction from 0, as the link reload did.
		Progress = 0;
		foreach(var restoreLinksLoadState in RestoreLinksIsLoadState(cancelTokenSrc)) {
			Progress = restoreLinksLoadState;
			yield return Progress;
		}
	}
	
        // The routine ends at 1 even after an error or a cancellation.
        Progress = 1f;
        yield return Progress;
    }

    private async Task RunClashTests(List<IClashesTest> tests, 
        ClashTestsManager.eClashTestChangedField changedField, CancellationToken token, Action callback)
    {
		
        // Captured once, so every per-test value is an offset from it, e.g. 0.08 after locking and
        // the issue check.
        float beforeCycleProgress = Progress;
        float aggregateCompletedTestsPrc;
        
        StringBuilder strBuilder = new StringBuilder();

        foreach (IClashesTest test in tests)
        {
	    // Cancelling leaves the remaining tests unprocessed, with no stat recorded for them.
	    if (token.IsCancellationRequested) break;
	    
            // Uses the clashTests field and currentTestIndex, not the tests parameter, for the "X
            // of Y" text.
            if (clashTests.Count >= 2)
                Operation = string.Format(operationNameXofYTest, currentTestIndex + 1, clashTests.Count);
            
            // For example, with 4 tests and currentTestIndex 1 this gives 0.25.
            aggregateCompletedTestsPrc = (float) currentTestIndex / clashTests.Count; // percentage of already completed tests

            //Run each clash test separately
            RunTestStat stat = new RunTestStat(test.Name);

            // Tests that are neither locked nor local get no stat and do not advance
            // currentTestIndex.
            if (TestIsLockedOrLocal(test))
            {
                //Loading current test, if needed
                Details = "\""+test.Name+"\", "+ aux.UserText.Loading;

                ClashTestsManager.LoadClashResult loadRes = 
                    await ClashTestsManager.Instance.TryToLoadClashTestAsync(test, token);
                ResultInfo res = loadRes.Result;
                SetTestProgress(true, 0f, false); //4% of CheckOut phase
                
                
                // A load that succeeded while the token was cancelled is recorded as a user
                // cancel.
                if(res.IsOk && token.IsCancellationRequested) res = new ResultInfo(amazon.lib.Result.USER_CANCEL);

                //Running test

                if (res.IsOk)
                {
                    currentTestProgress = new ProgressData(test.Name);
                    // currentTestProgress is filled by the run while the loop reads it, once per
                    // Task.Yield.
                    var t = api.RunTestAsync(token, false, currentTestProgress);

                    while (!t.IsCompleted)
                    {
                        GetProgressAndText(currentTestProgress, strBuilder, localizedStrings,
                            ref loggedError, out var currentProgress);
                        Details = strBuilder.ToString();
                        SetTestProgress(true, currentProgress, false);
                        await Task.Yield();
                    }

                    // Item1 is the run's result and Item2 is its statistics, which are added to
                    // this test's stat.
                    res = t.Result.Item1;
                    stat.Add(t.Result.Item2);
                }

                if (res.IsOk && token.IsCancellationRequested) res = new ResultInfo(amazon.lib.Result.USER_CANCEL);
                SetTestProgress(true, 1f, false);
				
                // The test is closed only when this call loaded it.
                if (loadRes.Loaded)
                    api.CloseTest();

                //committing issues
                ResultInfo res_commit;

                // The commit runs whenever the token is not cancelled, even if the run itself
                // failed.
                if(!token.IsCancellationRequested) 
                {
                    res_commit = new ResultInfo(amazon.lib.Result.OK); //test result code is unaffected	
                    Details = "\""+test.Name+"\", " + aux.UserText.ClashDetection_Relinquish;
                    using (var _ = LogStopwatch.New("CD: CommitTestAsync"))
                    {
                        res_commit = await api.CommitTestAsync(token, test);
                        _.ExtInfo = $"(res={res_commit.res})";
                    }
                    // The test's full share is now reached: 0.04 + 0.92 + 0.04.
                    SetTestProgress(true, 1f, true);
                } 
                else
                {
                    res_commit = new ResultInfo(amazon.lib.Result.USER_CANCEL);
                }
                
                //Raises event to notify about changes
                NotifyClashTestChanged(test.GUID, changedField);

                //Logging ending result
                LogTheOutcome(res, res_commit);
                stat.TestResult = res;
                stat.RelinquishResult = res_commit;

                stats.Add(stat);
                // Incremented only after the stat is stored, so the aggregate fraction counts only
                // finished tests.
                ++currentTestIndex;
            }
        }


        // Returns the fraction of one test done. For example, checked out with CD_progress 0.5 and
        // not committed gives 0.04 + 0.46 = 0.5.
        float GetClashTestMainProgress(bool isCheckedOut = false, float CD_progress = 0f, bool isCommited = false) 
        {
            float res = 0f;
            if (isCheckedOut) res += testCheckoutPrc;
            res += CD_progress * clashDetectionPrc;
            if (isCommited) res += testCommitPrc;
            return res;
        }

        void SetTestProgress(bool isCheckedOut, float CD_progress, bool isCommited)
        {
            // Example: beforeCycleProgress 0.08, 2 tests, index 1 (aggregate 0.5) and a test
            // fraction of 0.5 give 0.08 + 0.92 × (0.5 + 0.25) = 0.77. The last test's commit gives
            // 0.08 + 0.92 × 1 = 1.
            Progress = beforeCycleProgress + (clashDetectionPrc) *
                       (aggregateCompletedTestsPrc + (GetClashTestMainProgress(isCheckedOut, CD_progress, isCommited)) / clashTests.Count);
        }
    }

    /// <summary>
    /// Rebuilds the detail text from scratch on every call and outputs the run's fraction from 0 to
    /// 0.8. loggedError is held by the caller, so an unexpected state is logged only once per
    /// caller flag.
    /// </summary>
    public static void GetProgressAndText(ProgressData currentTestProgress, StringBuilder detailBuilder, LocalizedStrings loc,
                                          ref bool loggedError, out float Progress) 
    {
        Progress = 0f;
        detailBuilder.Clear();
        AddClashTestName();
        detailBuilder.Append(" ");
        switch (currentTestProgress.state)
        {
            case ProgressState.LOADING_ISSUES:
                detailBuilder.Append(loc.loadingIssues);
                break;
            case ProgressState.CLASH_DETECTION:
                // Squaring makes early progress move slowly. For example, clashing 0.5 gives 0.1 +
                // 0.6 × 0.25 = 0.25.
                Progress = loadingIssuesPrc + clashingPrc * Mathf.Pow((float) currentTestProgress.clashing.Value, 2);
                detailBuilder.Append(loc.detecting);
                detailBuilder.Append(" ");
                AddLineClashesFound();
                break;
            case ProgressState.GROUPING:
                // For example, grouping 0.5 gives 0.1 + 0.6 + 0.05 = 0.75.
                Progress = loadingIssuesPrc + clashingPrc + groupingPrc * currentTestProgress.grouping_Progress;
                AddLineClashesFound();
                detailBuilder.Append(" ");
                detailBuilder.Append(loc.grouping);
                break;
            case ProgressState.PROCESSING_ISSUES:
                // Fixed at 0.8 while issues are processed.
                Progress = loadingIssuesPrc + clashingPrc + groupingPrc;
                AddLineClashesFound();
                detailBuilder.Append(" ");
                AddLineUpdatingIssues();
                break;
            default:
                // Any other state leaves Progress at 0 and the text with only the test name.
                if (!loggedError)
                {
                    loggedError = true;
                    Debug.LogError($"unexpected progress state {currentTestProgress.state}");
                }
                break;
        }

        void AddClashTestName()
        {
            detailBuilder.Append("\"" + currentTestProgress.clashTestName + "\",");
        }

        void AddLineUpdatingIssues()
        {
            // The screenshot variant is used only when at least one screenshot was taken.
            if (currentTestProgress.stats.screenshotsTaken > 0) 
                detailBuilder.Append(string.Format(loc.closingUpdatingIssuesScreenshots, currentTestProgress.stats.screenshotsTaken));
            else 
                detailBuilder.Append(loc.closingUpdatingIssues);
        }

        void AddLineClashesFound()
        {
            // Shows both totals when they differ; otherwise only the new-clash count.
            if(currentTestProgress.progressClashesFound != currentTestProgress.progressNewClashesFound)
            {
                detailBuilder.Append(string.Format(loc.clashesFoundSomeNew, currentTestProgress.progressClashesFound, currentTestProgress.progressNewClashesFound));
            } else 
            {
                detailBuilder.Append(string.Format(loc.newClashesFound, currentTestProgress.progressNewClashesFound));
            }
        }
    }
}
