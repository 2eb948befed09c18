// New in the build: written from its callers (the AdvancedCamera.Inject* methods for the mouse, keyboard and gamepad,
// which nothing called, and the events InputSystem fires for them, which nothing received).
using application.logic;

/// <summary>
/// Feeds the desktop's mouse, keyboard and gamepad input, as InputSystem collects it, into the camera: the look axes
/// orbit or turn it, the wheel zooms, the movement axes and keys walk or fly it, as the navigation mode decides.
/// </summary>
public sealed class DesktopCameraInput : InteractiveCamera.Input
{
	protected override void InputSubscribe()
	{
		Events.Subscribe<LookAxis>(OnLookAxis);
		Events.Subscribe<LookAxisGamepad>(OnLookAxisGamepad);
		Events.Subscribe<MouseWheel>(OnMouseWheel);
		Events.Subscribe<MouseMove>(OnMouseMove);
		Events.Subscribe<MovementAxis>(OnMovementAxis);
		Events.Subscribe<MovementAxisGamepad>(OnMovementAxisGamepad);
		Events.Subscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
		Events.Subscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);
		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		Events.Subscribe<GamepadButtonsUp>(OnGamepadButtonsUp);
	}

	protected override void InputUnsubscribe()
	{
		Events.Unsubscribe<LookAxis>(OnLookAxis);
		Events.Unsubscribe<LookAxisGamepad>(OnLookAxisGamepad);
		Events.Unsubscribe<MouseWheel>(OnMouseWheel);
		Events.Unsubscribe<MouseMove>(OnMouseMove);
		Events.Unsubscribe<MovementAxis>(OnMovementAxis);
		Events.Unsubscribe<MovementAxisGamepad>(OnMovementAxisGamepad);
		Events.Unsubscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
		Events.Unsubscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);
		Events.Unsubscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		Events.Unsubscribe<GamepadButtonsUp>(OnGamepadButtonsUp);
	}

	/// <summary>
	/// As the 3D mouse's input: taken while a navigation sub-mode runs, or with a model loaded on a screen that allows
	/// navigation.
	/// </summary>
	bool Takes => IsActive && (NavigationManager.IsThisNavigationMode ||
		(Scene.vimRoot != null && NavigationManager.IsThisNavigationCompatibleState));

	void OnLookAxis(LookAxis ev) { if (Takes) advancedCamera.InjectLookAxis(ev.axis); }
	void OnLookAxisGamepad(LookAxisGamepad ev) { if (Takes) advancedCamera.InjectLookAxisGamepad(ev.axis); }
	void OnMouseMove(MouseMove ev) { if (Takes) advancedCamera.InjectMouseMove(ev); }
	void OnMovementAxis(MovementAxis ev) { if (Takes) advancedCamera.InjectMovementAxis(ev.axis); }
	void OnMovementAxisGamepad(MovementAxisGamepad ev) { if (Takes) advancedCamera.InjectMovementAxis(ev.axis); }
	void OnKeyboardButtonsHolded(KeyboardButtonsHolded ev) { if (Takes) advancedCamera.InjectKeyboardButtonsHolded(ev); }
	void OnKeyboardButtonsUp(KeyboardButtonsUp ev) { if (Takes) advancedCamera.InjectKeyboardButtonsUp(ev); }
	void OnGamepadButtonsHolded(GamepadButtonsHolded ev) { if (Takes) advancedCamera.InjectGamepadButtonsHolded(ev.buttons); }
	void OnGamepadButtonsUp(GamepadButtonsUp ev) { if (Takes) advancedCamera.InjectGamepadButtonsUp(ev.buttons); }

	/// <summary>
	/// The wheel over a panel or with a field focused is the panel's (as the minimap's zoom takes it).
	/// </summary>
	void OnMouseWheel(MouseWheel ev)
	{
		if (Takes && (NavigationManager.IsThisNavigationMode || !UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered))
			advancedCamera.InjectMouseWheel(ev.delta);
	}
}
