/*
 * Runs a clash-detection automation as an enumerable process whose actual steps come from a
 * subclass's ProcessRoutine. The constructor opens an undo/redo accumulation scope, a cancellation
 * source and a camera keeper, and installs ProcessRoutineWrapper as the process body, which
 * mirrors each yielded value into Progress. While running, a subclass can reload every model link,
 * later return the heads to their saved load state, and queue per-test change notices with
 * NotifyClashTestChanged. Dispose releases the scopes, closes the test, sends one notice per test,
 * runs the callback and, unless cancelled, returns to the scene screen and reports the run.
 */
using ClashDetection;
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using System.Threading;
using V50;
using application.logic;
using ICancellationTokenSource = System.Threading.CancellationTokenSource;
using static ralveto.Project.Props5;
using ralveto;
using amazon.lib;
using aux;
using UnityEngine;
using static HelperV5;

/// <summary>
/// Contains base logic of automation process.
/// Also it has routines for loading/unloading the links and setting the result of the test for one instance
/// test, store it in queue and notify others only when the whole process is complete.
/// </summary>
public abstract class ClashAutomationProcessBase : async.EnumerableProcess
{
    /// <summary>
    /// One queued change notice: the test it concerns and the fields that changed; Dispose sends it
    /// to the listeners.
    /// </summary>
    protected struct ClashTestChanges
    {
        public Guid ClashTestGUID;
        public ClashTestsManager.eClashTestChangedField Fields;

        public ClashTestChanges(Guid guid, ClashTestsManager.eClashTestChangedField fields)
        {
            ClashTestGUID = guid;
            Fields = fields;
        }
    }

    protected ClashesAPI api => ClashesAPI.Instance;
    protected SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
    
    protected List<ClashesAPI.IClashesTest> clashTests;
    protected Action callback;
    protected ICancellationTokenSource cancelTokenSrc;
    protected ClashesAPI.ProgressData currentTestProgress;
    protected CameraOptimizer.KeepCameraOnProgressScreen keepCamera;
    protected int currentTestIndex = 0;
    protected bool loggedError = false;
    protected LocalizedStrings localizedStrings;
    protected bool finishedWithError = false;
    /// <summary>
    /// Run statistics, passed to the finished message in Dispose only when the run was neither
    /// cancelled nor marked as failed.
    /// </summary>
    protected List<ClashesAPI.RunTestStat> stats = new List<ClashesAPI.RunTestStat>();
    /// <summary>
    /// Notices queued by NotifyClashTestChanged and held back until Dispose, so listeners hear of
    /// each test once, after the whole process.
    /// </summary>
    protected List<ClashTestChanges> clashTestsChanges = new List<ClashTestChanges>();
    protected abstract string operationName { get; }
    protected abstract string operationNameXofYTest { get; }

    protected abstract ClashHelper.CD_Operation operationType { get; }

    protected abstract IEnumerable<float> ProcessRoutine();

    /// <summary>
    /// Scope grouping the run's undo/redo changes; opened in the constructor and disposed in
    /// Dispose.
    /// </summary>
    private IDisposable undoredoAccumulator = null;

    protected ClashAutomationProcessBase(List<ClashesAPI.IClashesTest> clashTests, Action callback)
    {
        this.clashTests = clashTests;
        this.callback = callback;
        Progress = 0;
        localizedStrings = LocalizedStrings.Get();
        undoredoAccumulator = UndoRedo3D.AccumulateChangesS();
        IsAbortable = true;
        cancelTokenSrc = new ICancellationTokenSource();
        keepCamera = new CameraOptimizer.KeepCameraOnProgressScreen();
        // ProcessRoutineWrapper is an iterator, so this only builds the sequence; ProcessRoutine
        // is first called when the process first advances it, after the subclass constructor has
        // finished.
        Process = ProcessRoutineWrapper();
        // operationName is a virtual call from the base constructor, so a subclass override must
        // not rely on anything its own constructor body sets.
        Operation = operationName;
    }

    /// <summary>
    /// Teardown order matters: the scopes are released and the test closed before listeners and the
    /// callback hear of the results.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (keepCamera != null)
        {
            keepCamera.Dispose();
            keepCamera = null;
        }
        if (undoredoAccumulator != null)
        {
            undoredoAccumulator.Dispose();
            undoredoAccumulator = null;
        }
        api.CloseTest();
        foreach (var test in clashTests)
        {
            // FindIndex returns only the first queued entry for a GUID, so if a test was queued
            // twice, e.g. [A:X, A:Y], only X is sent for A.
            var changeIx = clashTestsChanges.FindIndex(ch => ch.ClashTestGUID == test.GUID);
            if (changeIx >= 0)
            {
                var changes = clashTestsChanges[changeIx];
                ClashTestsManager.Instance.NotifyListenersOfClashTestChange(
                    changes.ClashTestGUID,
                    changes.Fields,
                    ClashTestsManager.eChangeFieldSource.Local);
            }
            else
            {
                // A test with nothing queued still gets a ResultState notice, so each test in the
                // list produces exactly one notification.
                ClashTestsManager.Instance.NotifyListenersOfClashTestChange(
                    test.GUID,
                    ClashTestsManager.eClashTestChangedField.ResultState,
                    ClashTestsManager.eChangeFieldSource.Local);
            }
        }

        // The callback runs even after cancellation; only the screen switch and the finished
        // message depend on the run not being cancelled.
        callback?.Invoke();
        if (!cancelTokenSrc.IsCancellationRequested)
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
            if (!finishedWithError)
            {
                ClashHelper.ShowCDFinishedMessage(stats, operationType);
            }
        }
    }

    /// <summary>
    /// Drives the subclass routine step by step, copying each yielded value into Progress before
    /// passing it on. After the routine ends, a cancelled run calls base.Terminate, because the
    /// override below only requests cancellation.
    /// </summary>
    protected IEnumerable<float> ProcessRoutineWrapper()
    {
        var routine = ProcessRoutine().GetEnumerator();
        while (routine.MoveNext())
        {
            Progress = routine.Current;
            yield return Progress;
        }
        if (cancelTokenSrc.IsCancellationRequested)
        {
            base.Terminate();
        }
    }

    /// <summary>
    /// Only sets the canceling text and signals the token; the run continues until ProcessRoutine
    /// notices the token and ends, and the wrapper then performs the base termination.
    /// </summary>
    public override void Terminate()
    {
        Details = UserText.Canceling;
        cancelTokenSrc.Cancel();
    }

    /// <summary>
    /// True for a local test, or for a locked test whose lock the current user holds; a test locked
    /// by someone else gives false.
    /// </summary>
    protected static bool TestIsLockedOrLocal(ClashesAPI.IClashesTest test)
    {
        return test.IsLocal ||
            (test.IsLocked && test.IsLockedByMe);
    }

    /// <summary>
    /// Every lowest-level head must report loaded. With no SceneProps instance the check passes,
    /// while a missing SceneBuilder gives false.
    /// </summary>
    protected bool IsAllModelsLoaded()
    {
        if (SceneBuilder.Instance == null)
        {
            // In embedded plugin scene hasn't been loaded yet
            return false;
        }
        var props = SceneProps.Instance;
        if (props != null)
        {
            foreach (EntityID head in GetAllLowestHeads())
            {
                if (!props.IsHeadLoaded(head))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Only r_Ok and r_NotAll count as success, so a partial result is not an error here.
    /// </summary>
    public static bool IsError(ResultInfo resInfo)
    {
        if (resInfo.res != amazon.lib.Result.r_Ok && resInfo.res != amazon.lib.Result.r_NotAll)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The log level follows the worse of the two results: any error gives an error log, otherwise
    /// any r_NotAll gives a warning; e.g. test r_Ok with commit r_NotAll logs a warning.
    /// </summary>
    public static void LogTheOutcome(ResultInfo testResult, ResultInfo commitResult)
    {
        if (IsError(testResult) || IsError(commitResult))
        {
            UnityEngine.Debug.LogError($"Test result: {testResult}. Relinquish result: {commitResult}");
            return;
        }
        if (testResult.res == amazon.lib.Result.r_NotAll || commitResult.res == amazon.lib.Result.r_NotAll)
        {
            UnityEngine.Debug.LogWarning($"Test result: {testResult}. Relinquish result: {commitResult}");
            return;
        }
        UnityEngine.Debug.Log($"Test result: {testResult}. Relinquish result: {commitResult}");
    }

    /// <summary>
    /// Loads every model when any is unloaded; the parameter shadows the field, so cancellation
    /// follows the source the caller passes. A failed load sets finishedWithError, which suppresses
    /// the finished message in Dispose, but the routine still completes.
    /// </summary>
    protected IEnumerable<float> ReloadTheLinksIfAnyUnloaded(ICancellationTokenSource cancelTokenSrc)
    {
        if (!IsAllModelsLoaded())
        {
            UnityEngine.Debug.Log("CD: Loading all models");
            bool saveHeadsLoadStateForProject = false;
            var LoadingAllModels = UserText.GetLocalizedString("Loading all models.");
            Operation = $"{operationName} {LoadingAllModels}";
            PrepareAllHeadsToBeLoaded();
            var progress = new ProgressAsync(null, false);
            // No scene load is started during a background project update; the routine yields 0
            // until that update stops.
            while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
            {
                yield return 0;
            }
            var task = Singleton<ProjectOpener>.Instance.LoadSceneAsync(saveHeadsLoadStateForProject, progress);
            // Cancelling asks the loader to stop only while the load is still running; after
            // completion the callback does nothing.
            cancelTokenSrc.Token.Register(
                () =>
                {
                    if (!task.IsCompleted)
                    {
                        UnityEngine.Debug.Log("cancel models loading");
                        progress.CancelRequest();
                    }
                });
            Operation = $"{operationName} {LoadingAllModels}";
            while (!task.IsCompleted)
            {
                yield return progress.Get();
            }
            if (task.Result.res != amazon.lib.Result.r_Ok)
            {
                finishedWithError = true;
                UnityEngine.Debug.LogError($"Error: could not load the models: {task.Result.res}");
            }
            // Links are dispatched as reloaded even when the load failed.
            Scene3DHelper.DispatchReloadedLinks();
            yield return 1;
            Operation = $"{operationName}";
            UnityEngine.Debug.Log("CD: Loading all models finished");
        }
        else
        {
            UnityEngine.Debug.Log("CD: all models already loaded");
        }
    }

    /// <summary>
    /// Returns the heads to their saved load state; it runs when some model is unloaded or the
    /// saved state says not all heads were loaded. The wait, load, cancel and error handling match
    /// ReloadTheLinksIfAnyUnloaded.
    /// </summary>
    protected IEnumerable<float> RestoreLinksIsLoadState(ICancellationTokenSource cancelTokenSrc)
    {
        if (!IsAllModelsLoaded() || !treeModel.Saved_IsAllHeadsLoaded())
        {
            bool saveHeadsLoadStateForProject = false;
            var RestoringModelsLoadState = UserText.GetLocalizedString("Unloading models");
            Operation = $"{operationName} {RestoringModelsLoadState}";
            RestoreAllHeadsLoadState();
            var progress = new ProgressAsync(null, false);
            while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
            {
                yield return 0;
            }
            var task = Singleton<ProjectOpener>.Instance.LoadSceneAsync(saveHeadsLoadStateForProject, progress);
            cancelTokenSrc.Token.Register(
                () =>
                {
                    if (!task.IsCompleted)
                    {
                        progress.CancelRequest();
                    }
                });
            Operation = $"{operationName} {RestoringModelsLoadState}";
            while (!task.IsCompleted)
            {
                yield return progress.Get();
            }
            if (task.Result.res != amazon.lib.Result.r_Ok)
            {
                finishedWithError = true;
                UnityEngine.Debug.LogError($"Error: could not unload the models: {task.Result.res}");
            }
            Scene3DHelper.DispatchReloadedLinks();
            yield return 1f;
            Operation = $"{operationName}";
        }
    }

    /// <summary>
    /// Queues the notice instead of sending it; Dispose delivers the queue.
    /// </summary>
    protected void NotifyClashTestChanged(Guid clashTestGuid, ClashTestsManager.eClashTestChangedField fields)
    {
        clashTestsChanges.Add(new ClashTestChanges(clashTestGuid, fields));
    }
}
