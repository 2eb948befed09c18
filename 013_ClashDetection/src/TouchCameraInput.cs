/*
 * Feeds touch-derived camera input. Movement axes go to the interactive camera, while touch
 * rotation and gyro axes go to every MouseLookAdvanced script under this object. The component
 * runs only in debug-mouse mode or on a touchable platform, and only while one of the 3D scene
 * screens is shown.
 */
using UnityEngine;


using application.logic;

public sealed class TouchCameraInput : InteractiveCamera.Input
{
	MouseLookAdvanced[] lookScripts;

	protected override void Awake()
	{
		base.Awake();
		// The same condition is applied again in OnScreenWasChanged when a 3D screen is entered.
		enabled = aux.Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;
		lookScripts = GetComponentsInChildren<MouseLookAdvanced>();
	}

	#region Implementation
	protected override void InputSubscribe()
	{
		Events.Subscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Subscribe<RotationAxesChange>(OnRotationAxesChange);
		Events.Subscribe<GyroAxesChange>(OnGyroWereChanged);

	}

	protected override void InputUnsubscribe()
	{
		Events.Unsubscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Unsubscribe<RotationAxesChange>(OnRotationAxesChange);
		Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
	}

	/// <summary>
	/// Any other screen disables the component whatever the platform.
	/// </summary>
	protected override void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
	{
		switch (to)
		{
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
			case ScreensEnum.STAMPS_3D_SCREEN:
			case ScreensEnum.POSITION_3D_POINT:
				{
					enabled = aux.Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;
				}
				break;
			default:
				{
					enabled = false;

				}
				break;
		}
	}
	#endregion
	public void OnMovementAxesChange(MovementAxesChange ev)
	{
		// Each handler ignores events while the input is not active.
		if (!IsActive) return;
		advancedCamera.InjectTouchMovement(ev.stateAxes);
	}

	public void OnGyroWereChanged(GyroAxesChange ev)
	{
		if (!IsActive) return;
		if (lookScripts == null) return;
		foreach (var c in lookScripts)
			c.InjectLookAxisByGyro(ev.stateAxes);
	}

	public void OnRotationAxesChange(RotationAxesChange ev)
	{
		if (!IsActive) return;
		if (lookScripts == null) return;
		foreach (var c in lookScripts)
			c.InjectLookAxisByTouch(ev.stateAxes);
	}
}
