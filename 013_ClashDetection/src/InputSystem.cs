/*
 * Collects each frame's mouse, keyboard, gamepad and six-axis controller input into one event list
 * and delivers it later in the same frame. Update runs InputSpaceWare.Tick and, only while the
 * application has focus, AccumulateEvents. That method clears inputEvents, refreshes the stored
 * mouse positions and calls the Handle methods in a fixed order. A coroutine then waits for the
 * end of the frame, invokes CallSync on each queued event in insertion order and clears the list.
 * The current and previous mouse positions and the three keyboard sets are fields that persist
 * across frames. A second coroutine re-reads the keyboard layout every two seconds to choose the
 * movement key mapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using AOT;
using aux;

public sealed class InputSystem : MonoBehaviour
{
	/// <summary>
	/// Pushed to the plugin in Start right after Init, and again from OnValidate when edited in the
	/// Inspector.
	/// </summary>
	[SerializeField] private float spacewareSensitivity = 750;
	
	/// <summary>
	/// Filled during Update and emptied by FireEvents at the end of the same frame, or by the next
	/// AccumulateEvents.
	/// </summary>
	List<EventBaseParent> inputEvents = new List<EventBaseParent>();

	const float epsilon = 0.001f;
	Vector3 pixelMousePosition;
	Vector3 normalizedMousePosition;
	Vector3 oldPixelMousePosition;
	Vector3 oldNormalizedMousePosition;
	
	/// <summary>
	/// Reused every frame. The keyboard events carry these same instances, so their contents hold
	/// only until the next HandleKeyboardInput clears them.
	/// </summary>
	private HashSet<KeyCode> keyboardButtonsDown = new HashSet<KeyCode>();
	private HashSet<KeyCode> keyboardButtonsHolded = new HashSet<KeyCode>();
	private HashSet<KeyCode> keyboardButtonsUp = new HashSet<KeyCode>();


	public class KeyboardMapping
	{
		public KeyboardMapping(KeyCode forward, KeyCode left, KeyCode back, KeyCode right, KeyCode up, KeyCode down)
		{
			MoveForward = forward;
			MoveBack    = back;
			MoveRight   = right;
			MoveLeft    = left;
			FlyUp       = up;
			FlyDown     = down;
		}

		public readonly KeyCode MoveForward;
		public readonly KeyCode MoveBack;
		public readonly KeyCode MoveLeft;
		public readonly KeyCode MoveRight;
		public readonly KeyCode FlyUp;
		public readonly KeyCode FlyDown;
	}

	IDictionary<KeyboardLayoutEnum, KeyboardMapping> KeyboardMappings;
	public KeyboardMapping CurrentMapping { get; private set; }

	enum KeyboardLayoutEnum
	{
		QWERTY,
		AZERTY
	}

	/// <summary>
	/// Only the codes "fr" and "nl" map to AZERTY; any other value, null included, falls back to
	/// QWERTY.
	/// </summary>
	KeyboardLayoutEnum DetermineLayout(string layout)
	{
		if (layout == "fr" || layout == "nl")
			return KeyboardLayoutEnum.AZERTY;
		else
			return KeyboardLayoutEnum.QWERTY;
	}

	public static InputSystem CreateInstance() => Instance;
	public static InputSystem Instance => Singleton<InputSystem>.Instance;

	void Start()
	{
		StartCoroutine(FireEventsRoutine());

		// Init uses a sensitivity of 400; the serialized value is then applied straight after.
		InputSpaceWare.Init(400);
		InputSpaceWare.SetSensitivity(spacewareSensitivity);
		
		// Constructor arguments run forward, left, back, right, up, down. QWERTY is therefore
		// W/A/S/D with E for up and Q for down, and AZERTY is Z/Q/S/D with E for up and A for
		// down.
		KeyboardMappings = new Dictionary<KeyboardLayoutEnum, KeyboardMapping>
		{
			{
				KeyboardLayoutEnum.QWERTY, new KeyboardMapping(
					KeyCode.W,
					KeyCode.A,
					KeyCode.S,
					KeyCode.D,
					KeyCode.E,
					KeyCode.Q
				)
			},
			{
				KeyboardLayoutEnum.AZERTY, new KeyboardMapping(
					KeyCode.Z,
					KeyCode.Q,
					KeyCode.S,
					KeyCode.D,
					KeyCode.E,
					KeyCode.A
				)
			}
		};
		// QWERTY stays in effect until KeyboardLayoutRoutine first polls, two seconds after Start.
		CurrentMapping = KeyboardMappings[KeyboardLayoutEnum.QWERTY];
		StartCoroutine(KeyboardLayoutRoutine());
	}

	void OnDestroy()
	{
		InputSpaceWare.Close();
	}

	bool forceUpdateMouse;

	/// <summary>
	/// The flag is consumed by the next AccumulateEvents, which then updates the position twice.
	/// The old and new samples end up equal, so that frame reports no mouse movement.
	/// </summary>
	public void ForceUpdateMousePosition()
	{
		forceUpdateMouse = true;
	}

	void ResetMouseMoveTracking()
	{
		oldPixelMousePosition = UnityHelpers.screenMousePosition;
		UpdateMousePosition();
	}

	/// <summary>
	/// Shifts current to previous before sampling. Normalization divides by size minus one, so on a
	/// 1920-pixel-wide screen x 0 maps to 0 and x 1919 maps to 1.
	/// </summary>
	void UpdateMousePosition()
	{
		oldPixelMousePosition = pixelMousePosition;
		pixelMousePosition = UnityHelpers.screenMousePosition;

		oldNormalizedMousePosition = normalizedMousePosition;
		normalizedMousePosition = pixelMousePosition;
		normalizedMousePosition.x /= UnityHelpers.NativeScreenWidth - 1;
		normalizedMousePosition.y /= UnityHelpers.NativeScreenHeight - 1;
	}

	/// <summary>
	/// Tick runs even without focus so the correction flag stays current; events are collected only
	/// while focused.
	/// </summary>
	void Update()
	{
		InputSpaceWare.Tick();
		if (Application.isFocused)
			AccumulateEvents();
		
	}

	void AccumulateEvents()
	{
		inputEvents.Clear();
		if (forceUpdateMouse)
		{
			forceUpdateMouse = false;
			UpdateMousePosition();
		}

		UpdateMousePosition();

		// The list fires in insertion order, so this call order is the order listeners receive
		// events within a frame.
		HandleMouseMove();
		HandleMouseLeftClick();
		HandleMouseRightClick();

		HandleMouseWheel();

		HandleAxis();
		HandleKeyboardInput();
		HandleGamepad();

		HandleSpaceWare();
	}

	IEnumerator FireEventsRoutine()
	{
		while (enabled)
		{
			// Waiting for the end of the frame makes handlers run after every Update and the
			// rendering of the frame whose input was gathered.
			yield return new WaitForEndOfFrame();
			FireEvents();
		}
	}

	void FireEvents()
	{
		if (inputEvents.Count == 0)
			return;

		for (int i = 0; i < inputEvents.Count; ++i)
			inputEvents[i].CallSync();

		inputEvents.Clear();
	}

	/// <summary>
	/// Refreshing the stored position on regaining focus lets the next focused frame measure
	/// movement from that moment, not from before focus was lost.
	/// </summary>
	void OnApplicationFocus(bool hasFocus)
	{
		if (hasFocus)
			ResetMouseMoveTracking();
	}

	StringBuilder logBuffer = new StringBuilder(1024);
	const float logTimerDuration = 0.5f;
	float logTimer = logTimerDuration;

	/// <summary>
	/// Throttled to once every 0.5 s by counting down Time.deltaTime. It prints raw axis values
	/// next to the corrected or filtered ones.
	/// </summary>
	void LogGamepad()
	{
		logTimer -= Time.deltaTime;
		if (logTimer > 0.0f)
			return;

		logTimer = logTimerDuration;
		logBuffer.Length = 0;
		logBuffer.AppendFormat("____________ gamepad data | {0} |\n", DateTime.Now.TimeOfDay);
		logBuffer.AppendFormat("IsSpinningBugPresent: {0}\n", InputSpaceWare.IsSpinningBugPresent);
		logBuffer.AppendFormat("HorizontalGamepad: {0} ({1})\n", Input.GetAxis("HorizontalGamepad"), InputGetAxisHorizontalGamepad());
		logBuffer.AppendFormat("VerticalGamepad: {0} ({1})\n",   Input.GetAxis("VerticalGamepad"),   InputGetAxisVerticalGamepad());
		logBuffer.AppendFormat("GamepadRightAnalog.GetXAxis: {0} ({1})\n", GamepadRightAnalog.GetXAxis(false), GamepadRightAnalog.GetXAxis(true));
		logBuffer.AppendFormat("GamepadRightAnalog.GetYAxis: {0} ({1})\n", GamepadRightAnalog.GetYAxis(false), GamepadRightAnalog.GetYAxis(true));
		Debug.Log(logBuffer.ToString());
	}

	/// <summary>
	/// When the flag is set, Tick has seen this raw value at exactly -1, so it becomes -1 - (-1) =
	/// 0; otherwise the raw axis passes through.
	/// </summary>
	public float InputGetAxisHorizontalGamepad()
	{
		var val = Input.GetAxis("HorizontalGamepad");
		if (!InputSpaceWare.IsSpinningBugPresent)
			return val;

		return val - InputSpaceWare.horizontalCorrection;
	}
	
	/// <summary>
	/// With the flag set, the raw +1 becomes 1 - 1 = 0.
	/// </summary>
	public float InputGetAxisVerticalGamepad()
	{
		var val = Input.GetAxis("VerticalGamepad");
		if (!InputSpaceWare.IsSpinningBugPresent)
			return val;

		return val - InputSpaceWare.verticalCorrection;
	}

	void HandleGamepad()
	{
		if(VRManager.SteamVRForced && Singleton<ViveControllersInput>.Instance.BothControllersIsActive())
			return;

		float axisHorizontal = InputGetAxisHorizontalGamepad();
		float axisVertical   = InputGetAxisVerticalGamepad();

		float rightAnalogX = GamepadRightAnalog.GetXAxis(true);
		float rightAnalogY = GamepadRightAnalog.GetYAxis(true);

		var oculus = Singleton<OculusControllersInput>.Instance;

		if (VRManager.OculusVRForced && oculus.BothControllersIsActive() && oculus.UseRightPadForGuiScroll)
		{
			// no movement in VR mode on right pad
			axisHorizontal = 0f;
			axisVertical = 0f;
			rightAnalogX = 0f;
			rightAnalogY = 0f;
		}

		// The left stick uses a 0.1 dead zone on either axis, while the right stick below uses
		// only epsilon (0.001).
		if (Mathf.Abs(axisHorizontal) > 0.1f ||
		    Mathf.Abs(axisVertical)   > 0.1f)
		{
			inputEvents.Add(new MovementAxisGamepad{axis = new Vector2(axisHorizontal, axisVertical)});
		}

		// Right X always counts toward look. Right Y counts only when
		// MoveCameraInsteadOfLookingOnGamepadRight is false; when it is true the look event
		// carries Y as 0. In both modes Y still reaches listeners through RightAxisUp/Down below.
		bool hasLook = Mathf.Abs(rightAnalogX) > epsilon;
		if (!MoveCameraInsteadOfLookingOnGamepadRight())
			hasLook |= Mathf.Abs(rightAnalogY) > epsilon;

		if (hasLook)
		{
		    if (MoveCameraInsteadOfLookingOnGamepadRight())
		    {
				inputEvents.Add(new LookAxisGamepad {axis = new Vector2(rightAnalogX, 0)});
		    }
		    else
		    {
				inputEvents.Add(new LookAxisGamepad {axis = new Vector2(rightAnalogX, rightAnalogY)});
		    }
		}

		// for holded button detection
		var buttonsPressed = new HashSet<GamepadButtons>();
		// for up button detection
		var buttonsDown = new HashSet<GamepadButtons>();
		
		// Past the epsilon dead zone, negative Y reports RightAxisDown and positive Y reports
		// RightAxisUp.
		if (Mathf.Abs(rightAnalogY) > epsilon)
		{
			if (rightAnalogY <= 0)
				buttonsPressed.Add(GamepadButtons.RightAxisDown);
			else
				buttonsPressed.Add(GamepadButtons.RightAxisUp);
		}
		
		// A and RT enter the held set on every frame they are down. X, Y, B and RB (Xbox profile
		// only) enter it only on the frame they are pressed. A's release goes into the set sent as
		// GamepadButtonsUp. On the PS profile RT is read as a button rather than an axis.
		if (GamepadRightAnalog.xbox360ProfileIsActive)
		{
			if (Mathf.Abs(Input.GetAxis("Xbox_RT")) > 0)
				buttonsPressed.Add(GamepadButtons.RT);
			if (Input.GetButton("Xbox_A"))
				buttonsPressed.Add(GamepadButtons.A);
			if (Input.GetButtonUp("Xbox_A"))
				buttonsDown.Add(GamepadButtons.A);
			if (Input.GetButtonDown("Xbox_X"))
				buttonsPressed.Add(GamepadButtons.X);
			if (Input.GetButtonDown("Xbox_Y"))
				buttonsPressed.Add(GamepadButtons.Y);
			if (Input.GetButtonDown("Xbox_B"))
				buttonsPressed.Add(GamepadButtons.B);
			if (Input.GetButtonDown("Xbox_RB"))
				buttonsPressed.Add(GamepadButtons.RB);
		}
		else
		{
			if (Input.GetButton("PS_RT"))
				buttonsPressed.Add(GamepadButtons.RT);
			if (Input.GetButton("PS_A"))
				buttonsPressed.Add(GamepadButtons.A);
			if (Input.GetButtonUp("PS_A"))
				buttonsDown.Add(GamepadButtons.A);
			if (Input.GetButtonDown("PS_B"))
				buttonsPressed.Add(GamepadButtons.B);
			if (Input.GetButtonDown("PS_X"))
				buttonsPressed.Add(GamepadButtons.X);
			if (Input.GetButtonDown("PS_Y"))
				buttonsPressed.Add(GamepadButtons.Y);
		}
		
		// Both sets are created per call, so these events own their sets, unlike the keyboard
		// events.
		if (buttonsPressed.Count > 0)
			inputEvents.Add(new GamepadButtonsHolded {buttons = buttonsPressed});

		if (buttonsDown.Count > 0)
			inputEvents.Add(new GamepadButtonsUp {buttons = buttonsDown});
	}

	// if thish SublimeViewer window active or opened or igloo mode
	public static bool MoveCameraInsteadOfLookingOnGamepadRight()
	{
		if (Singleton<SublimeViewerBridge>.Instance.IsActive &&
		    !Singleton<SublimeViewerBridge>.Instance.IsFullMax)
			return true;
		
		if (VRManager.VRForced)
			return true;
		
		var igloo = Singleton<ViewerIglooControllerBridge>.Instance;
		if (igloo.iglooModeIsActive && !igloo.IglooFollowRotation)
			return true;
		
		return false;	
	}

	/// <summary>
	/// Release takes precedence: when up and down fall in the same frame, only MouseLeftUp is
	/// queued.
	/// </summary>
	void HandleMouseLeftClick()
	{
		if (Input.GetMouseButtonUp(0))
		{
			inputEvents.Add(new MouseLeftUp
			{
				pixelPosition = pixelMousePosition,
				normalizedPosition = normalizedMousePosition
			});
			return;
		}

		if (Input.GetMouseButtonDown(0))
		{
			inputEvents.Add(new MouseLeftDown
			{
				pixelPosition = pixelMousePosition,
				normalizedPosition = normalizedMousePosition
			});
		}
	}

	/// <summary>
	/// Same precedence as the left button: release wins over press within a frame.
	/// </summary>
	void HandleMouseRightClick()
	{
		if (Input.GetMouseButtonUp(1))
		{
			inputEvents.Add(new MouseRightUp
			{
				pixelPosition = pixelMousePosition,
				normalizedPosition = normalizedMousePosition
			});
			return;
		}

		if (Input.GetMouseButtonDown(1))
		{
			inputEvents.Add(new MouseRightDown
			{
				pixelPosition = pixelMousePosition,
				normalizedPosition = normalizedMousePosition
			});
		}
	}

	/// <summary>
	/// Deltas are taken against the previous sample from UpdateMousePosition. Nothing is queued
	/// when the pixel position is unchanged, including on a forced-update frame.
	/// </summary>
	void HandleMouseMove()
	{
		if (pixelMousePosition != oldPixelMousePosition)
		{
			var mouseMove = new MouseMove
			{
				pixelDelta = pixelMousePosition - oldPixelMousePosition,
				normalizedDelta = normalizedMousePosition - oldNormalizedMousePosition,
				pixelPosition = pixelMousePosition,
				normalizedPosition = normalizedMousePosition
			};
			inputEvents.Add(mouseMove);
		}
	}

	/// <summary>
	/// Built on the first HandleKeyboardInput and reused afterwards. It holds every KeyCode whose
	/// name contains neither Joystick nor Mouse, so gamepad and mouse buttons never appear in
	/// keyboard events.
	/// </summary>
	List<KeyCode> enumValues2 = new List<KeyCode>();

	void HandleKeyboardInput()
	{
		keyboardButtonsDown.Clear();
		keyboardButtonsHolded.Clear();
		keyboardButtonsUp.Clear();

		var enumValues2 = this.enumValues2;
		if (enumValues2.Count == 0)
		{
			foreach (KeyCode keyEnum in Enum.GetValues(typeof(KeyCode)))
			{
				string keyCodeName = keyEnum.ToString();
				if (keyCodeName.Contains("Joystick") || keyCodeName.Contains("Mouse"))
					continue;
				
				enumValues2.Add(keyEnum);
			}
		}
			
		// The down and held checks are skipped when Unity reports no key activity. GetKeyUp is not
		// gated, because on a release frame the key is no longer held and anyKey can already be
		// false.
		bool anyDown = Input.anyKeyDown;
		bool any = Input.anyKey;
		foreach (var keyEnum in enumValues2)
		{
			if (anyDown && Input.GetKeyDown(keyEnum))
				keyboardButtonsDown.Add(keyEnum);
			
			if (any && Input.GetKey(keyEnum))
				keyboardButtonsHolded.Add(keyEnum);
			
			if (Input.GetKeyUp(keyEnum))
				keyboardButtonsUp.Add(keyEnum);
		}

		if (keyboardButtonsDown.Count > 0)
			inputEvents.Add(new KeyboardButtonsDown {buttons = keyboardButtonsDown});
		
		if (keyboardButtonsHolded.Count > 0)
			inputEvents.Add(new KeyboardButtonsHolded {buttons = keyboardButtonsHolded});
		
		if (keyboardButtonsUp.Count > 0)
			inputEvents.Add(new KeyboardButtonsUp {buttons = keyboardButtonsUp});
	}

	/// <summary>
	/// Nothing is queued while the cursor is outside the window. When the axis reads about zero,
	/// the raw scroll delta scaled by 0.1 is used instead, so a mouseScrollDelta.y of 1 becomes
	/// 0.1.
	/// </summary>
	void HandleMouseWheel()
	{
		if (InputHelper.IsMouseOutsideWindow)
			return;

		float delta = Input.GetAxis("Mouse ScrollWheel");
		if (Mathf.Approximately(delta, 0))
			delta = Input.mouseScrollDelta.y * 0.1f;
		if (!Mathf.Approximately(delta, 0))
			inputEvents.Add(new MouseWheel {delta = delta});
	}

	IEnumerator KeyboardLayoutRoutine()
	{
		while (enabled)
		{
			yield return new WaitForSeconds(2);
			var layout = DetermineLayout(PlatformHelper.KeyboardLayout);
			CurrentMapping = KeyboardMappings[layout];
		}
	}

	const float dx = 0.9f;
	const float dy = 0.9f;
	/// <summary>
	/// Uses the same axis-then-keys logic as GetMovement, but the fly up and fly down keys also
	/// count as navigation here.
	/// </summary>
	public bool IsNavigationPresent
	{
		get
		{
			float horizontalAxis = Input.GetAxis("Horizontal");
			float verticalAxis   = Input.GetAxis("Along");
			if (Mathf.Abs(horizontalAxis) <= epsilon && Mathf.Abs(verticalAxis) <= epsilon)
			{
				horizontalAxis = Input.GetKey(CurrentMapping.MoveLeft)    ? -dx :
								 Input.GetKey(CurrentMapping.MoveRight)   ?  dx : 0f;
				verticalAxis   = Input.GetKey(CurrentMapping.MoveForward) ?  dy :
								 Input.GetKey(CurrentMapping.MoveBack)    ? -dy : 0f;
			}
			bool up   = Input.GetKey(CurrentMapping.FlyUp);
			bool down = Input.GetKey(CurrentMapping.FlyDown);
			return Mathf.Abs(horizontalAxis) > epsilon ||
				   Mathf.Abs(verticalAxis)   > epsilon ||
				   up || down;
		}
	}

	/// <summary>
	/// Keys are consulted only when both axes lie inside epsilon. Left beats right and forward
	/// beats back, each giving 0.9, so W alone on QWERTY yields (0, 0.9). Returns null when neither
	/// value exceeds epsilon.
	/// </summary>
	public Vector2? GetMovement()
	{
		float horizontalAxis = Input.GetAxis("Horizontal");
		float verticalAxis   = Input.GetAxis("Along");
		if (Mathf.Abs(horizontalAxis) <= epsilon && Mathf.Abs(verticalAxis) <= epsilon)
		{
			horizontalAxis = Input.GetKey(CurrentMapping.MoveLeft) ? -dx :
			                 Input.GetKey(CurrentMapping.MoveRight) ? dx : 0f;
			verticalAxis   = Input.GetKey(CurrentMapping.MoveForward) ? dy :
			                 Input.GetKey(CurrentMapping.MoveBack) ? -dy : 0f;
		}
			
		if (Mathf.Abs(horizontalAxis) > epsilon || Mathf.Abs(verticalAxis) > epsilon)
			return new Vector2(horizontalAxis, verticalAxis);

		return default;
	}

	/// <summary>
	/// Acts only in the navigation mode. Movement is skipped in the Pan sub-mode and while either
	/// Shift key is held. With no movement input, holding both mouse buttons with no touches moves
	/// forward at (0, 1). Look is queued whatever the sub-mode.
	/// </summary>
	void HandleAxis()
	{
		if (!NavigationManager.IsThisNavigationMode)
			return;

		if (NavigationManager.SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.Pan)
		{
			// do not pan with shift key pressed
			if (!Input.GetKey(KeyCode.RightShift) && !Input.GetKey(KeyCode.LeftShift))
			{
				var movement = GetMovement();
				if (movement != null)
				{
					inputEvents.Add(new MovementAxis {axis = movement.Value});
					Clicks3D.Instance.HandleUserMovedCameraWithKeys();
				}
				else if (Input.GetMouseButton(0) && Input.GetMouseButton(1) && Input.touchCount == 0)
				{
					var movementAxis = new MovementAxis{axis = new Vector2(0, 1)};
					inputEvents.Add(movementAxis);
				}
			}
		}

		float mouseX = Input.GetAxis("Mouse X");
		float mouseY = Input.GetAxis("Mouse Y");
		if (!Mathf.Approximately(mouseX, 0f) ||
			!Mathf.Approximately(mouseY, 0f))
		{
			inputEvents.Add(new LookAxis {axis = new Vector2(mouseX, mouseY)});
		}
		else
		{
			if (normalizedMousePosition != oldNormalizedMousePosition)
			{
				var deltaNormalized = normalizedMousePosition - oldNormalizedMousePosition;
				deltaNormalized.x *= 100 / 3f;
				deltaNormalized.y *= 100 / 2f;
				if (!Mathf.Approximately(deltaNormalized.x, 0f) ||
				    !Mathf.Approximately(deltaNormalized.y, 0f))
				{
					var axisEvent = new LookAxis {axis = deltaNormalized};
					inputEvents.Add(axisEvent);
				}
			}
		}
	}

	/// <summary>
	/// Takes at most one plugin event per frame and calls ResetCache only after that event is
	/// queued.
	/// </summary>
	void HandleSpaceWare()
	{
		if (!InputSpaceWare.Exist)
			return;
		var ev = InputSpaceWare.Get();
		if (ev == null)
			return;
		inputEvents.Add(ev);
		InputSpaceWare.ResetCache();
	}

	/// <summary>
	/// Runs in the editor when the serialized value changes, pushing the new sensitivity to the
	/// plugin immediately.
	/// </summary>
	void OnValidate()
	{
		InputSpaceWare.SetSensitivity(spacewareSensitivity);
	}
}
