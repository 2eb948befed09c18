/*
 * Scene-level MonoBehaviour that owns a ViewpointsManager and a DBScenesManager, created in Start
 * and tied to SceneLoader's load and close events, which reload or reset both. Each Update
 * forwards to SceneBuilder when one exists. Screenshot requests run a coroutine that renders at
 * the end of the frame unless a viewer bridge is active or VR is forced. Subscribe runs after both
 * managers are built, and Unsubscribe runs in OnDestroy.
 */
using System.Collections;
using aux;
using documents;
using ui;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using Vector3 = UnityEngine.Vector3;

public class Scene : MonoBehaviour
{
	[System.NonSerialized]
	public static Scene vimRoot;

	public vim.EnvironmentDef.LightingType LightingType { get; set; }
	
	public int TickOfSceneRenewal { get; private set; }
	public ViewpointsManager ViewpointsManager { get; private set; }
	public DBScenesManager DBScenesManager { get; private set; }

	public Vector3 navigatePivot { get; set; }

	public float navigatePivot_timeStartAnimate { get; private set; }

	public float navigatePivot_timeStopAnimate { get; private set; }

	/// <summary>
	/// Starts a one-second window only once the previous one has ended. A call at 10.0 sets
	/// 10.0–11.0, one at 10.5 is ignored, and one at 11.2 sets 11.2–12.2.
	/// </summary>
	public void navigatePivot_trayStartAnimate()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		if (realtimeSinceStartup > navigatePivot_timeStopAnimate)
		{
			navigatePivot_timeStartAnimate = realtimeSinceStartup;
			navigatePivot_timeStopAnimate = realtimeSinceStartup + 1f;
		}
	}

	protected static T singleton<T>() where T : MonoBehaviour
	{
		return aux.Singleton<T>.Instance;
	}

	protected void Start()
	{
		ViewpointsManager = new ViewpointsManager();
		DBScenesManager = new DBScenesManager();
		Subscribe();
	}

	private void Update()
	{
		UpdateSceneBuilder();
	}

	protected void OnDestroy()
	{
		Unsubscribe();
	}

	private void Subscribe()
	{
		SceneLoader.Instance.SceneLoaded += OnSceneWasLoaded;
		SceneLoader.Instance.SceneClosed += Reset;
		ViewpointsManager.Subscribe();
		DBScenesManager.Subscribe();
	}

	public void ResetEvents()
	{
		ViewpointsManager.ResetEvents();
		DBScenesManager.ResetEvents();
	}

	private void Unsubscribe()
	{
		// SceneLoader may already be gone when this object is destroyed; the managers are
		// unsubscribed either way.
		if (SceneLoader.Instance != null)
		{
			SceneLoader.Instance.SceneLoaded -= OnSceneWasLoaded;
			SceneLoader.Instance.SceneClosed -= Reset;
		}
		ViewpointsManager.Unsubscribe();
		DBScenesManager.Unsubscribe();
	}

	private void ClearScreenshot()
	{
		DisableScreenshot.Call();
	}
	
	public virtual void OnSceneWasLoaded()
	{
		ViewpointsManager.ReinitHierarhy();
		DBScenesManager.ReloadProjectData();
	}

	private void Reset()
	{
		ViewpointsManager.Reset();
		DBScenesManager.Reset();
	}

	private void UpdateSceneBuilder()
	{
		if (SceneBuilder.Instance != null)
		{
			SceneBuilder.Instance.Update();
		}
	}

	private IEnumerator renderMakeScreenshot()
	{
		// Waiting for the end of the frame lets rendering finish before the screenshot is taken.
		yield return new WaitForEndOfFrame();
		if (SceneBuilder.Instance != null)
		{
			if (singleton<ViewerIglooControllerBridge>().iglooModeIsActive || singleton<SublimeViewerBridge>().IsActive)
			{
				yield break;
			}
			if (VRManager.VRForced)
			{
				yield break;
			}
			SceneBuilder.Instance.renderMakeScreenshot();
		}
	}

	public void renderScreenShotRequest()
	{
		StartCoroutine(renderMakeScreenshot());
	}
}
