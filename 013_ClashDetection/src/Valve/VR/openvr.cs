using System;
using System.Runtime.InteropServices;

namespace Valve.VR
{
	/// <summary>
	/// Both fields point to native strings, so read them through Marshal rather than as managed
	/// strings.
	/// </summary>
	public struct AppOverrideKeys_t
	{
		public IntPtr pchKey;
		public IntPtr pchValue;
	}

	/// <summary>
	/// There is no zero member, so a default value of this type names no config file.
	/// </summary>
	public enum EChaperoneConfigFile
	{
		Live = 1,
		Temp = 2,
	}

	public enum EChaperoneImportFlags
	{
		EChaperoneImport_BoundsOnly = 0x0001,
	}

	/// <summary>
	/// COUNT is the number of styles, not a usable style.
	/// </summary>
	public enum ECollisionBoundsStyle
	{
		COLLISION_BOUNDS_STYLE_BEGINNER = 0,
		COLLISION_BOUNDS_STYLE_INTERMEDIATE = 1,
		COLLISION_BOUNDS_STYLE_SQUARES = 2,
		COLLISION_BOUNDS_STYLE_ADVANCED = 3,
		COLLISION_BOUNDS_STYLE_NONE = 4,
		COLLISION_BOUNDS_STYLE_COUNT = 5,
	}

	/// <summary>
	/// Numeric values mirror the native header and must not be renumbered.
	/// </summary>
	public enum EColorSpace
	{
		/** The correct setting is chosen based on the texture upload format. */
		Auto = 0,

		/* Treated as sRGB color space. */
		Gamma = 1,

		/* Treated as Linear color space. */
		Linear = 2,
	};

	/// <summary>
	/// Structs lay out sequentially by default, so field order and types must match the native
	/// struct exactly.
	/// </summary>
	public struct CameraVideoStreamFrameHeader_t
	{
		public EVRTrackedCameraFrameType eFrameType;
		public uint nWidth;
		public uint nHeight;
		public uint nBytesPerPixel;
		public uint nFrameSequence;
		public TrackedDevicePose_t standingTrackedDevicePose;
	};

	/// <summary>
	/// Field order must match the native context, because each pointer is read by its position.
	/// </summary>
	public struct COpenVRContext
	{
		public IntPtr m_pVRSystem;
		public IntPtr m_pVRChaperone;
		public IntPtr m_pVRChaperoneSetup;
		public IntPtr m_pVRCompositor;
		public IntPtr m_pVROverlay;
		public IntPtr m_pVRResources;
		public IntPtr m_pVRRenderModels;
		public IntPtr m_pVRExtendedDisplay;
		public IntPtr m_pVRSettings;
		public IntPtr m_pVRApplications;
		public IntPtr m_pVRTrackedCamera;
		public IntPtr m_pVRScreenshots;
		public IntPtr m_pVRDriverManager;
	}

	/// <summary>
	/// The underlying type is int, so Unknown can sit at -1 below Idle.
	/// </summary>
	public enum EDeviceActivityLevel
	{
		k_EDeviceActivityLevel_Unknown = -1,
		k_EDeviceActivityLevel_Idle = 0,
		k_EDeviceActivityLevel_UserInteraction = 1,
		k_EDeviceActivityLevel_UserInteraction_Timeout = 2,
		k_EDeviceActivityLevel_Standby = 3,
	}

	public enum ETrackedDeviceClass
	{
		Invalid = 0,  // the ID was not valid.
		HMD = 1,         // Head-Mounted Displays
		Controller = 2,         // Tracked controllers
		GenericTracker = 3,         // Generic trackers, similar to controllers
		TrackingReference = 4,         // Camera and base stations that serve as tracking reference points
		DisplayRedirect = 5,         // Accessories that aren't necessarily tracked themselves, but may redirect video output from other tracked devices
	};

	public enum ETrackingUniverseOrigin
	{
		TrackingUniverseSeated = 0,         // Tracking system with 0 at a fixed position on the floor near the seated area
		TrackingUniverseStanding = 1,     // Tracking system with 0 at a fixed position on the floor in the center of the taped out area
		TrackingUniverseRawAndUncalibrated = 2,
	};

	public enum ETextureType
	{
		DirectX = 0,  // Handle has been cast to D3D11 ID3D11Resource (or earlier) and is a HANDLE, use CreateSharedHandle.
		OpenGL = 1,         // Handle is an OpenGL texture name or an OpenGL render buffer name, depending on submit flags
		Vulkan = 2,      // Handle is a pointer to a VRVulkanTextureData_t structure
		IOSurface = 3,         // Handle is a macOS cross-process-sharable IOSurfaceRef, use CreateSharedHandle
		DirectX12 = 4,        // Handle is a pointer to a D3D12TextureData_t structure
	};

	/// <summary>
	/// Values group by hundreds: 1xx is calibrating and 2xx is running. There is no zero member, so
	/// a default value is not a valid result.
	/// </summary>
	public enum ETrackingResult
	{
		Uninitialized = 1,
		Calibrating_InProgress = 100,         // The hardware has reported valid poses but orientation is still estimated
		Calibrating_OutOfRange = 101,        // Tracking is functioning but the user's pose is outside of expected values
		Running_OK = 200, // Tracking is fully functional
		Running_OutOfRange = 201,        // Tracking is functioning but with reduced accuracy or precision (e.g. Out of Trackable Area or Line of Sight disrupted)
	};

	public struct DistortionCoordinates_t
	{
		public float rfRed0;
		public float rfRed1;
		public float rfGreen0;
		public float rfGreen1;
		public float rfBlue0;
		public float rfBlue1;
	};
	/// <summary>
	/// A pointer to this struct is what gets submitted when the texture type is DirectX12.
	/// </summary>
	public struct D3D12TextureData_t
	{
		public IntPtr m_pResource;
		public IntPtr m_pCommandQueue;
		public uint m_nNodeMask;
	};

	/// <summary>
	/// Count is the number of directions, not a direction.
	/// </summary>
	public enum EOverlayDirection
	{
		Up = 0,
		Down = 1,
		Left = 2,
		Right = 3,

		Count = 4,
	};

	public enum ETrackedControllerRole
	{
		Invalid = 0,  // Invalid value for controller type
		LeftHand = 1, // Tracked device associated with the left hand
		RightHand = 2, // Tracked device associated with the right hand
	};
	/// <summary>
	/// Max marks the end of the mesh types and is not a mesh type itself.
	/// </summary>
	public enum EHiddenAreaMeshType
	{
		k_eHiddenAreaMesh_Standard = 0,      // Original hidden area mesh
		k_eHiddenAreaMesh_Inverse = 1,       // Inverse of the hidden area mesh. Render the mesh, reversing the vertex winding
		k_eHiddenAreaMesh_LineLoop = 2,       // Mesh forms a closed loop, can not be reversed, clear with line loop primitive
		k_eHiddenAreaMesh_Max = 3,
	};



	public enum EGamepadTextInputMode
	{
		k_EGamepadTextInputModeNormal = 0,
		k_EGamepadTextInputModePassword = 1,
		k_EGamepadTextInputModeSubmit = 2,
	};

	public enum EGamepadTextInputLineMode
	{
		k_EGamepadTextInputLineModeSingleLine = 0,
		k_EGamepadTextInputLineModeMultipleLines = 1,
	};

	/// <summary>
	/// Each member is a single bit, so they combine. For example, IsVisible | IsPressed = 0x0A.
	/// </summary>
	public enum EVRComponentProperty
	{
		IsStatic = (1 << 0),
		IsVisible = (1 << 1),
		IsTouched = (1 << 2),
		IsPressed = (1 << 3),
		IsScrolled = (1 << 4),
	};

	public enum EVRControllerAxisType
	{
		k_eControllerAxis_None = 0,          // No axis selected for this binding
		k_eControllerAxis_TrackPad = 1,       // Axis corresponds to trackpad. Translate into 0-1 range and scale by trackpad size parameter when using as an absolute position value
		k_eControllerAxis_Joystick = 2,       // Axis corresponds to joystick. Use an inverse clamped linear mapping for the axis values.
		k_eControllerAxis_Trigger = 3,       // Axis corresponds to trigger. Use as a ratio of the full trigger travel (including click) as opposed to pull.
	};

	public enum EVRControllerEventOutputType
	{
		ControllerEventOutput_OSEvents = 0,      // Events are sent to the operating system as mouse/keyboard/joystick events
		ControllerEventOutput_VREvents = 1,      // Events are sent to the openvr event queue as VREvent_ScrollDiscrete, VREvent_Joystick or VREvent_Mouse* events
	};

	/// <summary>
	/// The gaps between values match the native header, so keep them exactly as they are.
	/// </summary>
	public enum EVRApplicationTransitionState
	{
		VRApplicationTransition_None = 0,
		VRApplicationTransition_OldAppQuitSent = 10,
		VRApplicationTransition_WaitingForExternalLaunch = 11,
		VRApplicationTransition_NewAppLaunched = 20,
	};
}
