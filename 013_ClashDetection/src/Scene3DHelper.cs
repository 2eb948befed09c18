/*
 * Opens screens that depend on the 3D scene after making sure it is loaded, and reloads the scene
 * on demand. The three open methods go through LoadTheSceneIfNotLoaded. When no scene is loaded,
 * it may first show link selection and then runs the load behind ProgressScreen. It may route
 * through navigation-mode selection before calling back with the scene state of that moment.
 * Reload3dScene groups undo changes, raises OnLoadedLinksChanged and switches to the scene or
 * observer screen.
 */
using amazon.lib.Notifier;
using application.logic;
using settings;
using System;
using System.Collections.Generic;
using ralveto;
using ui.screens;
using ui.screens.SceneAndScheduler;
using aux;
using vim;
using static ralveto.Project.Props5;
using V50;
using Q = System.Action;
using UserText = aux.UserText;
using Markers;

public static class Scene3DHelper
{
  public static void Load3d()
  {
    LoadTheSceneIfNotLoaded(state =>
    {
      if (state == SceneLoader.StateEnum.Loaded)
      {
        LSingleton<SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
      }
      else if (state == SceneLoader.StateEnum.NotLoaded)
      {
        Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);
      }
    });
  }

  public static void LoadSceneAndOpenClashDetectionWithTest(Guid testGuid, long clashNumber)
  {
    // Only the PC standalone build opens clash detection; elsewhere nothing happens and the scene
    // is not loaded.
    if (!GlobalObservers.IsPC_Standalone.Value)
    {
      return;
    }

    LoadTheSceneIfNotLoaded(state =>
    {
      if (state == SceneLoader.StateEnum.Loaded)
      {
        LSingleton<SceneScreenLogic>.Instance.Open3DIfLoadedAndClashDetection_OrIssueTracker(testGuid, clashNumber);
      }
      else
      {
        // Unlike Load3d, every non-Loaded state falls back to the issue tracker.
        Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView(true);
      }
        
    });
  }

  public static void LoadSceneAndOpenStamps3D(SelectStampMode3D.SpecificOpenData specificData)
  {
    // Captured before loading, so a scene loaded by this call applies the view immediately and an
    // already loaded one does not.
    bool sceneWasLaoded = SceneLoader.IsLoaded;
    LoadTheSceneIfNotLoaded(state =>
    {
      if (state == SceneLoader.StateEnum.Loaded)
      {
        if (!sceneWasLaoded)
        {
          specificData.SetApplyViewToImmediately();
        }
        LSingleton<StampsMode3D>.Instance.Enter(specificData);
      }
    });
  }

  public static void ShowBCFActionRequires3D(string operationLocalizedName, Action<bool> UserDecisionCallback)
  {
    string warning =
      string.Format(UserText.BCFOperationRequres3DFormat, operationLocalizedName);
    MessageBoxPopup.Instance.ShowConfirmation(warning, UserText.Proceed,
      UserText.Cancel, UserDecisionCallback);
  }

  public static void LoadTheSceneIfNotLoaded(Action<SceneLoader.StateEnum> externalAction, bool showNavigationIfNeeded = true)
  {
    // Reads SceneLoader.State when invoked, not when created, so the callback sees the state after
    // loading or cancellation.
    Action callOnFinish = () => { externalAction?.Invoke(SceneLoader.State); };

    Action finalize = () =>
    {
      // A failed or cancelled load reports NotLoaded right away, without the navigation screen.
      if (SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
      {
        callOnFinish();
        return;
      }

      if (showNavigationIfNeeded
          && Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D
          && !UnityEngine.Application.isMobilePlatform
          && !VRManager.VRForced)
      {
        // The callback is deferred until the navigation mode screen finishes.
        Singleton<SelectNavigationModeScreen>.Instance.onFinish += () => { callOnFinish(); };
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
        return;
      }

      callOnFinish();
    };

    if (SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
    {
      // With no loaded project nothing runs, and externalAction is not invoked.
      if (LoadedProject.Instance != null)
      {
        if (NeedToOpenLinksDialogue())
        {
          Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D;

          // Cancelling reverts the link selection state and then finalizes, which reports
          // NotLoaded because nothing was loaded.
          Action onCancel = () =>
          {
            Singleton<FeaturesController>.Instance.RevertState();
            finalize();
          };

          Action onLinksSelected = () => { RunLoading(finalize); };

          LSingleton<SelectLinksBeforeLoad3D>.Instance.Open(onLinksSelected, onCancel);
          return;
        }

        RunLoading(finalize);
      }
    }
    else
    {
      finalize();
    }
  }

  private static bool NeedToOpenLinksDialogue()
  {
    if (SceneProps.Instance == null)
    {
      return false;
    }

    // The links dialogue is needed when the setting asks for it every time, or when the saved
    // state does not have all heads loaded.
    return SettingsService.Instance.CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value
           || !SceneProps.Instance.Saved_IsAllHeadsLoaded();
  }

  private static void RunLoading(Action finalize)
  {
    var progress = new ProgressAsync();
    bool astrr = true;
    IEnumerable<float> process = Singleton<ProjectOpener>.Instance.LoadScene(astrr, progress);

    ProgressScreen.OperationName = UserText.OpeningScene;
    ProgressScreen.Information = string.Format(UserText.progressBarProjectLoading, "...");

    Action<@async.IEnumerableProcess> onAccomplish = proc =>
    {
      UnityEngine.Debug.LogWarning("finish scene load");

      // A terminated process also cancels the progress object.
      if (proc != null && proc.ExecutionState == @async.ExecutionStateEnum.Terminated)
      {
        progress.CancelRequest();
      }

      // Any state other than Loaded is forced to NotLoaded, so finalize takes its NotLoaded
      // branch.
      if (SceneLoader.Instance.SceneState != SceneLoader.StateEnum.Loaded)
      {
        SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded;
      }

      Singleton<FeaturesController>.Instance.RevertState();
      finalize();
    };

    ProgressScreen.Run(process, null, onAccomplish);
  }

  public static event Action OnLoadedLinksChanged;

  public static void Reload3dScene(bool addToUndoRedo, Action finishCallback = null)
  {
    // Changes made during the reload are grouped until the accumulator is disposed in
    // onAccomplish.
    IDisposable accumulator = UndoRedo3D.Instance.AccumulateChanges();

    if (addToUndoRedo)
    {
      // Link snapshots are taken before LoadScene starts.
      HashSet<EntityID> loaded = HelperV5.GetLowestLinks_IsHeadLoaded();
      HashSet<EntityID> selected = HelperV5.GetLowestLinks_IsSelectedHead();

      UndoRedo3D.Instance.NotifyLinksReload(loaded, selected);
     }

    bool astrr = true;
    var progress = new ProgressAsync();
    IEnumerable<float> process = Singleton<ProjectOpener>.Instance.LoadScene(astrr, progress);
    
    ProgressScreen.OperationName = UserText.GetLocalizedString("Reloading");
    ProgressScreen.Information = string.Format(UserText.progressBarProjectLoading, "...");

    Action<@async.IEnumerableProcess> onAccomplish = proc =>
    {
      // Raised whether or not the reload succeeded, before the accumulator is closed.
      OnLoadedLinksChanged?.Invoke();
      accumulator.Dispose();

      UnityEngine.Debug.LogWarning("finish scene reload");

      if (proc != null)
      {
        if (proc.ExecutionState == @async.ExecutionStateEnum.Terminated)
        {
          progress.CancelRequest();
        }
      }
      
      // On failure the state is forced to NotLoaded and the screen is reverted. On success the
      // observer screen is chosen if a connected local user's camera is observed; otherwise the
      // scene screen is chosen.
      if (SceneLoader.Instance.SceneState != SceneLoader.StateEnum.Loaded)
      {
        SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded;
        Singleton<FeaturesController>.Instance.RevertState();
      }
      else
      {
        if (NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsConnected &&
            NetworkBaseClient.Instance.LocalUser != null &&
            NetworkBaseClient.Instance.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Observed)
        {
          Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
        }
        else
        {
          Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
      }
      
      // Runs in every outcome, after the screen state is set.
      finishCallback?.Invoke();
    };

    ProgressScreen.Run(process, null, onAccomplish);
  }

  public static void DispatchReloadedLinks()
  {
    // Raises the same event as a finished reload, without reloading.
    OnLoadedLinksChanged?.Invoke();
  }

  public static void SetOrbitPoint(UnityEngine.Vector3 pos)
  {
    NavigationModeEnum navMode = Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
    // Other navigation modes ignore the point.
    if (
      navMode == NavigationModeEnum.Revit
      || navMode == NavigationModeEnum.Hybrid
      )
    {
      Scene.vimRoot.navigatePivot = pos;
      Scene.vimRoot.navigatePivot_trayStartAnimate();
    }
  }
}
