// Stand-in for the OpenVR C# binding (Valve.VR) of the SteamVR Unity plug-in: types that the project's partial
// copy of openvr.cs names but does not declare, with the native layouts of openvr.h (those built only from types
// of that copy, VREvent_Data_t and TrackedDevicePose_t, must go into the copy itself).
using System.Runtime.InteropServices;

namespace Valve.VR
{
	public enum EVRButtonId
	{
		k_EButton_System = 0,
		k_EButton_ApplicationMenu = 1,
		k_EButton_Grip = 2,
		k_EButton_Axis0 = 32,
		k_EButton_Axis1 = 33,
	}

	public enum ETrackedDeviceProperty
	{
		Prop_Invalid = 0,
	}

	public enum EVRTrackedCameraFrameType
	{
		Distorted = 0,
		Undistorted = 1,
		MaximumUndistorted = 2,
		MAX_CAMERA_FRAME_TYPES = 3,
	}

	public enum EVROverlayIntersectionMaskPrimitiveType
	{
		OverlayIntersectionPrimitiveType_Rectangle = 0,
		OverlayIntersectionPrimitiveType_Circle = 1,
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct HmdVector2_t
	{
		public float v0;
		public float v1;
	}

	/// <summary>Row-major 3x4 pose matrix (rotation and translation), as openvr.h lays it out.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HmdMatrix34_t
	{
		public float m0, m1, m2, m3;
		public float m4, m5, m6, m7;
		public float m8, m9, m10, m11;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct HmdVector3_t
	{
		public float v0;
		public float v1;
		public float v2;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct IntersectionMaskRectangle_t
	{
		public float m_flTopLeftX;
		public float m_flTopLeftY;
		public float m_flWidth;
		public float m_flHeight;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct IntersectionMaskCircle_t
	{
		public float m_flCenterX;
		public float m_flCenterY;
		public float m_flRadius;
	}
}
