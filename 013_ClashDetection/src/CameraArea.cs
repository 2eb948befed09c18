/*
 * Keeps the 3D camera's viewport in step with screen margins that come from one connected evented
 * property at a time. The single shared instance is reached through static wrappers, and its
 * constructor subscribes to resolution changes. Connecting or disconnecting a source, a margin
 * change, a resolution change or a fullscreen toggle all run UpdateRegularRect. That method turns
 * the margins into a normalized rect in UI screen space, and SetRect stores it, applies it to the
 * camera and passes the margins on in native pixels. The query methods scale the stored UI margins
 * by the rounded DPI factor to get native-pixel rects.
 */
using UnityEngine;

public class CameraArea
{
	/// <summary>
	/// The margin source in use; its OnChanged handler stays subscribed only while it is current.
	/// </summary>
	private IGetEventedProperty<RectOffsetStruct> currentConnection;

	/// <summary>
	/// When true, margins are treated as zero so the camera fills the whole screen.
	/// </summary>
	private bool forceFullscreen;

	/// <summary>
	/// Normalized viewport last applied; it starts at the full screen, 0 to 1 on both axes.
	/// </summary>
	private Rect currentRect = new Rect(0f, 0f, 1f, 1f);

	/// <summary>
	/// Margins in UI units last applied; GetCurrentNativeMargins multiplies them into native
	/// pixels.
	/// </summary>
	private RectOffsetStruct currentMargins_UI = new RectOffsetStruct(0, 0, 0, 0);

	private static CameraArea Instance => aux.LSingleton<CameraArea>.Instance;

	public static void ConnectHandlerS(IGetEventedProperty<RectOffsetStruct> connection)
	{
		Instance.ConnectHandler(connection);
	}

	public static void DisconnectHandlerS(IGetEventedProperty<RectOffsetStruct> connection)
	{
		Instance.DisconnectHandler(connection);
	}

	public static void ToggleHandler(IGetEventedProperty<RectOffsetStruct> connection, bool on)
	{
		if (on)
		{
			Instance.ConnectHandler(connection);
		}
		else
		{
			Instance.DisconnectHandler(connection);
		}
	}

	public CameraArea()
	{
		Events.Subscribe<ResolutionChange>(HandleResolutionChanged);
	}

	public void ConnectHandler(IGetEventedProperty<RectOffsetStruct> connection)
	{
		// Connecting the instance already held does nothing. A different one, or null, replaces
		// it, and the old one is unsubscribed first so its later changes no longer refresh the
		// camera.
		if (connection != currentConnection)
		{
			Unsubscribe(currentConnection);
			currentConnection = connection;
			Subscribe(currentConnection);
			Refresh();
		}
	}

	public void DisconnectHandler(IGetEventedProperty<RectOffsetStruct> connection)
	{
		// A disconnect request from any property other than the current one is ignored, so an
		// older source cannot clear a newer one.
		if (currentConnection != null && currentConnection == connection)
		{
			Unsubscribe(currentConnection);
			currentConnection = null;
			Refresh();
		}
	}

	public void ToggleFullscreenForScreenshot(bool forceFullscreen)
	{
		if (this.forceFullscreen != forceFullscreen)
		{
			this.forceFullscreen = forceFullscreen;
			// Forced, so the camera rect is reapplied even when the computed rect equals the
			// stored one.
			UpdateRegularRect(forceUpdateCameraRect: true);
		}
	}

	/// <summary>
	/// With native size 1920x1080 and UI margins (left 10, right 20, top 30, bottom 40) times 2,
	/// the result is x 20, y 60, width 1860, height 940.
	/// </summary>
	public RectInt GetCurrentRectInScreen_TopY0()
	{
		int nativeScreenWidth = aux.UnityHelpers.NativeScreenWidth;
		int nativeScreenHeight = aux.UnityHelpers.NativeScreenHeight;
		RectOffsetStruct currentNativeMargins = GetCurrentNativeMargins();
		return SubscribeMarginsFromRect_TopY0(nativeScreenWidth, nativeScreenHeight, currentNativeMargins);
	}

	public RectInt GetCurrentRectInScreen_BottomY0(bool excludeMargins)
	{
		int nativeScreenWidth = aux.UnityHelpers.NativeScreenWidth;
		int nativeScreenHeight = aux.UnityHelpers.NativeScreenHeight;
		RectOffsetStruct currentNativeMargins = GetCurrentNativeMargins();
		if(excludeMargins)
		{
			return SubscribeMarginsFromRect_BottomY0(nativeScreenWidth, nativeScreenHeight, currentNativeMargins);
		}
		// Without excludeMargins the whole native screen is returned, starting at the origin.
		return new RectInt(0, 0, nativeScreenWidth, nativeScreenHeight);
	}

	public RectOffsetStruct GetCurrentNativeMargins()
	{
		int marginsMultiplier = GetMarginsMultiplier();
		return currentMargins_UI.GetMultiplied(marginsMultiplier);
	}

	public int GetMarginsMultiplier()
	{
		// Mathf.RoundToInt rounds halves to the even number, so a scale of 1.5 gives 2 and 2.5
		// also gives 2.
		return Mathf.RoundToInt(RetinaSupport.uiDPIScale);
	}

	private void Subscribe(IGetEventedProperty<RectOffsetStruct> connection)
	{
		if (connection != null)
		{
			connection.OnChanged += ChangeHandler;
		}
	}

	private void Unsubscribe(IGetEventedProperty<RectOffsetStruct> connection)
	{
		if (connection != null)
		{
			connection.OnChanged -= ChangeHandler;
		}
	}

	private void HandleResolutionChanged(ResolutionChange eventObject)
	{
		UpdateRegularRect(forceUpdateCameraRect: true);
	}

	private void ChangeHandler(RectOffsetStruct s)
	{
		Refresh();
	}

	private void Refresh()
	{
		UpdateRegularRect(forceUpdateCameraRect: false);
	}

	private void UpdateRegularRect(bool forceUpdateCameraRect)
	{
		// The connected value is used only when fullscreen is not forced and a connection exists;
		// otherwise the margins are all zero.
		RectOffsetStruct margins = ((!forceFullscreen) ? (currentConnection?.Value ?? default(RectOffsetStruct)) : default(RectOffsetStruct));
		Rect uIRect = GetUIRect(margins);
		// Without force, the new margins are applied only when the normalized rect actually
		// changes.
		if (currentRect != uIRect || forceUpdateCameraRect)
		{
			SetRect(margins, uIRect);
		}
	}

	private void SetRect(RectOffsetStruct margins, Rect newRect)
	{
		currentRect = newRect;
		currentMargins_UI = margins;
		// Under forced VR the camera rect is left alone, but the stored state and the touch
		// margins are still updated.
		if (!VRManager.VRForced)
		{
			aux.UnityHelpers.Camera3d.rect = newRect;
		}
		DisableScreenshot.Call();
		// Reads currentMargins_UI, so that field must be assigned above before this call.
		aux.Singleton<TouchControllerBorderModificator>.Instance.SetCameraAreaMargins(GetCurrentNativeMargins());
	}

	private static RectInt UIRect_BottomY0(RectOffsetStruct margins)
	{
		int ui3ScreenWidth = aux.UnityHelpers.ui3ScreenWidth;
		int ui3ScreenHeight = aux.UnityHelpers.ui3ScreenHeight;
		return SubscribeMarginsFromRect_BottomY0(ui3ScreenWidth, ui3ScreenHeight, margins);
	}

	/// <summary>
	/// Origin at the bottom, so y is the bottom margin; nothing clamps the size, and margins wider
	/// than the screen give a negative width.
	/// </summary>
	private static RectInt SubscribeMarginsFromRect_BottomY0(int width, int height, RectOffsetStruct margins)
	{
		int left = margins.left;
		int bottom = margins.bottom;
		int width2 = width - margins.left - margins.right;
		int height2 = height - margins.bottom - margins.top;
		return new RectInt(left, bottom, width2, height2);
	}

	private static RectInt SubscribeMarginsFromRect_TopY0(int width, int height, RectOffsetStruct margins)
	{
		int left = margins.left;
		int top = margins.top;
		int width2 = width - margins.left - margins.right;
		int height2 = height - margins.bottom - margins.top;
		return new RectInt(left, top, width2, height2);
	}

	private static Rect GetUIRect(RectOffsetStruct margins)
	{
		RectInt rectInt = UIRect_BottomY0(margins);
		float screenWidth = aux.UnityHelpers.ui3ScreenWidth;
		float screenHeight = aux.UnityHelpers.ui3ScreenHeight;
		// For a 1000x500 UI screen with margins left 100, right 100, top 50, bottom 0, the integer
		// rect (100, 0, 800, 450) becomes (0.1, 0, 0.8, 0.9).
		return new Rect((float)rectInt.x / screenWidth, (float)rectInt.y / screenHeight, (float)rectInt.width / screenWidth, (float)rectInt.height / screenHeight);
	}
}
