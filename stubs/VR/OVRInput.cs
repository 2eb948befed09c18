// Stand-in for the Oculus OVR plug-in (Oculus Integration for Unity): controller input.
// With no Oculus runtime no controller connects, so every read is at rest.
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

	/// <summary>
	/// Only the buttons used here are declared; the Oculus plug-in's Button enum also has face,
	/// menu, shoulder and secondary buttons, which can't be named against this stub.
	/// </summary>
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

	/// <summary>Advances one frame.</summary>
	public static void Update()
	{
	}

	public static bool IsControllerConnected(Controller controller)
	{
		return false;
	}

	public static Controller GetActiveController()
	{
		return Controller.None;
	}

	public static bool Get(Button button, Controller controller = Controller.Active)
	{
		return false;
	}

	public static bool GetDown(Button button, Controller controller = Controller.Active)
	{
		return false;
	}

	public static bool GetUp(Button button, Controller controller = Controller.Active)
	{
		return false;
	}

	public static bool GetDown(RawButton button, Controller controller = Controller.Active)
	{
		return false;
	}

	public static Vector2 Get(Axis2D axis, Controller controller = Controller.Active)
	{
		return Vector2.zero;
	}
}
