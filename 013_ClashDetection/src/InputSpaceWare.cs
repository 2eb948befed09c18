/*
 * Wraps a native input plugin for a six-axis controller behind static methods, and tracks a
 * gamepad axis condition that InputSystem corrects for. Init registers the log and error
 * callbacks, initializes the plugin against the main window and applies sensitivity. After that,
 * Get returns at most one pending event per call, ResetCache follows once that event is consumed,
 * and Close shuts the plugin down. Tick recomputes IsSpinningBugPresent from the raw gamepad axes
 * each frame. The correction constants here are both the values that check matches and the offsets
 * InputSystem subtracts.
 */
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

public static class InputSpaceWare
{
	private const string pluginName = "Spaceware";

	/// <summary>
	/// These are exact raw left-stick readings that mark the condition. InputSystem subtracts them
	/// while the flag is set, so a raw -1 horizontal and a raw +1 vertical both become 0.
	/// </summary>
	public const float horizontalCorrection = -1;
	public const float verticalCorrection   = +1;

	/// <summary>
	/// These are unfiltered right-analog readings that mark the condition. They are matched within
	/// 0.00001 rather than exactly.
	/// </summary>
	public const float spinningCorrectionX = -0.1111111f;
	public const float spinningCorrectionY = +0.1111111f;

	#region Spaceware.dll
	/// <summary>
	/// Signature the plugin uses for both callbacks; the message arrives as an ANSI C string.
	/// </summary>
	private delegate void LogCallbackDelegate([MarshalAs(UnmanagedType.LPStr)] string message);
	
	[DllImport(pluginName, EntryPoint = "SpaceWare_Init", CharSet = CharSet.Ansi)]
	private static extern void SpaceWare_Init(System.IntPtr hWnd, string applicationId);

	[DllImport(pluginName, EntryPoint = "SpaceWare_Exist")]
	private static extern bool SpaceWare_Exist();

	[DllImport(pluginName, EntryPoint = "SpaceWare_DoesEventPresent")]
	private static extern bool SpaceWare_DoesEventPresent();

	[DllImport(pluginName, EntryPoint = "SpaceWare_Get")]
	private static extern void SpaceWare_Get(
		[In, Out] ref float tx,
		[In, Out] ref float ty,
		[In, Out] ref float tz,
		[In, Out] ref float rx,
		[In, Out] ref float ry,
		[In, Out] ref float rz,
		[In, Out] ref int buttons
	);

	[DllImport(pluginName, EntryPoint = "SpaceWare_ShowPropertyDialog")]
	private static extern void SpaceWare_ShowPropertyDialog();
	
	[DllImport(pluginName, EntryPoint = "SpaceWare_ResetCache")]
	private static extern void SpaceWare_ResetCache();

	[DllImport(pluginName, EntryPoint = "SpaceWare_SetSensitivity")]
	private static extern void SpaceWare_SetSensitivity(float sensetivity);

	[DllImport(pluginName, EntryPoint = "SpaceWare_Close")]
	private static extern void SpaceWare_Close();

	[DllImport(pluginName, EntryPoint = "SpaceWare_SetLogCallback", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
	private static extern void SpaceWare_SetLogCallback([MarshalAs(UnmanagedType.FunctionPtr)]LogCallbackDelegate callback);

	[DllImport(pluginName, EntryPoint = "SpaceWare_SetErrorCallback", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
	private static extern void SpaceWare_SetErrorCallback([MarshalAs(UnmanagedType.FunctionPtr)]LogCallbackDelegate callback);

	#endregion


	/// <summary>
	/// Both properties call into the plugin on every access; nothing is cached on the managed side.
	/// </summary>
	public static bool Exist => SpaceWare_Exist();
	public static bool DoesEventPresent => SpaceWare_DoesEventPresent();
	
	
	/// <summary>
	/// Static and marked MonoPInvokeCallback so native code can call it under ahead-of-time
	/// compilation. It forwards plugin messages to the Unity console.
	/// </summary>
	[MonoPInvokeCallback(typeof(LogCallbackDelegate))]
	private static void LogCallback(string message)
	{
		Debug.LogFormat("________ InputSpaceWare: {0}", message);
	}

	[MonoPInvokeCallback(typeof(LogCallbackDelegate))]
	private static void ErrorCallback(string message)
	{
		Debug.LogErrorFormat("________ InputSpaceWare: {0}", message);
	}

	/// <summary>
	/// Held in static fields so the delegates handed to native code stay referenced and are not
	/// garbage collected while the plugin keeps their function pointers.
	/// </summary>
	private static readonly LogCallbackDelegate logCallbackDelegate = LogCallback;
	private static readonly LogCallbackDelegate errorCallbackDelegate = ErrorCallback;

	/// <summary>
	/// Callbacks are registered before SpaceWare_Init so any message raised during initialization
	/// can reach the log. Sensitivity is applied only after the plugin is initialized.
	/// </summary>
	public static void Init(float sensitivity)
	{
		SpaceWare_SetLogCallback(logCallbackDelegate);
		SpaceWare_SetErrorCallback(errorCallbackDelegate);
		SpaceWare_Init(aux.PlatformHelper.MainWindowHandler, "Beldelin");
		SpaceWare_SetSensitivity(sensitivity);
		Debug.LogFormat("________ spaceWare was initialized / exist: {0}, sensitivity: {1}", Exist, sensitivity);
	}

	public static void Close()
	{
		SpaceWare_Close();
	}
	
	/// <summary>
	/// Returns null when the plugin reports no pending event. Otherwise the native call writes
	/// translation into ev.move, rotation into ev.rotate and the button state into ev.buttons,
	/// through refs to those fields.
	/// </summary>
	public static SpaceWareEvent Get()
	{
		if (!DoesEventPresent)
			return null;
		SpaceWareEvent ev = new SpaceWareEvent();
		SpaceWare_Get(ref ev.move.x, ref ev.move.y, ref ev.move.z, ref ev.rotate.x, ref ev.rotate.y, ref ev.rotate.z, ref ev.buttons);
		return ev;
	}
	
	public static void ShowPropertyDialog()
	{
		SpaceWare_ShowPropertyDialog();
	}
	
	public static void SetSensitivity(float sensitivity)
	{
		SpaceWare_SetSensitivity(sensitivity);
	}

	public static void ResetCache() => SpaceWare_ResetCache();

	/// <summary>
	/// Changed only through Tick. The setter stores and logs only when the value differs, so the
	/// log shows transitions rather than every frame.
	/// </summary>
	private static bool _isSpinningBugPresent;
	public static bool IsSpinningBugPresent
	{
		get => _isSpinningBugPresent;

		private set
		{
			if (_isSpinningBugPresent == value)
				return;

			Debug.LogFormat("_____ IsSpinningBugPresent will changed: {0} => {1}", _isSpinningBugPresent, value);
			_isSpinningBugPresent = value;
		}
	}

	public static void Tick()
	{
		IsSpinningBugPresent = DetermineIsSpinningBugPresent();
	}

	/// <summary>
	/// True only when all four checks pass: the left axes equal the corrections exactly, compared
	/// with != and no tolerance, and the unfiltered right analog is within 0.00001 of its
	/// constants. The first mismatch returns false.
	/// </summary>
	public static bool DetermineIsSpinningBugPresent()
	{
		if (Input.GetAxis("HorizontalGamepad") != horizontalCorrection)
			return false;

		if (Input.GetAxis("VerticalGamepad") != verticalCorrection)
			return false;

		if (Mathf.Abs(GamepadRightAnalog.GetXAxis(false) - spinningCorrectionX) > 0.00001f)
			return false;

		if (Mathf.Abs(GamepadRightAnalog.GetYAxis(false) - spinningCorrectionY) > 0.00001f)
			return false;

		return true;
	}
}
