// Stand-in for the Oculus OVR plug-in (Oculus Integration for Unity): controller input.
// Button and axis state is kept per controller; with no Oculus runtime no controller connects, so all reads stay at rest.
using System.Collections.Generic;
using UnityEngine;

public static class OVRInput
{
	[System.Flags]
	public enum Controller : uint
	{
		None = 0,
		LTouch = 0x00000001,
		RTouch = 0x00000002,
		Touch = LTouch | RTouch,
		Active = 0x80000000,
		All = ~None,
	}

	[System.Flags]
	public enum Button : uint
	{
		None = 0,
		PrimaryIndexTrigger = 0x00002000,
		PrimaryHandTrigger = 0x00004000,
		PrimaryThumbstickUp = 0x00010000,
		PrimaryThumbstickDown = 0x00020000,
		PrimaryThumbstickLeft = 0x00040000,
		PrimaryThumbstickRight = 0x00080000,
		Any = ~None,
	}

	[System.Flags]
	public enum RawButton : uint
	{
		None = 0,
		Y = 0x00000200,
		Any = ~None,
	}

	public enum Axis2D
	{
		None = 0,
		PrimaryThumbstick = 0x01,
	}

	class ControllerState
	{
		public uint buttons;
		public uint previousButtons;
		public uint rawButtons;
		public uint previousRawButtons;
		public Vector2 thumbstick;
	}

	static Controller connectedControllers = Controller.None;
	static Controller activeController = Controller.None;
	static readonly Dictionary<Controller, ControllerState> states = new Dictionary<Controller, ControllerState>
	{
		{ Controller.LTouch, new ControllerState() },
		{ Controller.RTouch, new ControllerState() },
	};

	/// <summary>Advances one frame: this frame's state becomes the previous one.</summary>
	public static void Update()
	{
		foreach (var state in states.Values)
		{
			state.previousButtons = state.buttons;
			state.previousRawButtons = state.rawButtons;
		}
	}

	public static bool IsControllerConnected(Controller controller)
	{
		return (connectedControllers & controller) == controller && controller != Controller.None;
	}

	public static Controller GetActiveController()
	{
		return activeController;
	}

	static IEnumerable<ControllerState> resolve(Controller controller)
	{
		if (controller == Controller.Active)
			controller = activeController;
		foreach (var pair in states)
			if ((controller & pair.Key) != 0 && (connectedControllers & pair.Key) != 0)
				yield return pair.Value;
	}

	public static bool Get(Button button, Controller controller = Controller.Active)
	{
		foreach (var s in resolve(controller))
			if ((s.buttons & (uint)button) != 0)
				return true;
		return false;
	}

	public static bool GetDown(Button button, Controller controller = Controller.Active)
	{
		foreach (var s in resolve(controller))
			if ((s.buttons & ~s.previousButtons & (uint)button) != 0)
				return true;
		return false;
	}

	public static bool GetUp(Button button, Controller controller = Controller.Active)
	{
		foreach (var s in resolve(controller))
			if ((~s.buttons & s.previousButtons & (uint)button) != 0)
				return true;
		return false;
	}

	public static bool GetDown(RawButton button, Controller controller = Controller.Active)
	{
		foreach (var s in resolve(controller))
			if ((s.rawButtons & ~s.previousRawButtons & (uint)button) != 0)
				return true;
		return false;
	}

	public static Vector2 Get(Axis2D axis, Controller controller = Controller.Active)
	{
		foreach (var s in resolve(controller))
			if (axis == Axis2D.PrimaryThumbstick)
				return s.thumbstick;
		return Vector2.zero;
	}
}
