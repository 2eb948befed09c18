/*
 * Imports issues from a file at a given path on a background task while a progress screen shows
 * progress, using the same flow as the BCF importer. The difference is that it calls
 * vim.Marker.api.Import and gets back a plain ResultInfo, with no environment object and no count
 * of rejected issues. The enumerator from ActionWithProgress yields the shared progress value
 * until the finish callback, queued onto the main thread, sets both end flags. Cancel and abort on
 * the progress screen request cancellation while the task is running, and abort also reverts the
 * feature state.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
public class IssuesImporterRegular
{
    private float progress = 0;
    private ralveto.ProgressAsync progressAsync;

    /// <summary>
    /// Guards single use: per-run state lives in fields, so each import needs a new instance.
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
            progress = p.Get();
        }, true);

        // The enumerator is lazy; the worker task starts only when the progress screen first pulls
        // a value.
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

        // Executed on the main thread; setting finished and TaskEnded ends the waiting loop, and
        // progress is forced to 1.
        Action<amazon.lib.ResultInfo> finish = (res) =>
        {
            finished = true;
            progressAsync.TaskEnded = true;
            progress = 1;

            if (!res.IsOk)
            {
                if (!res.IsUserCancel)
                {
                    Trace.Error(string.Format(UserText.GetLocalizedString("An error occurred while importing file '{0}'"), path));
                }
                Debug.LogError("import result NOT OK: " + res.res);
            }
        };

        Task.Run(delegate ()
        {
            // Stays Ok unless Import returns otherwise or throws; an exception becomes an
            // ErrorPredefined result carrying the message.
            amazon.lib.ResultInfo res = amazon.lib.ResultInfo.Ok;

            try
            {
                res = vim.Marker.api.Import(path, progressAsync);
            }
            catch (Exception e)
            {
                res = new amazon.lib.ResultInfo(amazon.lib.Result.ErrorPredefined, e.Message, e);
                Debug.LogError(string.Format("import {0}", e));
            }

            amazon.lib.Log.Write(string.Format("Marker.api.Import result: {0}", res));

            // Queued rather than called directly, so finish never runs on the worker thread.
            vim.MainThreadActions.Add(() => finish(res));

        });

        ui.screens.ProgressScreen.OperationName = UserText.Importing;
        ui.screens.ProgressScreen.Information = string.Empty;

        // Both flags are set together in finish, so the loop ends on the first step after finish
        // has run.
        while (!progressAsync.TaskEnded || !finished)
        {
            yield return progress;
        }

        // A last value of 1.0 marks completion for the screen.
        yield return 1.0f;
    }
}
