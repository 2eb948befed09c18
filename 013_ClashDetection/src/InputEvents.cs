// New in the build: written from its callers (InputSystem, which collects a frame's input and fires it after rendering, and the controllers, cameras and panels that subscribe).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A synchronous event bus: handlers subscribe by event type, and CallSync hands an event to
/// every handler of its type at once, in the order they subscribed.
/// </summary>
public static class Events
{
	static readonly Dictionary<Type, List<Delegate>> handlers = new Dictionary<Type, List<Delegate>>();

	public static void Subscribe<T>(Action<T> handler) where T : EventBaseParent
	{
		if (!handlers.TryGetValue(typeof(T), out var list))
			handlers[typeof(T)] = list = new List<Delegate>();
		list.Add(handler);
	}

	public static void Unsubscribe<T>(Action<T> handler) where T : EventBaseParent
	{
		if (handlers.TryGetValue(typeof(T), out var list))
			list.Remove(handler);
	}

	public static void CallSync<T>(T e) where T : EventBaseParent
	{
		if (!handlers.TryGetValue(typeof(T), out var list))
			return;
		// A copy, so a handler may subscribe or unsubscribe while the event is handed out.
		foreach (var handler in list.ToArray())
			((Action<T>)handler)(e);
	}
}

/// <summary>
/// An input event that InputSystem collects during the frame and fires with CallSync.
/// </summary>
public abstract class EventBaseParent
{
	public abstract void CallSync();
}

/// <summary>
/// Fires the event to the handlers of its own type T.
/// </summary>
public abstract class EventBase<T> : EventBaseParent where T : EventBase<T>
{
	public override void CallSync()
	{
		Events.CallSync((T)this);
	}
}

public class GamepadButtonsHolded : EventBase<GamepadButtonsHolded>
{
	public HashSet<GamepadButtons> buttons;
}

public class GamepadButtonsUp : EventBase<GamepadButtonsUp>
{
	public HashSet<GamepadButtons> buttons;
}

/// <summary>
/// The gamepad's right stick. The corrected reading takes off the constant offset that a faulty
/// driver reports (see InputSpaceWare.IsSpinningBugPresent).
/// </summary>
public static class GamepadRightAnalog
{
	public static bool xbox360ProfileIsActive { get; set; }

	public static float GetXAxis(bool corrected)
	{
		var val = Input.GetAxis("RightAnalogHorizontal");
		return corrected && InputSpaceWare.IsSpinningBugPresent ? val - InputSpaceWare.spinningCorrectionX : val;
	}

	public static float GetYAxis(bool corrected)
	{
		var val = Input.GetAxis("RightAnalogVertical");
		return corrected && InputSpaceWare.IsSpinningBugPresent ? val - InputSpaceWare.spinningCorrectionY : val;
	}
}

public class GyroAxesChange : EventBase<GyroAxesChange>
{
	public Vector2 stateAxes;
}

public class KeyboardButtonsDown : EventBase<KeyboardButtonsDown>
{
	public HashSet<KeyCode> buttons;
}

public class KeyboardButtonsHolded : EventBase<KeyboardButtonsHolded>
{
	public HashSet<KeyCode> buttons;
}

public class KeyboardButtonsUp : EventBase<KeyboardButtonsUp>
{
	public HashSet<KeyCode> buttons;
}

public class LookAxis : EventBase<LookAxis>
{
	public Vector2 axis;
}

public class LookAxisGamepad : EventBase<LookAxisGamepad>
{
	public Vector2 axis;
}

public class MouseLeftDown : EventBase<MouseLeftDown>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseLeftUp : EventBase<MouseLeftUp>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseMove : EventBase<MouseMove>
{
	public Vector3 pixelDelta;
	public Vector3 normalizedDelta;
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseRightDown : EventBase<MouseRightDown>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseRightUp : EventBase<MouseRightUp>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseWheel : EventBase<MouseWheel>
{
	public float delta;
}

public class MovementAxesChange : EventBase<MovementAxesChange>
{
	public Vector2 stateAxes;
}

public class MovementAxis : EventBase<MovementAxis>
{
	public Vector2 axis;
}

public class MovementAxisGamepad : EventBase<MovementAxisGamepad>
{
	public Vector2 axis;
}

public class ResolutionChange : EventBase<ResolutionChange>
{
}

public class RotationAxesChange : EventBase<RotationAxesChange>
{
	public Vector2 stateAxes;
}

public class SpaceWareEvent : EventBase<SpaceWareEvent>
{
	/// <summary>
	/// Filled by the 3D mouse plug-in through refs: translation, rotation and the button bits.
	/// </summary>
	public Vector3 move;
	public Vector3 rotate;
	public int buttons;
}

public class TouchEvent : EventBase<TouchEvent>
{
	public TouchInput.Touch touch;
}
