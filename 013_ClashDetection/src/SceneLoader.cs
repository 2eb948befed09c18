/*
 * Tracks whether the scene is not loaded, loading or loaded, in one instance reached through
 * LSingleton, and turns state changes into events. Setting SceneState to Loaded raises
 * SceneLoaded, and setting it to NotLoaded raises SceneClosed. CloseLoadedScene destroys the scene
 * root, moves the state to NotLoaded and restores the skybox that was active when the instance was
 * built.
 */
using System;
using aux;
using project.settings;
using UnityEngine;

public sealed class SceneLoader
{
    public enum StateEnum { NotLoaded, Loading, Loaded, };

    public static SceneLoader Instance { get { return LSingleton<SceneLoader>.Instance; } }

    // Current state of the SceneLoader singleton
    public static StateEnum State { get { return SceneLoader.Instance.SceneState; } }

    // Let other classes know if the scene has been loaded so repetitive yields can be avoided
    public static bool IsLoaded { get { return State == StateEnum.Loaded; } }

    // Default skybox
    Material defaultSkybox;

    public SceneLoader()
    {
        // The skybox is captured once at construction so that CloseLoadedScene can put back
        // whatever skybox was active before any scene replaced it.
        defaultSkybox = RenderSettings.skybox;
    }

    public void CloseLoadedScene()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.ResetEvents();
            UnityEngine.Object.Destroy(Scene.vimRoot.gameObject);
            Scene.vimRoot = null;
            // The state drops to NotLoaded only when a root existed, so SceneClosed is raised only
            // in that case.
            SceneState = StateEnum.NotLoaded;
        }
        // The skybox is restored and the builder handle closed even when no root was loaded.
        RenderSettings.skybox = defaultSkybox;
        if (SceneBuilder.Handle != null)
            SceneBuilder.Handle.Close();
    }

    #region events
    public event Action SceneLoaded;
    public event Action SceneClosed;
    public event Action SceneLinksMoved;
    public event Action SceneOpenChanged;

    void FireOnWasLoaded()
    {
        if (SceneLoaded != null)
            SceneLoaded.Invoke();
    }
    void FireOnWasClosed()
    {
        if (SceneClosed != null)
            SceneClosed.Invoke();
    }

    public void FireOnSceneLinksMoved() {
        if (SceneLinksMoved != null)
            SceneLinksMoved.Invoke();
    }

    public void FireOnSceneOpenChanged() {
        if (SceneOpenChanged != null)
            SceneOpenChanged.Invoke();
        // Listeners run before the project data reload.
        VisualTabModelImpl.Instance.ReloadProjectData();
    }
    #endregion

    #region State handling
    StateEnum _sceneState = StateEnum.NotLoaded;
    public StateEnum SceneState {
        get { return _sceneState; }
        set
        {
            // Setting the same value returns early, so there is no log and no duplicate event;
            // moving to Loading raises no event.
            if (_sceneState == value )
                return;
            Debug.LogFormat("scene state will changed: {0} => {1}", _sceneState, value);
            _sceneState = value;

            if (_sceneState == StateEnum.Loaded)
                FireOnWasLoaded();
            else if (_sceneState == StateEnum.NotLoaded)
                FireOnWasClosed();
        }
    }
    #endregion
}
