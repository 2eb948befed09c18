/*
 * Declares managed copies of OpenVR native structs and enums so values can cross into and out of
 * the native runtime by marshalling. Each struct's field order and field types fix its native
 * layout, so fields must not be reordered, retyped or removed. VREvent_t carries an event type, a
 * device index, an age and a data member. The smaller VREvent_ records and the overlay types sit
 * beside it as fixed-layout records.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using UnityEngine;
namespace Valve.VR
{
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_t
	{
		/// <summary>
		/// Sequential layout puts eventType at offset 0, trackedDeviceIndex at 4 and
		/// eventAgeSeconds at 8, all before data.
		/// </summary>
		public uint eventType;
		public uint trackedDeviceIndex;
		public float eventAgeSeconds;
		// event data must be the end of the struct as its size is variable
		public VREvent_Data_t data;
	}
	public enum VROverlayInputMethod
	{
		None = 0,
		Mouse = 1,      // Send mouse events to overlay
	}
	public enum VROverlayTransformType
	{
		VROverlayTransform_Absolute = 0,
		VROverlayTransform_TrackedDeviceRelative = 1,
		VROverlayTransform_SystemOverlay = 2,
		VROverlayTransform_TrackedComponent = 3,
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VROverlayIntersectionParams_t
	{
		public HmdVector3_t vSource;
		public HmdVector3_t vDirection;
		public ETrackingUniverseOrigin eOrigin;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VROverlayIntersectionResults_t
	{
		public HmdVector3_t vPoint;
		public HmdVector3_t vNormal;
		public HmdVector2_t vUVs;
		public float fDistance;
	}
	/// <summary>
	/// Without a StructLayout attribute this still marshals in field order, since C# structs
	/// default to LayoutKind.Sequential, keeping uMin, vMin, uMax, vMax in sequence.
	/// </summary>
	public struct VRTextureBounds_t
	{
		public float uMin, vMin;
		public float uMax, vMax;
	}
	public struct VRVulkanTextureData_t
	{
		public ulong m_nImage;
		/// <summary>
		/// IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so the native size of this
		/// struct depends on process bitness.
		/// </summary>
		public System.IntPtr m_pDevice, m_pPhysicalDevice, m_pInstance, m_pQueue;
		public uint m_nQueueFamilyIndex;

		public uint m_nWidth, m_nHeight, m_nFormat, m_nSampleCount;
	}
	/// <summary>
	/// Members are consecutive numbers, not bit masks, so each names one flag on its own; OR-ing
	/// two gives another member, e.g. Curved | RGSS4X is 3, which is NoDashboardTab.
	/// </summary>
	public enum VROverlayFlags
	{
		None = 0,
		Curved = 1,
		RGSS4X = 2,
		NoDashboardTab = 3,
		AcceptsGamepadEvents = 4,
		ShowGamepadFocus = 5,
		SendVRScrollEvents = 6,
		SendVRTouchpadEvents = 7,
		ShowTouchPadScrollWheel = 8,
		TransferOwnershipToInternalProcess = 9,
		SideBySide_Parallel = 10,
		SideBySide_Crossed = 11,
		Panorama = 12,
		StereoPanorama = 13,
		SortWithNonSceneOverlays = 14,
		VisibleInDashboard = 15,
	}
	public enum VRMessageOverlayResponse
	{
		ButtonPress_0 = 0,
		ButtonPress_1 = 1,
		ButtonPress_2 = 2,
		ButtonPress_3 = 3,
		CouldntFindSystemOverlay = 4,
		CouldntFindOrCreateClientOverlay = 5,
		ApplicationQuit = 6
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Reserved_t
	{
		public ulong reserved0;
		public ulong reserved1;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Mouse_t
	{
		public float x, y;
		public uint button;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Scroll_t
	{
		public float xdelta, ydelta;
		public uint repeatCount;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_TouchPadMove_t
	{
		/// <summary>
		/// I1 marshals the bool as one byte instead of the default four-byte Win32 BOOL, so the
		/// floats after it start at offset 4.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool bFingerDown;
		public float flSecondsFingerDown;
		public float fValueXFirst;
		public float fValueYFirst;
		public float fValueXRaw;
		public float fValueYRaw;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Notification_t
	{
		public ulong ulUserValue;
		public uint notificationId;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Status_t
	{
		public uint statusState;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Ipd_t
	{
		public float ipdMeters;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Keyboard_t
	{
		/// <summary>
		/// Eight single-byte fields fill offsets 0 to 7 like an inline 8-byte array, which leaves
		/// uUserValue at offset 8 with no padding.
		/// </summary>
		public byte cNewInput0;
		public byte cNewInput1;
		public byte cNewInput2;
		public byte cNewInput3;
		public byte cNewInput4;
		public byte cNewInput5;
		public byte cNewInput6;
		public byte cNewInput7;
		public ulong uUserValue;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Process_t
	{
		public uint pid;
		public uint oldPid;
		/// <summary>
		/// After two uints this one-byte bool sits at offset 8.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool bForced;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Overlay_t
	{
		public ulong overlayHandle;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Property_t
	{
		public ulong container;
		public ETrackedDeviceProperty prop;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_Screenshot_t
	{
		public uint handle;
		public uint type;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_ScreenshotProgress_t
	{
		public float progress;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_EditingCameraSurface_t
	{
		public ulong overlayHandle;
		public uint nVisualMode;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_MessageOverlay_t
	{
		public uint unVRMessageOverlayResponse;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_PerformanceTest_t
	{
		public uint m_nFidelityLevel;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct VREvent_SeatedZeroPoseReset_t
	{
		[MarshalAs(UnmanagedType.I1)]
		public bool bResetBySystemMenu;
	}

	/// <summary>
	/// Both members start at offset 0, so they overlap like a C union: writing one overwrites the
	/// other, and only one holds meaningful data at a time.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct VROverlayIntersectionMaskPrimitive_Data_t
	{
		[FieldOffset(0)] public IntersectionMaskRectangle_t m_Rectangle;
		[FieldOffset(0)] public IntersectionMaskCircle_t m_Circle;
	}
	public struct VROverlayIntersectionMaskPrimitive_t
	{
		/// <summary>
		/// The union holds no marker of its own, so this field is the only in-struct record of
		/// whether m_Rectangle or m_Circle should be read.
		/// </summary>
		public EVROverlayIntersectionMaskPrimitiveType m_nPrimitiveType;
		public VROverlayIntersectionMaskPrimitive_Data_t m_Primitive;
	}
}
