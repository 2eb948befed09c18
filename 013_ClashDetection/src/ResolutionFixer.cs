/*
 * Manages the main window's size and mode and remembers the windowed size and mode in PlayerPrefs.
 * Start restores and applies the saved mode and size. OnEnable starts Worker, which checks for
 * monitor and window-state changes on each frame while the app is focused, no monitor save is
 * running and the UI scale is valid. Those checks and UI-scale changes only record requestedState
 * and arm a short timer. When the timer expires, Worker passes the state to ChangeResolution,
 * which picks a setter by mode, clamps windowed sizes to a DPI-scaled minimum, caps identical
 * retries, saves prefs and raises ResolutionChange at frame end.
 */
using UnityEngine;
using System.Collections;
using aux;
using System;
using input2;
using ui.screens;
using UnityEngine.Events;
using cde;

public sealed class ResolutionFixer : MonoBehaviour
{
    /// <summary>
    /// Window size plus mode. Setting width or height also stores that size divided by the current
    /// uiDPIScale and rounded down as the normalized value; for example, width 2048 at scale 2
    /// gives normalizedWidth 1024. Setting the same value again returns early, so the old
    /// normalized value stays even if the scale has changed since.
    /// </summary>
    private struct WindowState
    {
        private int _width;
        private int _normalizedWidth;
        private int _height;
        private int _normalizedHeight;
        public FullScreenMode screenMode;

        public int width
        {
            get { return _width; }
            set
            {
                if (_width == value)
                {
                    return;
                }
                _width = value;
                normalizedWidth = Mathf.FloorToInt(_width / RetinaSupport.uiDPIScale);
            }
        }

        public int normalizedWidth
        {
            get { return _normalizedWidth; }
            private set { _normalizedWidth = value; }
        }

        public int height
        {
            get { return _height; }
            set
            {
                if (_height == value)
                {
                    return;
                }
                _height = value;
                normalizedHeight = Mathf.FloorToInt(_height / RetinaSupport.uiDPIScale);
            }
        }

        public int normalizedHeight
        {
            get { return _normalizedHeight; }
            private set { _normalizedHeight = value; }
        }

        public override string ToString()
        {
            return string.Format(string.Format("window state: {0}x{1} (normilized: {2}x{3}), mode: {4}",
                width, height, normalizedWidth, normalizedHeight, screenMode));
        }

        /// <summary>
        /// Compares only raw width, height and mode and ignores the normalized sizes; it is an
        /// overload taking WindowState, not an override of object.Equals.
        /// </summary>
        public bool Equals(WindowState other)
        {
            return other.width == width && other.height == height && other.screenMode == screenMode;
        }
    }

    /// <summary>
    /// Unscaled minimum window size; MinWidth and MinHeight multiply it by uiDPIScale and truncate,
    /// so at scale 1.5 the minimum becomes 1536x1152.
    /// </summary>
    const int unscaledMinWidth = 1024;
    const int unscaledMinHeight = 768;

    public int MinWidth { get { return (int)(unscaledMinWidth * RetinaSupport.uiDPIScale); } }
    public int MinHeight { get { return (int)(unscaledMinHeight * RetinaSupport.uiDPIScale); } }

    void Start ()
	{
        Debug.Log("_____ Resolution fixer is going to initializing...");
        currentMonitorPointer = PlatformHelper.MonitorPointer;

		FullScreenMode screenMode = EnumUtil.FromInt(PlayerPrefs.GetInt(LastMainWindowScreenModeKey), PlatformHelper.WindowStateMode);
		// A saved exclusive or borderless full-screen mode is turned into Windowed at start; any
		// other saved mode is kept.
		if (screenMode == FullScreenMode.ExclusiveFullScreen || screenMode == FullScreenMode.FullScreenWindow) 
		{
			screenMode = FullScreenMode.Windowed;
		}

		windowedModeState.screenMode = screenMode;
        // The saved size is normalized, so it is multiplied back by the current uiDPIScale and
        // rounded up: a saved 1024 at scale 1.5 gives 1536. With no saved key the current screen
        // size is used, and under VRForced the unscaled 1024x768 minimum is used.
        windowedModeState.width = VRManager.VRForced ? unscaledMinWidth : PlayerPrefs.HasKey(WidthInWindowedModeKey) ? Mathf.CeilToInt(PlayerPrefs.GetInt(WidthInWindowedModeKey) * RetinaSupport.uiDPIScale) : Screen.width;
        windowedModeState.height = VRManager.VRForced ? unscaledMinHeight : PlayerPrefs.HasKey(HeightInWindowedModeKey) ? Mathf.CeilToInt(PlayerPrefs.GetInt(HeightInWindowedModeKey) * RetinaSupport.uiDPIScale) : Screen.height;

        // On quit, UpdateRegistry rewrites the startup window prefs, but only if the app is then
        // in a full-screen mode.
        ApplicationQuitter.Instance.OnQuit += UpdateRegistry;

        Debug.Log(string.Format("initialize window mode with: {0}", windowedModeState));
        // The restored state is applied at once instead of going through the delayed request path
        // that Worker uses.
        ChangeResolution(windowedModeState);
    }

    void OnEnable()
    {
        // On Android and iOS players the worker is never started, and IsActive stays false.
        if( Application.platform == RuntimePlatform.Android
            || Application.platform == RuntimePlatform.IPhonePlayer )
        {
            return;
        }
        // Resetting the attempt counter lets the first resolution changes after a re-enable go
        // through.
        currentAttemptIndex = 1;
        StartCoroutine(Worker());
    }

    void OnDisable()
    {
        // Clearing IsActive lets Worker leave its loop at its next check and unsubscribe from
        // UI-scale changes.
        IsActive = false;
    }

    public bool IsActive { get; private set; }

    void UdoptSizeToUIScale( float from, float to )
    {
        {
            // Only the new scale is used. In Windowed mode the remembered normalized windowed size
            // is multiplied by it (1024x768 normalized at scale 2 gives 2048x1536); in any other
            // mode the display resolution is requested. The result is queued as a delayed request,
            // not applied directly.
            float scale = to;
            FullScreenMode currentWindowMode = PlatformHelper.WindowStateMode;
            var wh = currentWindowMode == FullScreenMode.Windowed ? new Tuple<int, int>(
                Mathf.FloorToInt(windowedModeState.normalizedWidth * scale),
                Mathf.FloorToInt(windowedModeState.normalizedHeight * scale)                                )
                : DisplayResolution;
            int w = wh.Item1;
            int h = wh.Item2;
            Debug.Log( string.Format("ui scale changed: {0} => {1}\nadopt window size: {2}x{3} => {4}x{5}",
                from, to, Screen.width, Screen.height, w, h) );

            WindowState state = new WindowState()
            {
                width = w,
                height = h,
                screenMode = currentWindowMode,
            };

            FireResolutionChangedRequest(state);
        }
    }

    IEnumerator Loger()
    {
		while( IsActive )
		{
            yield return new WaitForSeconds( 10 );
			int monitorId = PlatformHelper.MonitorPointer;
			Debug.Log(string.Format( @"____________ screen: {0}x{1} / dpi: {2} / current resolution: {3}
                    window state: {4}
                    monitor pointer: {5}
                    display: {6}
                    {7}
                    {8}
                    ", Screen.width, Screen.height, Screen.dpi, Screen.currentResolution, 
                        PlatformHelper.WindowStateMode,
						monitorId, 
						TypeHelper.display2string(Display.main),
						GetDisplaysInfo(),
						GetResolutionsInfo()
						) );
		}
    }

	static string GetDisplaysInfo()
	{
		string str = "displays: ";
        int i = 0;
		foreach (var d in Display.displays)
		{
			str += string.Format("\n  #{0}: {1}", i++, TypeHelper.display2string(d));
		}
		return str;
	}

	static string GetResolutionsInfo()
	{
		string str = "resolutions: ";
        int i = 0;
		foreach (var r in Screen.resolutions)
		{
			str += string.Format("\n  #{0}: {1}", i++, r);
		}
		return str;
	}

    /// <summary>
    /// True while SaveCurrentMonitor runs. Worker skips its checks until that routine ends, because
    /// the routine switches modes for a moment and the change check would otherwise record those
    /// switches as window changes.
    /// </summary>
    public bool AreAsyncProcessesActive { get {
        return saveMonitorRoutine != null;
    } }

    IEnumerator     Worker()
    {
        IsActive = true;

        // The subscription and the first check wait for the end of the first frame.
        yield return new WaitForEndOfFrame();

        RetinaSupport.OnUIScaleChanged += UdoptSizeToUIScale;
        
        // One pass per frame at end of frame. The timer counts down by Time.deltaTime only while
        // the checks run, so an unfocused app keeps a pending request until it regains focus.
        while (IsActive)
        {                
            if( Application.isFocused && !AreAsyncProcessesActive && 
                RetinaSupport.Instance.IsUIScaleValid ) {
                CheckCurrentMonitor();
                CheckIfWindowSateWasChangedInPreviousFrame();

                // Debounce: every new request resets the timer to resolutionChangeInterval (0.333
                // s), so only the last of a burst of changes is applied, once changes stop for
                // about a third of a second.
                if (doesNeedChangeResolution) {
                    resolutionChangeTimer -= Time.deltaTime;
                    if (resolutionChangeTimer <= 0)
                    {
                        ChangeResolution(requestedState);
                        doesNeedChangeResolution = false;
                    }
                }
            }
	        yield return new WaitForEndOfFrame();
        }

        RetinaSupport.OnUIScaleChanged -= UdoptSizeToUIScale;
    }

    void ChangeResolution(WindowState state)
    {
        // Borderless full screen and maximized use the display resolution and ignore the state's
        // size; every other mode, ExclusiveFullScreen included, takes the windowed path with the
        // state's size.
        switch (state.screenMode)
        {
            case FullScreenMode.FullScreenWindow:
                SetMaxSizeInFullScreenMode();
                break;
            case FullScreenMode.MaximizedWindow:
                SetMaxSizeInMaximizedScreenMode();
                break;  
            default:
                SetSizeInWindowedMode(state.width, state.height);
                break;
        }

        // The event is raised even when the chosen setter skipped the change.
        FireResolutionChangeEventWithDelay();
    }

    /// <summary>
    /// Counter for repeating the same size and mode. A new target resets it to 1 and an identical
    /// target increments it, and once it reaches totalNumberOfAttempt (3) further calls are
    /// refused. Example: a new target sets 1, two identical calls raise it to 2 and 3, and the
    /// fourth identical call returns false without setting anything.
    /// </summary>
    private int currentAttemptIndex = 1;
    private const int totalNumberOfAttempt = 3;
    bool ChangeResolution(int w, int h, FullScreenMode screenMode)
    {
        if (currentAttemptIndex >= totalNumberOfAttempt)
        {
            return false;
        }

        if (previousAttemptWindowState.width != w || 
                previousAttemptWindowState.height != h || 
                previousAttemptWindowState.screenMode != screenMode)
        {
            previousAttemptWindowState.width = w;
            previousAttemptWindowState.height = h;
            previousAttemptWindowState.screenMode = screenMode;
            currentAttemptIndex = 1;
        }
        else
        {
            currentAttemptIndex++;
        }

        SetResolution(w, h, screenMode);

        return true;
    }

    WindowState previousAttemptWindowState;

    Rectangle windowRectCache;
    /// <summary>
    /// Reading this has a side effect: it compares the window rect with the one cached by the
    /// previous read and then updates the cache. It is true only when the rect did not change
    /// between two reads and the left mouse button is up, so a read right after the window moved is
    /// false.
    /// </summary>
    private bool IsWindowMovingFinished
    {
        get
        {
            bool isUnchanged = windowRectCache.Equals(PlatformHelper.WindowRect);
            windowRectCache = PlatformHelper.WindowRect;
            bool isMouseUpped = !VirtualKeyCodeChecker.IsVirtualKeyPressed(VKCode.VK_LBUTTON);
            return isUnchanged && isMouseUpped;
        }
    }

    const float movingCheckInterval = .2f;
    Coroutine saveMonitorRoutine;
    WindowState previousFrameWindowState;
    IEnumerator SaveCurrentMonitor()
    {
        // The disposer clears saveMonitorRoutine when the routine breaks out or finishes, which
        // lets Worker's checks run again.
        using(new ActionDisposer(delegate {
            saveMonitorRoutine = null;
        }))
        {
            var currentWindowMode = PlatformHelper.WindowStateMode;

            if (currentWindowMode != FullScreenMode.Windowed)
            {
                yield break;
            }

            // Polls every 0.2 s until the window has stopped moving and the mouse button is
            // released.
            while (!IsWindowMovingFinished)
            {
                yield return new WaitForSeconds(movingCheckInterval);
            }

            int currentWidth = Screen.width;
            int currentHeight = Screen.height;
            // Switches to another mode at the current size (borderless full screen on the Windows
            // player, maximized elsewhere), waits two frames, then switches back to the original
            // mode at that same size.
            var otherMode = Application.platform == RuntimePlatform.WindowsPlayer ? FullScreenMode.FullScreenWindow : FullScreenMode.MaximizedWindow;
            Screen.SetResolution(currentWidth, currentHeight, otherMode);
            yield return null;
            yield return null;
            Screen.SetResolution(currentWidth, currentHeight, currentWindowMode);
        }
    }

    static void SetResolution(int width, int height, FullScreenMode screenMode)
    {
        // On the Windows player, maximizing goes through PlatformHelper.MaximizeWindow, which
        // ignores width and height, and it is skipped entirely under VRForced; every other case
        // uses Screen.SetResolution.
        if (Application.platform == RuntimePlatform.WindowsPlayer && screenMode == FullScreenMode.MaximizedWindow)
        {
            if( !VRManager.VRForced )
                PlatformHelper.MaximizeWindow();
        }
        else
        {
            Screen.SetResolution(width, height, screenMode);
        }
    }

    Tuple<int, int> NormilizeSize(int w, int h)
    {
        if( w >= MinWidth && h >= MinHeight )
        {
            return new Tuple<int, int>(w, h);
        }
        Debug.Log(string.Format("requested size is less then the minimum: {0}x{1}, min: {2}x{3}, dpi: {4}\nsystem is going to set minimum size",
            Screen.width, Screen.height, MinWidth, MinHeight, Screen.dpi));
        // Outside the editor, sizes below the DPI-scaled minimum are raised one axis at a time; in
        // the editor they are only logged. At scale 1, 800x900 becomes 1024x900.
        if( !Application.isEditor )
        {
            w = Mathf.Max(MinWidth, w);
            h = Mathf.Max(MinHeight, h);
        }
        return new Tuple<int, int>(w, h);
	}

    /// <summary>
    /// Remembered user size and mode for Windowed mode. It supplies the size when leaving full
    /// screen or maximized, it is scaled on UI-scale changes, and UpdateRegistry saves it on quit.
    /// </summary>
    WindowState windowedModeState;

    void SetSizeInWindowedMode( int w, int h )
    {
        // Returning here keeps a refused attempt from also saving prefs; ChangeResolution repeats
        // the same limit check.
        if (currentAttemptIndex >= totalNumberOfAttempt)
        {
            Debug.Log("___ set up WINDOWED mode was skipped");
            return;
        }
        
        Tuple<int, int> normalizedSize = NormilizeSize(w, h);
        w = normalizedSize.Item1;
        h = normalizedSize.Item2;

        // Recording the target before the call means the next change check does not treat this
        // size as a user resize once Screen reports it; the normalized part of this record is the
        // size that gets saved.
        previousFrameWindowState.width = w; previousFrameWindowState.height = h;
        Debug.Log(String.Format("___ set WINDOWED mode: {0}x{1}", w, h));

        ChangeResolution(w, h, FullScreenMode.Windowed);
		// Saves the platform's mode as read right after the request, which is not necessarily
		// Windowed.
		SaveWindowState(PlatformHelper.WindowStateMode);
        SaveWindowedSize(previousFrameWindowState.normalizedWidth, previousFrameWindowState.normalizedHeight);
    }

    void SetMaxSizeInFullScreenMode()
    {
		Tuple<int, int> resolution = DisplayResolution;
        int w, h;
        w = resolution.Item1;
        h = resolution.Item2;
		// Skipped, with nothing saved, when the screen already has the display resolution, even if
		// the current mode differs.
		if (Screen.width == w && Screen.height == h)
		{
            Debug.Log("___ set up FULLSCREEN mode was skipped");
			return; // do not repeateing actions
		}

        previousFrameWindowState.width = w; previousFrameWindowState.height = h;
        Debug.Log( String.Format( "___ set max size for FULLSCREEN mode: {0}x{1}", w, h ) );

        ChangeResolution(w, h, FullScreenMode.FullScreenWindow);
		SaveWindowState(PlatformHelper.WindowStateMode);
    }

    void SetMaxSizeInMaximizedScreenMode()
    {
        Tuple<int, int> resolution = DisplayResolution;
        int w, h;
        w = resolution.Item1;
        h = resolution.Item2;
        if (Screen.width == w && Screen.height == h)
        {
            Debug.Log("___ set up MAXIMIZED mode was skipped");
            return; // do not repeateing actions
        }

        previousFrameWindowState.width = w; previousFrameWindowState.height = h;
        Debug.Log( String.Format("___ set max size for MAXIMIZED mode: {0}x{1}", w, h) );

        ChangeResolution(w, h, FullScreenMode.MaximizedWindow);
        SaveWindowState(PlatformHelper.WindowStateMode);
    }

    void CheckIfWindowSateWasChangedInPreviousFrame()
    {
        // Runs only when the screen size or platform mode differs from the last recorded state; it
        // records the new state and derives a request from it.
        if (previousFrameWindowState.width != Screen.width || 
            previousFrameWindowState.height != Screen.height || 
            previousFrameWindowState.screenMode != PlatformHelper.WindowStateMode)
        {
            WindowState oldState = previousFrameWindowState;
            previousFrameWindowState.width = Screen.width;
            previousFrameWindowState.height = Screen.height;
            previousFrameWindowState.screenMode = PlatformHelper.WindowStateMode;

            // Leaving borderless full screen or maximized for Windowed requests the remembered
            // windowed size instead of the current one. Example: a 1280x800 window is maximized to
            // 1920x1080 and then restored, so the request is 1280x800 Windowed.
            bool maximizeToFullScreen = oldState.screenMode == FullScreenMode.FullScreenWindow && 
                PlatformHelper.WindowStateMode == FullScreenMode.Windowed;
            bool maximizeToWindowedMaximized = oldState.screenMode == FullScreenMode.MaximizedWindow && 
                PlatformHelper.WindowStateMode == FullScreenMode.Windowed;
            WindowState requestedState = previousFrameWindowState;
            requestedState.width = maximizeToFullScreen || maximizeToWindowedMaximized ? windowedModeState.width : Screen.width;
            requestedState.height = maximizeToFullScreen || maximizeToWindowedMaximized ? windowedModeState.height : Screen.height;
            var displayResolution = DisplayResolution;
            // A window that stays Windowed but reaches exactly the display resolution is requested
            // as MaximizedWindow instead; on a 1920x1080 display, dragging the window to 1920x1080
            // requests MaximizedWindow.
            bool forceMaxizedScreenMode = oldState.screenMode == FullScreenMode.Windowed && 
                PlatformHelper.WindowStateMode == FullScreenMode.Windowed && 
                Screen.width == displayResolution.Item1 && Screen.height == displayResolution.Item2;
            if( forceMaxizedScreenMode )
            {
                requestedState.screenMode = FullScreenMode.MaximizedWindow;
            }

            // Only ordinary windowed-to-windowed resizes update the remembered windowed size; mode
            // transitions and the forced-maximize case leave it unchanged.
            if (!forceMaxizedScreenMode && PlatformHelper.WindowStateMode == FullScreenMode.Windowed && oldState.screenMode == FullScreenMode.Windowed)
            {
                windowedModeState = previousFrameWindowState;
            }

            // Each detected change restarts the attempt counter and makes the current state the
            // attempt baseline, so the retry limit opens again.
            currentAttemptIndex = 1;
            previousAttemptWindowState = previousFrameWindowState;

            // A request equal to the last requested state, whether still pending or already
            // applied, is dropped and the timer is not restarted.
            if (this.requestedState.Equals(requestedState))
            {
                return;
            }

            Debug.Log( String.Format(@"____________ window size was changed:
    {0} =>
    {1}
    requested state: {2}
    resolution: {3} / ui scale: {4} dpi: {5}", oldState, previousFrameWindowState, requestedState, Screen.currentResolution, RetinaSupport.uiDPIScale, Screen.dpi ) );

            FireResolutionChangedRequest(requestedState);
        }
    }

    /// <summary>
    /// Debounce state shared by FireResolutionChangedRequest and Worker: a pending flag, its
    /// countdown in seconds and the state to apply.
    /// </summary>
    bool doesNeedChangeResolution;
    float resolutionChangeTimer;
    const float resolutionChangeInterval = .333f;
    WindowState requestedState;

    void FireResolutionChangedRequest(WindowState state)
    {
        doesNeedChangeResolution = true;
        resolutionChangeTimer = resolutionChangeInterval;
        requestedState = state;
    }

    void FireResolutionChangeEventWithDelay()
    {
        StartCoroutine(ResolutionChangeEventRoutine());
    }

    void FireResolutionChangeEvent()
    {
        Debug.Log( string.Format(@"fire resolution change event for
            screen: {0}x{1}
            current resolution: {2}
            dpi: {3}
            mode: {4}", 
    Screen.width, Screen.height, Screen.currentResolution, Screen.dpi, PlatformHelper.WindowStateMode));
		Events.CallSync(new ResolutionChange());
    }

    IEnumerator					ResolutionChangeEventRoutine()
    {
        // ResolutionChange listeners run at the end of the frame that applied the change, not
        // inside ChangeResolution.
        yield return new WaitForEndOfFrame();
        FireResolutionChangeEvent();
    }

    static void SaveWindowState(FullScreenMode state)
    {
		PlayerPrefs.SetInt(LastMainWindowScreenModeKey, (int)state);
	}

	static void SaveWindowedSize(int width, int height)
	{
        Debug.Log(string.Format("saving windowed mode size: {0}x{1}", width, height));
        PlayerPrefs.SetInt(WidthInWindowedModeKey, width);
		PlayerPrefs.SetInt(HeightInWindowedModeKey, height);
	}

	/// <summary>
	/// Last seen monitor index; Start sets it, and CheckCurrentMonitor compares against it on each
	/// Worker pass.
	/// </summary>
	int currentMonitorPointer;

    /// <summary>
    /// PlayerPrefs keys for the remembered windowed size, which is stored normalized, and for the
    /// last screen mode.
    /// </summary>
    const string WidthInWindowedModeKey = "MainWindow.WindowedMode.Width";
    const string HeightInWindowedModeKey = "MainWindow.WindowedMode.Height";
    const string LastMainWindowScreenModeKey = "MainWindow.ScreenMode";

    void  CheckCurrentMonitor()
    {
        int currentDisplayIndex = PlatformHelper.MonitorPointer;
        if (currentMonitorPointer == currentDisplayIndex)
        {
            return;
        }

        currentMonitorPointer = PlatformHelper.MonitorPointer;

        // A monitor change starts SaveCurrentMonitor only in Windowed mode and only if none is
        // running; the index is updated either way, so a change seen while one runs does not start
        // another.
        if (saveMonitorRoutine == null && PlatformHelper.WindowStateMode == FullScreenMode.Windowed)
        {
            saveMonitorRoutine = StartCoroutine(SaveCurrentMonitor());
        }
    }

    static Tuple<int, int> DisplayResolution {
		get
		{
            // The last entry of Screen.resolutions serves as the display size; with no entries, or
            // under VRForced, the current screen size is returned.
            var resolution = Screen.resolutions != null && 
                Screen.resolutions.Length > 0 && !VRManager.VRForced ? 
                Screen.resolutions[Screen.resolutions.Length - 1] : new Resolution
            {
                width = Screen.width, height = Screen.height
            };

            int width = !VRManager.VRForced ? resolution.width : Screen.width;
            int height = !VRManager.VRForced ? resolution.height : Screen.height;

            return new Tuple<int, int>(width, height);
        }
	}

	void UpdateRegistry()
    {
        FullScreenMode screenMode = PlatformHelper.WindowStateMode;
        // Acts only when quitting from exclusive or borderless full screen; in other modes the
        // prefs written during the session stay as they are.
        if ( screenMode != FullScreenMode.ExclusiveFullScreen && screenMode != FullScreenMode.FullScreenWindow) 
        {
        	return;
        }

        WindowState state = windowedModeState;
       	UpdateInitialWindowState(state);
    }

    static void UpdateInitialWindowState(WindowState state)
    {
        // Writes the Screenmanager startup keys so the next launch opens windowed at the
        // remembered raw size with native resolution off, then mirrors mode and size into this
        // class's own keys.
        PlayerPrefs.SetInt("Screenmanager Fullscreen mode", (int)FullScreenMode.Windowed);
        PlayerPrefs.SetInt("Screenmanager Resolution Use Native", 0);
        // Changes only this local copy of the struct, so the SaveWindowState call below stores
        // Windowed.
        state.screenMode = FullScreenMode.Windowed;
        PlayerPrefs.SetInt("Screenmanager Resolution Width", state.width);
        PlayerPrefs.SetInt("Screenmanager Resolution Height", state.height);

        // user data
        SaveWindowState(state.screenMode);
        // Saves the normalized size, as SetSizeInWindowedMode does; Start scales it back up.
        SaveWindowedSize(state.normalizedWidth, state.normalizedHeight);

        Debug.Log( string.Format("window registry data was updated...\n{0}\n {1}: {2}\n{3}: {4}", state,
            "Screenmanager Fullscreen mode", (int)FullScreenMode.Windowed, "Screenmanager Resolution Use Native", 0) );
    }
}
