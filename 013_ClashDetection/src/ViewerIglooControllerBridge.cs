// New in the build: written from its callers (IglooSettingController, SettingsService.ResetIgloo, parameters.cs, Panels3D, InputSystem, MouseLookAdvanced, AdvancedCamera, CameraOptimizer, ScreenBaker, Scene, ProjectOpener, Markers2, SceneStamps, SceneBuilder_Render).
using System;
using UnityEngine;

/// <summary>
/// The viewer's side of the Igloo dome display: whether the viewer runs inside an Igloo, which
/// controller drives the camera there, whether the view follows the controller's rotation, and the
/// dome's cameras and crosshair placed in the scene. The settings panel and ResetIgloo change the
/// controller and follow-rotation here, not in the saved settings.
/// </summary>
public class ViewerIglooControllerBridge : MonoBehaviour
{
	/// <summary>
	/// The controller that drives the camera in the dome. The settings combo box lists them in this order.
	/// </summary>
	public enum state
	{
		None = 0,
		Head = 1,
		ViewerControler = 2,
	}

	public static ViewerIglooControllerBridge Instance => aux.Singleton<ViewerIglooControllerBridge>.Instance;

	/// <summary>
	/// True while the viewer renders into an Igloo dome.
	/// </summary>
	public bool iglooModeIsActive;

	[SerializeField]
	private Camera[] iglooCameras = new Camera[0];

	[SerializeField]
	private GameObject crosshair = null;

	public event Action<state> OnIglooControllerChanged;
	public event Action<bool> OnIglooFollowRotationChanged;

	state _iglooController = state.ViewerControler;
	public state IglooController
	{
		get { return _iglooController; }
		set
		{
			if (_iglooController == value) return;
			_iglooController = value;
			OnIglooControllerChanged?.Invoke(value);
		}
	}

	bool _iglooFollowRotation;
	public bool IglooFollowRotation
	{
		get { return _iglooFollowRotation; }
		set
		{
			if (_iglooFollowRotation == value) return;
			_iglooFollowRotation = value;
			OnIglooFollowRotationChanged?.Invoke(value);
		}
	}

	/// <summary>
	/// Moves on to the next controller, after the last back to the first.
	/// </summary>
	public void SwitchIglooController()
	{
		var values = (state[])Enum.GetValues(typeof(state));
		IglooController = values[(Array.IndexOf(values, IglooController) + 1) % values.Length];
	}

	/// <summary>
	/// The dome's cameras render only while the main 3D camera does.
	/// </summary>
	public void SetEnableCameras(bool enable)
	{
		foreach (var camera in iglooCameras)
		{
			if (camera != null)
				camera.enabled = enable;
		}
	}

	/// <summary>
	/// Hides the crosshair while a screenshot is taken (false) and shows it again after (true).
	/// </summary>
	public void ToggleCrosshair(bool show)
	{
		if (crosshair != null)
			crosshair.SetActive(show);
	}
}
