/*
 * Exports a list of markers to a file in one of three ways, chosen from the path and flags. BCF is
 * used when updating BCF or when the extension is .bcf. Excel is used for an .xlsx path with a
 * connected service client, and the marker-file export is used otherwise. Export filters clash
 * markers out of BCF unless the project allows them, and LoadProjectInfoAndStartExport may require
 * the 3D scene before a .bcf export. StartProcessInProgressScreen then runs the ActionWithProgress
 * iterator, whose asynchronous callbacks report into the progress, progressAsync and finished
 * state that it polls.
 */
using UnityEngine;
using System.Collections.Generic;
using vim;
using ralveto;
using ui.screens;
using amazon.lib;
using aux;
using System.Text;
using System.Threading.Tasks;
using ui;
using application.logic;
using System;
using System.Linq;
using DorviLin;

public class IssuesExporter
{
    /// <summary>
    /// Enforces single use, since progress and progressAsync belong to one export run.
    /// </summary>
    private bool used = false;

    public void Export(string path, List<vim.Marker> selectedMarkers, bool IsUpdateBCF)
    {
        if (used)
        {
            Debug.LogError("Exception: this class is already used, make a new one");
            return;
        }
        used = true;

        // A null LoadedProject or missing params counts as not allowing clash export, because the
        // comparison is against true.
        if (IsUpdateBCF || aux.TypeHelper.GetFileExtensionNoDot(path).ToLower() == "bcf")
        {
            //display informational message for clashes
            if (LoadedProject.Instance?.Params.allowClashBCFExport != true)
            {
                //remove clashes
                var selectedNoEvvirelClash = selectedMarkers.FindAll(issue => issue.rclash == null);
                // Markers with a non-null rclash are dropped. For example, 5 selected with 2
                // clashes asks whether to export the remaining 3, while 2 selected that are both
                // clashes only shows an information message.
                if (selectedNoEvvirelClash.Count < selectedMarkers.Count)
                {
                    var removedClashesCount = selectedMarkers.Count - selectedNoEvvirelClash.Count;

                    if (selectedNoEvvirelClash.Any())
                    {
                        // Export continues only if the user confirms, and then only with the
                        // filtered list.
                        void OnResult(bool export)
                        {
                            if (export)
                            {
                                LoadProjectInfoAndStartExport(path, selectedNoEvvirelClash, IsUpdateBCF);
                            }
                        }

                        MessageBoxPopup.Instance.ShowConfirmation(
                            $"{removedClashesCount} Evvirel clashes can't be exported to BCF. Do you want to export remaining {selectedNoEvvirelClash.Count} issues?",
                            UserText.Export, UserText.Cancel,
                            OnResult);
                    }
                    else
                    {
                        MessageBoxPopup.Instance.ShowInformation("Evvirel clashes can't be exported to BCF.");
                    }

                    // Returns in both cases so that, once clashes were found, this method does not
                    // go on to export the unfiltered list.
                    return;
                }
            }

            //no clashes to remove
            LoadProjectInfoAndStartExport(path, selectedMarkers, IsUpdateBCF);
        }
        else
        {
            LoadProjectInfoAndStartExport(path, selectedMarkers, IsUpdateBCF);
        }
    }

    private void LoadProjectInfoAndStartExport(string path, List<vim.Marker> selectedMarkers, bool IsUpdateBCF)
    {
        // A null or empty path ends the export without any message.
        if (!string.IsNullOrEmpty(path))
        {
            void LoadedSceneCallback(SceneLoader.StateEnum state)
            {
                if (state == SceneLoader.StateEnum.Loaded)
                {
                    StartProcessInProgressScreen(path, selectedMarkers, IsUpdateBCF);
                }
            }

            // Only the extension is checked here, not IsUpdateBCF, so an update to a non-.bcf path
            // skips the 3D scene prompt.
            if (aux.TypeHelper.GetFileExtensionNoDot(path).ToLower() == "bcf")
            {
                if (LoadedProject.HasScene())
                {
                    // When the loader state is the enum's default value, the user is asked to load
                    // the 3D scene. Declining ends the export, and accepting starts it only once
                    // the scene reports Loaded.
                    if (SceneLoader.State == default(SceneLoader.StateEnum))
                    {
                        Scene3DHelper.ShowBCFActionRequires3D(aux.UserText.BCFExport, (yes) =>
                        {
                            if (yes)
                            {
                                Scene3DHelper.LoadTheSceneIfNotLoaded(LoadedSceneCallback, false);
                            }
                        });
                        return;
                    }
                    //else go further
                }
            }
            StartProcessInProgressScreen(path, selectedMarkers, IsUpdateBCF);
        }
    }

    private void StartProcessInProgressScreen(string path, List<vim.Marker> selectedMarkers, bool IsUpdateBCF)
    {
        // The progress callback copies each reported value into the progress field that the
        // iterator yields.
        progressAsync = new ProgressAsync(progress => this.progress = progress.Get(), true);
        // Calling the iterator method only creates it; no export request is made until it is
        // enumerated.
        var method = ActionWithProgress(selectedMarkers, path, IsUpdateBCF);
        // On completion any unfinished task gets a cancel request and the previous feature state
        // is restored. The exported path is shown only if the process completed.
        void Completed(@async.IEnumerableProcess proc)
        {
            if (progressAsync != null && !progressAsync.TaskEnded)
            {
                progressAsync.CancelRequest();
            }
            FeaturesController.Instance.RevertState();
            if (proc.IsCompleted)
            {
                TypeHelper.TryShowPathInExplorer(path);
            }
        }
        // Cancel only asks the running task to stop; the finish callback still decides when the
        // iterator ends.
        void Cancel(@async.UserDecisionEnum result)
        {
            if (progressAsync != null && !progressAsync.TaskEnded)
            {
                progressAsync.CancelRequest();
            }
        }
        ProgressScreen.Run(method, Cancel, Completed, isCloseButtonEnabled: true);
    }

    float progress = 0;
    ProgressAsync progressAsync;

    IEnumerable<float> ActionWithProgress(List<vim.Marker> markers, string path, bool IsUpdateBCF)
    {
        // skipRequest stays null and is passed through to every export call.
        Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo,
          Action<bool?>> skipRequest = null;
        bool finished = false;
        bool isBCF = IsUpdateBCF || aux.TypeHelper.GetFileExtensionNoDot(path).ToLower() == "bcf";
        // finish is the end point for all three branches. It sets finished, TaskEnded and progress
        // to 1, logs errors other than OperationFail, and on success logs a warning that names the
        // markers that failed.
        Action<MarkerAPI, ResultInfo, List<vim.Marker>> finish =
           (api, result, markers_err) =>
           {
               finished = true;
               progressAsync.TaskEnded = true;
               progress = 1;
               if (!result.IsOk)
               {
                   if (result.res != Result.OperationFail)
                   {
                       Trace.Error(result.ToString());
                   }
               }

               if (result.IsOk)
               {
                   var exportWarning = ExportWarning(markers_err);
                   if (exportWarning != null)
                   {
                       Trace.Warning(exportWarning);
                   }
               }

           };
        // Excel is chosen only for a non-BCF .xlsx path with a connected service client. An .xlsx
        // path without one falls through to the marker-file branch and is counted as Vimmrk.
        var isExcel = !isBCF && (TypeHelper.GetFileExtensionNoDot(path).ToLower() == "xlsx");
        if ((ServiceClient.Singleton != null && ServiceClient.Singleton.IsConnected) && isExcel)
        {
            Statistics.AddStat(StatActionType.Export, "type", "Excel");
            // A first RequestExportFile finds the markers that fail. They are removed from a copy
            // of the list, leaving the caller's list unchanged, and the rest are then exported to
            // Excel.
            vim.Marker.api.RequestExportFile((api, res, markers_err) =>
            {
                if (res.IsOk)
                {
                    if (markers_err?.Count > 0)
                    {
                        var cleanMarkers = new List<vim.Marker>(markers);
                        foreach (var err_marker in markers_err)
                        {
                            cleanMarkers.Remove(err_marker);
                        }
                        markers = cleanMarkers;
                    }
                    ViewerMaster.Instance.RequestExportToExcel(vim.Marker.api.CurrentProjectReference(),
                    LoadedProject.Instance.Title, markers, path, resInfo =>
                    {
                        finish(api, resInfo, markers_err);
                    });
                }
                else
                {
                    finish(api, res, markers_err);
                }
            }, markers, null, false, false, null, skipRequest, progressAsync);
        }
        else
        {
            Statistics.AddStat(StatActionType.Export, "type", isBCF ? "BCF" : "Vimmrk");
            if (isBCF)
            {
                // Without a SceneBuilder, envBCF is null and EnvBCFEmpty is passed instead.
                var envBCF = SceneBuilder.Instance?.TreeModel.CreateEnvBCFImpl(progressAsync);
                // The BCF export runs on a worker task. The finally block finishes the environment
                // even if DoAsync throws, and on success finish is queued to the main thread
                // through MainThreadActions.
                var resTask = Task.Run(async () =>
                {
                    MarkerAPI.TaskExportFile.Res res = new MarkerAPI.TaskExportFile.Res();
                    try
                    {
                        res = await vim.Marker.api.NewTaskExportFile().DoAsync(markers,
                                         (MarkerAPI.IEnvBCF)envBCF ?? new MarkerAPI.EnvBCFEmpty(), IsUpdateBCF, false, path, skipRequest, progressAsync);
                    }
                    finally
                    {
                        envBCF?.Finish();
                    }
                    MainThreadActions.Add(() =>
                    {
                        finish(res.api, res.resInfo, res.err_markers);
                    });
                });
            }
            else
            {
                vim.Marker.api.RequestExportFile(finish, markers, null, IsUpdateBCF, false, path, skipRequest, progressAsync);
            }
        }
        // This is set before the first yield, so the progress screen shows the operation name from
        // the first frame.
        ProgressScreen.OperationName = string.Format(UserText.Exporting, string.Empty);
        ProgressScreen.Information = string.Empty;
        // Polls until finish has run and the task has ended; because finish sets both, the loop
        // exits after it and the final value yielded is 1.
        while (!progressAsync.TaskEnded || !finished)
        {
            yield return progress;
        }
        yield return 1;
    }

    public static string ExportWarning(List<vim.Marker> markers_err)
    {
        // Returns null when there are no failed markers or the marker API is not open.
        if (markers_err == null || markers_err.Count == 0 || !vim.Marker.api.IsOpen())
        {
            return null;
        }
        // Cloud projects list the failed ids: for example, ids 4 and 7 become "4, 7" with count 2.
        // Local projects give only the count.
        if (vim.Marker.api.CurrentProjectReference().IsCloudProject())
        {
            StringBuilder strBuilder = new StringBuilder();
            var firstMarker = true;
            foreach (var m_err in markers_err)
            {
                if (!firstMarker)
                {
                    strBuilder.Append(", ");
                }
                firstMarker = false;
                strBuilder.Append(m_err.Id.ToString());
            }
            return string.Format(UserText.ExportCloudWarning, markers_err.Count, strBuilder);
        }
        else
        {
            return string.Format(UserText.ExportLocalWarning, markers_err.Count);
        }
    }
}
