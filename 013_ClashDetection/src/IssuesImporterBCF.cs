/*
 * Imports issues from a BCF file on a background task while a progress screen shows how far it has
 * got. Import allows one run per instance. StartProcessInProgressScreen creates a ProgressAsync
 * whose callback copies each report into the shared progress field, then hands the enumerator from
 * ActionWithProgress to the progress screen. The task runs vim.Marker.api.ImportFromBCF and queues
 * the finish callback onto the main thread. Until then the enumerator keeps yielding the latest
 * progress. The screen's cancel and abort callbacks request cancellation while the task is still
 * running, and abort also reverts the feature state.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
public class IssuesImporterBCF
{
    private float progress = 0;
    private ralveto.ProgressAsync progressAsync;

    /// <summary>
    /// Set on the first Import; a second call only logs an error, because progressAsync and
    /// progress hold the state of a single run.
    /// </summary>
    private bool used = false;

    public void Import(string path)
    {
        if (used)
        {
            Debug.LogError("Exception: this class is already used, make a new one");
            return;
        }
        used = true;
        StartProcessInProgressScreen(path);
    }

    private void StartProcessInProgressScreen(string path)
    {
        progressAsync = new ralveto.ProgressAsync((p) =>
        {
            // Runs when the import reports progress; the enumerator reads this field on each step.
            progress = p.Get();
        }, true);

        // Calling an iterator runs none of its body yet, so the task only starts when the progress
        // screen first advances the enumerator.
        var function = ActionWithProgress(path);

        ui.screens.ProgressScreen.Run(function, (@async.UserDecisionEnum result) =>
        {
            if (progressAsync != null && !progressAsync.TaskEnded)
            {
                progressAsync.CancelRequest();
            }
        }, (@async.IEnumerableProcess proc) =>
        {
            if (progressAsync != null && !progressAsync.TaskEnded)
            {
                progressAsync.CancelRequest();
            }
            Singleton<application.logic.FeaturesController>.Instance.RevertState();
                
        }, true);   
    }

    private IEnumerable<float> ActionWithProgress(string path)
    {
        bool finished = false;

        // Runs on the main thread; it sets both flags the loop below waits on, and it reports any
        // rejected issues even when the overall result is OK.
        Action<vim.MarkerAPI.ImportFromBCFResult> finish = res =>
        {
            finished = true;
            progressAsync.TaskEnded = true;
            progress = 1;
            if (res.Stats.Rejected > 0)
                LSingleton<messagesqueue.MessagesQueue>.Instance.AddSimpleMessage(messagesqueue.Severity.Error,
                    UserText.IssueTracker,
                    UserText.FailedToImportXIssuesFromBCFDueToFormatErrors,
                    res.Stats.Rejected);

            if(!res.Result.IsOk)
            {
                if(!res.Result.IsUserCancel)
                {
                    Trace.Error(string.Format(UserText.GetLocalizedString("An error occurred while importing file '{0}'"), path));
                }
                Debug.LogError("import result NOT OK: " + res.Result.res);
            }
        };

        // May be null when SceneBuilder.Instance is null, which is why Finish is called with ?.
        // below.
        var envBCF = SceneBuilder.Instance?.TreeModel.CreateEnvBCFImpl(progressAsync);

        Task.Run(delegate ()
        {
            // A default result that the catch block fills in if ImportFromBCF throws.
            vim.MarkerAPI.ImportFromBCFResult res = new vim.MarkerAPI.ImportFromBCFResult();
            try
            {
                res = vim.Marker.api.ImportFromBCF(envBCF, path, progressAsync);
            }
            catch (Exception e)
            {
                res.Result = new amazon.lib.ResultInfo(amazon.lib.Result.ErrorPredefined, e.Message, e);
                Debug.LogError(string.Format("ImportFromBCFAsync {0}", e));
            }
            finally
            {
                // Finish runs whether the import returns or throws.
                envBCF?.Finish();
            }

            amazon.lib.Log.Write(string.Format("ImportFromBCFAsync result: {0}", res.Result));

            // finish touches the message queue and the progress state, so it is queued for the
            // main thread rather than run on this worker thread.
            vim.MainThreadActions.Add(() => finish(res));

        });

        ui.screens.ProgressScreen.OperationName = UserText.Importing;
        ui.screens.ProgressScreen.Information = string.Empty;

        // Yields the current fraction once per step, for example 0.4 repeatedly, until finish has
        // set both TaskEnded and finished.
        while (!progressAsync.TaskEnded || !finished)
        {
            yield return progress;
        }

        // The final 1.0 lets the screen see completion even if the last report was lower.
        yield return 1.0f;
    }
}
