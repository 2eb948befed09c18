/*
 * Chooses a UI scale factor and applies it to both the iGUI root and the uGUI CanvasScalers. The
 * factor comes, in order, from the UIScale setting, a startup override, or the screen DPI matched
 * against fixed bands. The static uiDPIScale setter raises change events only on real changes, and
 * a handler registered in Start pushes each new value to both UI systems. Start also launches a
 * coroutine that re-checks Screen.dpi every third of a second. Disabling the component stops
 * polling and resets the scale to 1, unless the application is quitting.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// With ExecuteInEditMode, Start and OnDisable also run in the editor outside play mode.
/// </summary>
[ExecuteInEditMode]
public sealed class RetinaSupport : MonoBehaviour
{   
    public const float DefaultDPIScale = 1.0f;

    /// <summary>
    /// Describes one DPI band, with minimum screen sizes and the scale it selects; both band bounds
    /// are inclusive.
    /// </summary>
    private class ScreenScaleCondition
    {
        private readonly bool isForciblyActivated;
        public float dpiMin;
        public float dpiMax;
        public int minScreenWidth;
        public int minScreenHeight;
        public float dpiScale;

        public ScreenScaleCondition(bool isForciblyActivated = false)
        {
            this.isForciblyActivated = isForciblyActivated;
        }

        /// <summary>
        /// A forced condition always matches. Otherwise the DPI must fall inside dpiMin..dpiMax and
        /// the screen must meet both minimum sizes; &amp;&amp; binds tighter than ||.
        /// </summary>
        public bool IsValid()
        {
            return isForciblyActivated ||
                (Screen.dpi >= dpiMin && Screen.dpi <= dpiMax) &&
                (Screen.width >= minScreenWidth && Screen.height >= minScreenHeight);
        }
    }

    public static RetinaSupport Instance => Singleton<RetinaSupport>.Instance;
    public static RetinaSupport Initialize() => Instance;

    private static float _uiDPIScale = DefaultDPIScale;

    /// <summary>
    /// 192 DPI is the bottom of the first band in FormScreenConditions.
    /// </summary>
    public static bool DoesRetinaDisplayPresent { get { return Screen.dpi >= 192; } }

    /// <summary>
    /// Setting the same value (within Mathf.Approximately) does nothing, so listeners see only real
    /// changes. OnUIScaleChanged receives the previous and the new value.
    /// </summary>
    public static float uiDPIScale
    {
        get { return _uiDPIScale; }
        private set
        {
            if (Mathf.Approximately(_uiDPIScale, value))
                return;

            var prev = _uiDPIScale;
            _uiDPIScale = value;
            OnUiDPIScaleWasChanged?.Invoke();
            OnUIScaleChanged?.Invoke(prev, _uiDPIScale);
        }
    }

    public static Action OnUiDPIScaleWasChanged;
    public static Action<float, float> OnUIScaleChanged; // args: prev value, new value

    private float currentDPI = 0;

    /// <summary>
    /// True only while the polling coroutine runs and the DPI has not moved since its last check.
    /// </summary>
    public bool IsUIScaleValid => IsActive && Mathf.Approximately(currentDPI, Screen.dpi);

    /// <summary>
    /// The Standard setting disables scaling and Large forces it; any other setting depends on a
    /// display of 192 DPI or more.
    /// </summary>
    public bool IsSupportActive
    {
        get
        {
            var uiScale = SettingsService.Instance.CurrentSettings.UIScale;
            if (uiScale == settings.UIScaleEnum.Standard)
                return false;

            if (uiScale == settings.UIScaleEnum.Large)
                return true;

            return DoesRetinaDisplayPresent;
        }
    }

    // ui5
    UnityEngine.UI.CanvasScaler[] scalers;

    /// <summary>
    /// Canvas scalers are collected once here, so canvases created later are not rescaled.
    /// TryToActivate runs after the change handler is registered, so the first computed scale
    /// reaches both UI systems. It runs again whenever the UIScale setting changes.
    /// </summary>
    private void Start()
    {
        scalers = FindObjectsOfType<UnityEngine.UI.CanvasScaler>();
        Singleton<ApplicationQuitter>.Instance.OnQuit += this.OnAppQuit;
        OnUiDPIScaleWasChanged += () =>
        {
            ui3ApplyDPIScale(uiDPIScale);
            ui5ApplyDPIScale(uiDPIScale);
        };
        SettingsService.Instance.CurrentSettings.OnUIScaleWasChanged += (_) => TryToActivate();
        TryToActivate();
        Debug.LogFormat("-------- {0} -------- was initialized" +
            "\nIsSupportActive: {1} (dpi: {2}, is retina forcibly activated: {3})" +
            "\n native resolution: {4}x{5}" +
            "\nuiDPIScale: {6}" +
            "\n settings mode: {7}",
            this, IsSupportActive, Screen.dpi, config.StartupSettings.IsRetinaForciblyActivated, 
            UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, uiDPIScale, SettingsService.Instance.CurrentSettings.UIScale);
    }

    public bool IsActive { get; private set; }

    /// <summary>
    /// The first wait lets the frame finish before polling starts. After that, any DPI change
    /// re-derives the scale, and setting IsActive to false ends the loop at its next check.
    /// </summary>
    private IEnumerator Worker()
    {
        IsActive = true;
        currentDPI = Screen.dpi;

        yield return new WaitForEndOfFrame();

        while (IsActive)
        {
            if (!Mathf.Approximately(currentDPI, Screen.dpi))
            {
                UnityEngine.Debug.Log(string.Format("dpi was changed: {0} => {1}, screen: {2}x{3}\nsystem is going to determine ui scale", currentDPI, Screen.dpi, Screen.width, Screen.height));
                currentDPI = Screen.dpi;
                uiDPIScale = DetermineDPIScale();
            }

            yield return new WaitForSeconds(0.333f);
        }
    }

    private void OnAppQuit()
    {
        quitting = true;
    }

    /// <summary>
    /// Stops polling. The scale goes back to 1 unless OnAppQuit has already flagged the quit, in
    /// which case it is left as it is.
    /// </summary>
    private void OnDisable()
    {
        IsActive = false;

        if (!quitting)
        {
            Deactivate();
        }
    }

    private bool quitting = false;

    private void TryToActivate()
    {
        uiDPIScale = DetermineDPIScale();
        StartCoroutine(Worker());
    }

    private void Deactivate()
    {
        uiDPIScale = DefaultDPIScale;
    }

    /// <summary>
    /// Example: with the None setting, no startup override and 264 DPI on a desktop, the first band
    /// (192..383) matches and returns 2. At 400 DPI the second band (384..575) matches and returns
    /// 4. Below 192 DPI, or on an Android screen under 2048x1536, nothing matches and 1 is used.
    /// </summary>
    private float DetermineDPIScale()
    {
        if (SettingsService.Instance.CurrentSettings.UIScale == settings.UIScaleEnum.Standard)
        {
            return DefaultDPIScale;
        }
        else if(SettingsService.Instance.CurrentSettings.UIScale == settings.UIScaleEnum.None &&
            config.StartupSettings.UIScale != DefaultDPIScale)
        {
            return config.StartupSettings.UIScale;
        }

        // search case
        foreach (var s in FormScreenConditions())
            if (s != null && s.IsValid())
            {
                Debug.LogFormat("___________ select dpi scale:" +
                    "\ndpi: {0} < {1} < {2}, scale: {3}", s.dpiMin, Screen.dpi, s.dpiMax, s.dpiScale);
                return s.dpiScale;
            }

        Debug.Log(string.Format("no one screen condition is valid, default dpi scale will used: {0}\n dpi: {1}, screen size: {2}x{3} ",
            DefaultDPIScale, Screen.dpi, Screen.width, Screen.height));
        return DefaultDPIScale;
    }

    /// <summary>
    /// The list is checked in order, so with the Large setting the forced double-scale entry wins
    /// even on displays that would match the higher band. On platforms other than Android, the 1x1
    /// minimums accept any screen.
    /// </summary>
    private static IEnumerable<ScreenScaleCondition> FormScreenConditions()
    {
        bool isForcedActiveScreen = SettingsService.Instance.CurrentSettings.UIScale == settings.UIScaleEnum.Large;
        int minWidthIdeal = Application.platform == RuntimePlatform.Android ? 2048 : 1;
        int minHeightIdeal = Application.platform == RuntimePlatform.Android ? 1536 : 1;

        float dpiStandard = 192;

        var double_scale_condition = new ScreenScaleCondition(isForcedActiveScreen)
        {
            dpiMin = dpiStandard,
            dpiMax = dpiStandard * 2 - 1,
            minScreenWidth = minWidthIdeal,
            minScreenHeight = minHeightIdeal,
            dpiScale = 2
        };

        var triple_scale_condition = new ScreenScaleCondition(false)
        {
            dpiMin = dpiStandard * 2,
            dpiMax = dpiStandard * 3 - 1,
            minScreenWidth = minWidthIdeal,
            minScreenHeight = minHeightIdeal,
            dpiScale = 4
        };

        return new ScreenScaleCondition[] {
            double_scale_condition,
            triple_scale_condition,
        };
    }

    /// <summary>
    /// Skips the change when there is no iGUI root or its scale already matches.
    /// </summary>
    private void ui3ApplyDPIScale(float dpiScale)
    {
        if (iGUIRoot.instance == null || Mathf.Approximately(iGUIRoot.instance.dpiScale, dpiScale))
            return;

        Debug.LogFormat("change ui3 dpi: {0} => {1}", iGUIRoot.instance.dpiScale, dpiScale);
        iGUIRoot.instance.dpiScale = dpiScale;
    }

    /// <summary>
    /// Only ConstantPixelSize scalers take the factor directly. Scalers in other modes and
    /// destroyed entries are skipped, and only the scalers that actually changed are listed in the
    /// log.
    /// </summary>
    private void ui5ApplyDPIScale(float dpiScale)
    {
        if (scalers == null || scalers.Length == 0)
            return;

        string msg = string.Empty;
        foreach (var s in scalers)
        {
            if (s == null)
                continue;

            if (s.uiScaleMode != CanvasScaler.ScaleMode.ConstantPixelSize)
                continue;

            if (!Mathf.Approximately(s.scaleFactor, dpiScale))
            {
                msg += string.Format("\n - {0}, current scale: {1}", UnityHelpers.FullName(s), s.scaleFactor);
                s.scaleFactor = dpiScale;
            }
        }

        if (!string.IsNullOrEmpty(msg))
        {
            msg = string.Format("change ui5 scale to {0} for:", dpiScale) + msg;
            Debug.Log(msg);
        }
    }
}
