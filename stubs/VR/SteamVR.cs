// Stand-in for the SteamVR Unity plug-in: runtime switch, renderer, controllers, tracked objects and matrix helpers.
// With no OpenVR runtime nothing presses, so every read is at rest.
using System;
using UnityEngine;
using Valve.VR;

public class SteamVR
{
	public static bool enabled;
}

public class SteamVR_Render : MonoBehaviour
{
	public static SteamVR_Render instance;

	void Awake()
	{
		instance = this;
	}
}

public class SteamVR_ControllerManager : MonoBehaviour
{
	public GameObject left;
	public GameObject right;
}

public class SteamVR_TrackedObject : MonoBehaviour
{
	public enum EIndex
	{
		None = -1,
		Hmd = 0,
	}

	public EIndex index = EIndex.None;

	/// <summary>Raised when the tracked device index changes.</summary>
	public event Action OnIndexChange;
}

public static class SteamVR_Controller
{
	public const int DevicesCount = 16;

	public class Device
	{
		public bool GetPress(EVRButtonId id)
		{
			return false;
		}

		public bool GetPressDown(EVRButtonId id)
		{
			return false;
		}

		public bool GetPressUp(EVRButtonId id)
		{
			return false;
		}

		public Vector2 GetAxis(EVRButtonId id = EVRButtonId.k_EButton_Axis0)
		{
			return Vector2.zero;
		}
	}

	static readonly Device[] devices = new Device[DevicesCount];

	public static Device Input(int deviceIndex)
	{
		if (devices[deviceIndex] == null)
			devices[deviceIndex] = new Device();
		return devices[deviceIndex];
	}
}

public static class SteamVR_Utils
{
	public static Vector3 GetPosition(Matrix4x4 matrix)
	{
		return new Vector3(matrix.m03, matrix.m13, matrix.m23);
	}

	/// <summary>Multiplies the first three columns by the per-axis scale; the translation stays.</summary>
	public static Matrix4x4 MakeRotationScaled(Matrix4x4 matrix, Vector3 scale)
	{
		matrix.SetColumn(0, matrix.GetColumn(0) * scale.x);
		matrix.SetColumn(1, matrix.GetColumn(1) * scale.y);
		matrix.SetColumn(2, matrix.GetColumn(2) * scale.z);
		return matrix;
	}
}
