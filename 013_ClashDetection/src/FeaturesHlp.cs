/*
 * Keeps fly navigation and collision detection mutually exclusive, and reports two flags through
 * change events. Setting FlyMode switches the collision detector to the opposite state. Closing a
 * scene or changing the navigation mode forces fly mode on. After each scene load,
 * AreCollisionsPresent is cleared, then set true only when both a loaded project and a scene
 * builder exist.
 */
using System;
using UnityEngine;

public class FeaturesHlp : MonoBehaviour
{
	public static FeaturesHlp Instance => aux.Singleton<FeaturesHlp>.Instance;
	private bool _areCollisionsPresent;

	public bool FlyMode
	{
		get
		{
			return this.flyMode.Enabled;
		}
		set
		{
			// The early return means the detector toggle and FlyModeChanged happen only on a real
			// change, so repeated sets do nothing.
			if (this.flyMode.Enabled == value)
			{
				return;
			}
			this.flyMode.Enabled = value;
			this.collisionsDetector.Enabled = !value;
			Action<bool> flyModeChanged = this.FlyModeChanged;
			if (flyModeChanged == null)
			{
				return;
			}
			flyModeChanged(value);
		}
	}

	public event Action<bool> FlyModeChanged;

	public bool CollisionsExistAndEnabled
	{
		get
		{
			return this.collisionsDetector.Enabled && this.AreCollisionsPresent;
		}
	}

	public bool AreCollisionsPresent
	{
		get
		{
			return this._areCollisionsPresent;
		}
		private set
		{
			if (this._areCollisionsPresent == value)
			{
				return;
			}
			this._areCollisionsPresent = value;
			Action<bool> areCollisionsPresentChanged = this.AreCollisionsPresentChanged;
			if (areCollisionsPresentChanged == null)
			{
				return;
			}
			areCollisionsPresentChanged(this._areCollisionsPresent);
		}
	}

	public event Action<bool> AreCollisionsPresentChanged;

	private void Start()
	{
		SceneLoader.Instance.SceneClosed += delegate()
		{
			FlyMode = true;
		};
		SceneLoader.Instance.SceneLoaded += this.OnSceneLoaded;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += this.HandleNavigationModeChanged;
	}

	private void HandleNavigationModeChanged(settings.NavigationModeEnum from, settings.NavigationModeEnum to)
	{
		FlyMode = true;
	}

	private void OnSceneLoaded()
	{
		ralveto.Project loadedProject = LoadedProject.Instance;
		// Clearing first means a load with no project or builder leaves the flag false, and
		// listeners are told if it was true before.
		this.AreCollisionsPresent = false;
		if (loadedProject == null || SceneBuilder.Instance == null)
		{
			return;
		}
		this.AreCollisionsPresent = true;
	}

	private Features.FlyMode flyMode = new Features.FlyMode();

	private CollisionsDetector collisionsDetector = new CollisionsDetector();
}
