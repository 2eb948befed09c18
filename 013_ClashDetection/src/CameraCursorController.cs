/*
 * Sets the desktop mouse cursor to match the current scene navigation mode. It also draws a
 * shrinking pivot marker while a pivot animation runs. Awake turns the component off on Android
 * and iPhone, and screen changes from FeaturesController turn it on or off. Each Update tracks
 * when any mouse button press becomes a drag, and together with navigation-mode events this
 * recomputes CursorState. CursorState raises OnCursorStateWasChanged only on a real change, and
 * Refresh(from, to) is subscribed to that event to handle cursor lock, visibility and texture.
 */
using System;
using UnityEngine;
using application.logic;

public sealed class CameraCursorController : MonoBehaviour
{
	public static CameraCursorController Instance => aux.Singleton<CameraCursorController>.Instance;
	public enum CursorStateEnum
	{
		None,
		Default,
		Move,
		Rotate,
		Walk
	}

	public Texture2D cursorMove;

	public Texture2D cursorRotate;

	public Texture2D cursorWalk;

	public Texture2D texturePivot;

	/// <summary>
	/// Starts at Default, which shows the system cursor.
	/// </summary>
	private CursorStateEnum _cursorState = CursorStateEnum.Default;

	/// <summary>
	/// Set once a held button has moved past the threshold, and cleared when every button is
	/// released.
	/// </summary>
	private bool mouseDragStarted;

	/// <summary>
	/// Squared distance, so the threshold is 5 pixels.
	/// </summary>
	private float mouseDragOffsetSqr = 25f;

	/// <summary>
	/// Where the most recent press of the left, right or middle button happened.
	/// </summary>
	private Vector2 mouseDownPos;

	public CursorStateEnum CursorState
	{
		get
		{
			return _cursorState;
		}
		private set
		{
			if (_cursorState != value)
			{
				// Keeps the old value so handlers receive both the old and the new state.
				CursorStateEnum cursorState = _cursorState;
				_cursorState = value;
				if (this.OnCursorStateWasChanged != null)
				{
					this.OnCursorStateWasChanged(cursorState, _cursorState);
				}
			}
		}
	}

	public event Action<CursorStateEnum, CursorStateEnum> OnCursorStateWasChanged;

	private void Awake()
	{
		base.enabled = Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer;
	}

	private void Start()
	{
		aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += UpdateCursorController;
		NavigationManager.OnSceneNavigationModeWasChanged += UpdateCursor;
		NavigationManager.OnIsThisNavigationModeWasChanged += UpdateCursor;
		// Every state change goes through Refresh(from, to), which applies the lock, the
		// visibility and the texture.
		OnCursorStateWasChanged += Refresh;
	}

	private void OnDestroy()
	{
		aux.Singleton<FeaturesController>.Instance.CurrentStateChanged -= UpdateCursorController;
		NavigationManager.OnSceneNavigationModeWasChanged -= UpdateCursor;
		NavigationManager.OnIsThisNavigationModeWasChanged -= UpdateCursor;
	}

	private void Update()
	{
		if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
		{
			mouseDownPos = Input.mousePosition;
		}
		bool mouseButton = Input.GetMouseButton(0);
		bool mouseButton2 = Input.GetMouseButton(1);
		bool mouseButton3 = Input.GetMouseButton(2);
		bool anyButtonDown = mouseButton || mouseButton2 || mouseButton3;
		// After a press at (100,100), moving to (103,104) gives 25, which does not start a drag,
		// while (104,104) gives 32 and does; the flag makes this fire once per drag.
		if (!mouseDragStarted && anyButtonDown && ((Vector2)Input.mousePosition - mouseDownPos).sqrMagnitude > mouseDragOffsetSqr)
		{
			mouseDragStarted = true;
			UpdateCursor();
		}
		// Ending the drag recomputes the cursor, which matters for Hybrid rotate mode.
		if (!anyButtonDown && mouseDragStarted)
		{
			mouseDragStarted = false;
			UpdateCursor();
		}
	}

	private void UpdateCursorController(ScreensEnum from, ScreensEnum to)
	{
		switch (to)
		{
		case ScreensEnum.SCENE_SCREEN:
		case ScreensEnum.RULER_SCREEN:
		case ScreensEnum.SECTION_CUT:
		case ScreensEnum.TRACK_RECORDER_SCREEN:
		case ScreensEnum.STAMPS_3D_SCREEN:
		case ScreensEnum.POSITION_3D_POINT:
			// Only these scene-style screens run the controller.
			base.enabled = true;
			break;
		default:
			// Any other screen stops the controller and leaves the cursor unlocked and visible.
			base.enabled = false;
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			break;
		}
	}

	private void UpdateCursor()
	{
		// Outside this navigation mode the cursor is always Default.
		CursorState = (NavigationManager.IsThisNavigationMode ? SceneNavigationMode2CursorState : CursorStateEnum.Default);
	}

	private CursorStateEnum SceneNavigationMode2CursorState
	{
		get
		{
			switch (NavigationManager.SceneNavigationMode)
			{
			case AdvancedCamera.SceneNavigationSubModeEnum.Game:
				return CursorStateEnum.None;
			case AdvancedCamera.SceneNavigationSubModeEnum.Pan:
				return CursorStateEnum.Move;
			case AdvancedCamera.SceneNavigationSubModeEnum.NavisFly:
				return CursorStateEnum.Walk;
			case AdvancedCamera.SceneNavigationSubModeEnum.NavisMove:
				return CursorStateEnum.Move;
			case AdvancedCamera.SceneNavigationSubModeEnum.Pivot:
				return CursorStateEnum.Default;
			case AdvancedCamera.SceneNavigationSubModeEnum.Rotate:
				// In Hybrid navigation the rotate cursor appears only while dragging, which is why
				// Update recomputes the cursor when a drag starts and ends.
				if (aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Hybrid)
				{
					if (!mouseDragStarted)
					{
						return CursorStateEnum.Default;
					}
					return CursorStateEnum.Rotate;
				}
				return CursorStateEnum.Rotate;
			default:
				return CursorStateEnum.Default;
			}
		}
	}

	private void Refresh(CursorStateEnum from, CursorStateEnum to)
	{
		// Leaving None (game mode): the cursor is locked, which centers it, the input system reads
		// the mouse position while it is locked, and then the cursor is released and shown.
		if (from == CursorStateEnum.None)
		{
			Cursor.lockState = CursorLockMode.Locked;
			aux.Singleton<InputSystem>.Instance.ForceUpdateMousePosition();
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
		}
		if (to == CursorStateEnum.None)
		{
			// Entering None confines the cursor to the window and hides it, unless VR is forced.
			Cursor.lockState = CursorLockMode.Confined;
			if (!VRManager.VRForced)
			{
				Cursor.visible = false;
			}
		}
		Refresh();
	}

	private void Refresh()
	{
		switch (CursorState)
		{
		case CursorStateEnum.Default:
			// A null texture restores the system cursor.
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
			break;
		case CursorStateEnum.Move:
			// The None state has no case here, and a missing texture leaves the previous cursor in
			// place.
			if ((bool)cursorMove)
			{
				Cursor.SetCursor(cursorMove, new Vector2(16f, 16f), CursorMode.Auto);
			}
			break;
		case CursorStateEnum.Rotate:
			if ((bool)cursorRotate)
			{
				Cursor.SetCursor(cursorRotate, new Vector2(16f, 16f), CursorMode.Auto);
			}
			break;
		case CursorStateEnum.Walk:
			if ((bool)cursorWalk)
			{
				Cursor.SetCursor(cursorWalk, new Vector2(16f, 16f), CursorMode.Auto);
			}
			break;
		}
	}

	private void OnGUI()
	{
		RefreshPivot();
	}

	private void RefreshPivot()
	{
		if (Scene.vimRoot == null || aux.UnityHelpers.Camera3d == null)
		{
			return;
		}
		if (!NavigationManager.IsThisNavigationMode)
		{
			return;
		}
		if (NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Game)
		{
			return;
		}
		// OnGUI runs for several event types, so the marker is drawn only during Repaint.
		if (Event.current.type != EventType.Repaint)
		{
			return;
		}
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		// Draws only while the current time is inside the pivot's animation window, ends included.
		if (!(realtimeSinceStartup < Scene.vimRoot.navigatePivot_timeStartAnimate) && !(realtimeSinceStartup > Scene.vimRoot.navigatePivot_timeStopAnimate))
		{
			// Falls linearly from 1 to 0; with start 10, stop 12 and now 11, scale is 0.5.
			float scale = 1f - (realtimeSinceStartup - Scene.vimRoot.navigatePivot_timeStartAnimate) / (Scene.vimRoot.navigatePivot_timeStopAnimate - Scene.vimRoot.navigatePivot_timeStartAnimate);
			Vector3 vector = aux.UnityHelpers.Camera3d.WorldToScreenPoint(Scene.vimRoot.navigatePivot);
			// Points behind the camera are skipped.
			if (!(vector.z <= 0f))
			{
				Vector2 vector2 = aux.UnityHelpers.AdoptCameraToScreen(vector);
				// With uiDPIScale 2 and scale 0.5, halfSize is 32 and the drawn square is 32
				// pixels wide, centered on the pivot.
				float halfSize = 16f * RetinaSupport.uiDPIScale;
				// The screen point has its origin at the bottom while GUI drawing has it at the
				// top, so y is flipped against the native height.
				Graphics.DrawTexture(new Rect(vector2.x - halfSize * scale, (float)aux.UnityHelpers.NativeScreenHeight - vector2.y - halfSize * scale, halfSize * 2f * scale, halfSize * 2f * scale), texturePivot);
			}
		}
	}
}
