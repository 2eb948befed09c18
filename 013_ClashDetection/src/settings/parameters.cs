/*
 * Holds the viewer's user-adjustable settings in one sealed object: language, 2D/3D display
 * toggles, units, navigation, input sensitivity, rendering quality, shadows, point clouds, camera
 * and section-box sizes. Most values are either an EventedProperty field or a backing field with a
 * property whose setter returns early on an equal value, and otherwise stores it and raises a
 * matching event, so subscribers hear only real changes. Rendering values are linked: assigning a
 * new OverallQuality raises its event, then ApplyCustomQualityLevel pushes a preset into SSAO,
 * tone mapping, screenshot interval, anti-aliasing, shadows and render resolution. Shadow and
 * double-sided availability are derived on each read from user choices, clipping and the loaded
 * project, and RefreshRealTimeShadows re-announces them. ToString dumps field values through
 * reflection.
 */
using System;
using System.Linq;
using System.Reflection;

using UnityEngine;
using UnityEngine.SceneManagement;

using iGUI;

namespace settings
{
	/// <summary>
	/// Mostly per-instance state; the static members (OptimalQualityLevel, the per-project forced
	/// flags and FindOffRenderResolution) read engine or loaded-project state instead of instance
	/// fields.
	/// </summary>
	public sealed class Paramerters
	{
		/// <summary>
		/// Starts at None, so the first assignment of any other language raises
		/// OnCurrentLanguageWasChanged.
		/// </summary>
		private SupportedLanguageEnum _currentLanguage = SupportedLanguageEnum.None;
		public SupportedLanguageEnum CurrentLanguage
		{
			get { return _currentLanguage; }
			set
			{  
				if(_currentLanguage == value) return;

				_currentLanguage = value;
				
				OnCurrentLanguageWasChanged?.Invoke(_currentLanguage);
			}
		}
		public event Action<SupportedLanguageEnum> OnCurrentLanguageWasChanged;

		/// <summary>
		/// These EventedProperty fields are readonly, so code holding a reference to one keeps the
		/// same wrapper for the object's lifetime; only its Value changes.
		/// </summary>
		public readonly EventedProperty<LAST_3D_TOOLBAR_STATE> toolbar3dLastState = new EventedProperty<LAST_3D_TOOLBAR_STATE>(LAST_3D_TOOLBAR_STATE.NO_SAVED_VALUE);
		public readonly EventedProperty<bool> ShowFiltersPanelIn2D_OnStartUp = new EventedProperty<bool>(true);
		public readonly EventedProperty<bool> ShowGridsIn3D = new EventedProperty<bool>(true);
		public readonly EventedProperty<GridsIn3DMode> GridsIn3DMode = new EventedProperty<GridsIn3DMode>(settings.GridsIn3DMode.AboveBelow);
		public readonly EventedProperty<bool> ShowIssueBubblesIn3D = new EventedProperty<bool>(true);
		public readonly EventedProperty<bool> ShowIssueBubblesIn2D = new EventedProperty<bool>(true);
		public readonly EventedProperty<bool> ShowIssueIDs = new EventedProperty<bool>(true);
		public readonly EventedProperty<bool> ShowOtherMarkupsInIT = new EventedProperty<bool>(true);
		
		/// <summary> HALFTONE MODE(prototype) </summary>
		public readonly EventedProperty<bool> Halftone2dMode = new EventedProperty<bool>(false);
		

		public readonly EventedProperty<bool> ShowOtherMarkupsInEditMarkups = new EventedProperty<bool>(true);
		
		public readonly EventedProperty<bool> IsSpellCheckerActive = new EventedProperty<bool>(true);
		public readonly EventedProperty<SupportedLanguageEnum> SpellCheckerLanguage = new EventedProperty<SupportedLanguageEnum>(SupportedLanguageEnum.None);
  

		public float OtherMarkupsTransparency
		{
			get { return _OtherMarkupsTransparency; }
			set
			{  
				// The value is clamped to 0..100 before the equality test. For example, assigning
				// 150 while the value is already 100 stores nothing and raises no event.
				value = Mathf.Clamp(value, 0, 100);
				
				if (_OtherMarkupsTransparency == value) return;
				_OtherMarkupsTransparency = value;
				OnOtherMarkupsTransparencyChanged?.Invoke(_OtherMarkupsTransparency);
			}
		}
		public event Action<float> OnOtherMarkupsTransparencyChanged;
		private float _OtherMarkupsTransparency = 50;

		public float OtherMarkupsTransparencyEditMarkups
		{
			get { return _OtherMarkupsTransparencyEditMarkups; }
			set
			{  
				// Same clamp-then-compare rule as OtherMarkupsTransparency, kept separately for
				// the edit-markups view, and also starting at 50.
				value = Mathf.Clamp(value, 0, 100);
				
				if (_OtherMarkupsTransparencyEditMarkups == value) return;
				_OtherMarkupsTransparencyEditMarkups = value;
				OnOtherMarkupsTransparencyEditMarkupsChanged?.Invoke(_OtherMarkupsTransparencyEditMarkups);
			}
		}
		public event Action<float> OnOtherMarkupsTransparencyEditMarkupsChanged;
		private float _OtherMarkupsTransparencyEditMarkups = 50;

		public readonly EventedProperty<MarkupsToggle3Way.FilterMode> Pyre2dMode = new EventedProperty<MarkupsToggle3Way.FilterMode>(MarkupsToggle3Way.FilterMode.PINS);
	  
		ExportToPdfOptions.IssuesIncluded _exportToPdfMarkupsState = ExportToPdfOptions.IssuesIncluded.CURRENT;
		/// <summary>
		/// The PDF export options only store values. Their setters raise no event, so export code
		/// has to read them when it builds an export.
		/// </summary>
		public ExportToPdfOptions.IssuesIncluded exportToPdfIssuesState { get { return _exportToPdfMarkupsState; } set { if(_exportToPdfMarkupsState != value) _exportToPdfMarkupsState = value; } }

		int _exportToPdfPinSize = 20;
		public int exportToPdfIssuePinSize { get { return _exportToPdfPinSize; } set { if(_exportToPdfPinSize != value) _exportToPdfPinSize = value; } }
		public ExportToPdfOptions.IssuesFormat exportToPdfIssuesFormat { get { return _exportToPdfIssuesFormat; } set { if(_exportToPdfIssuesFormat != value) _exportToPdfIssuesFormat = value; } }
		public ExportToPdfOptions.PDFFormat exportToPdfFormat { get { return _exportToPdfFormat; } set { if(_exportToPdfFormat != value) _exportToPdfFormat = value; } }
		ExportToPdfOptions.IssuesFormat _exportToPdfIssuesFormat = ExportToPdfOptions.IssuesFormat.PINS;
		ExportToPdfOptions.PDFFormat _exportToPdfFormat = ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE;


		UIScaleEnum _uiScale = UIScaleEnum.None;
        public UIScaleEnum UIScale
        {
            get { return _uiScale; }
            set
            {
                if (_uiScale == value) return;

                _uiScale = value;
				OnUIScaleWasChanged?.Invoke(_uiScale);
            }
        }
        public event Action<UIScaleEnum> OnUIScaleWasChanged;

		StampsListUI.ListMode _StampListMode = StampsListUI.ListMode.FULL_LIST;
		/// <summary>
		/// Plain storage without an equality guard or event, like the pin and stamp settings that
		/// follow.
		/// </summary>
		public StampsListUI.ListMode StampListMode { get { return _StampListMode; } set { _StampListMode = value; } }

		bool _IsRegularIssuePin2DVisibleOnCreation = true;
		public bool IsRegularIssuePin2DVisibleOnCreation { get { return _IsRegularIssuePin2DVisibleOnCreation; } set { _IsRegularIssuePin2DVisibleOnCreation = value; } }

		bool _IsRegularIssuePin3DVisibleOnScreenshot = true;
		public bool IsRegularIssuePin3DVisibleOnScreenshot { get { return _IsRegularIssuePin3DVisibleOnScreenshot; } set { _IsRegularIssuePin3DVisibleOnScreenshot = value; } }

		float _RegularIssuePinSize = .75f;
		public float RegularIssuePinSize { get { return _RegularIssuePinSize; } set { _RegularIssuePinSize = value; } }

		float _StampSize = .75f;
		public float StampSize { get { return _StampSize; } set { _StampSize = value; } }

		public readonly EventedProperty<bool> LockViewpointsAppearance = new EventedProperty<bool>(true);

		bool _navigationEnable = true;
		/// <summary>
		/// Stores the flag without raising any event.
		/// </summary>
		public bool NavigationEnable { get { return _navigationEnable; } set { if(_navigationEnable == value) return; _navigationEnable = value; }}

		/// <summary>
		/// True in Hybrid mode whatever FlyMode is. In any other mode it is true only when
		/// FeaturesHlp.Instance.FlyMode is false. Because of short-circuiting, FeaturesHlp.Instance
		/// is read only when the mode is not Hybrid.
		/// </summary>
		[NonSerializedProperty]		public bool IsGameNavigation { get { return (NavigationMode == NavigationModeEnum.Hybrid || !FeaturesHlp.Instance.FlyMode); } }

		NavigationModeEnum _navigationMode = NavigationModeEnum.Hybrid;

		/// <summary>
		/// Writes the mode without raising NavigationModeChanged. Its getter is private, so outside
		/// code reads the mode through NavigationMode.
		/// </summary>
		[NonSerializedProperty]
		public NavigationModeEnum NavigationModeSilent{
			private get { return _navigationMode; } 
			set {
				if(_navigationMode == value) return;
				_navigationMode = value;
			}
		}
		public NavigationModeEnum NavigationMode
		{
			get { return NavigationModeSilent; } 
			set
			{
				// The previous mode is captured before writing through NavigationModeSilent, so
				// NavigationModeChanged receives (old, new). For example, leaving Hybrid passes
				// Hybrid as its first argument.
				if (NavigationModeSilent == value) return;
				var navigationModeFromPrevious = NavigationModeSilent;
				NavigationModeSilent = value;
				NavigationModeChanged?.Invoke(navigationModeFromPrevious, value);

			}
		}
		public event Action<NavigationModeEnum, NavigationModeEnum> NavigationModeChanged;

		AngularUnitsEnum _angularUnits = AngularUnitsEnum.Degrees;
		public AngularUnitsEnum AngularUnits
		{
			get { return _angularUnits; }
			set
			{
				if (_angularUnits == value) return;
				_angularUnits = value;

				AngularUnitsChanged?.Invoke(_angularUnits);
			}
		}
		public event Action<AngularUnitsEnum> AngularUnitsChanged;

		UnitsEnum _linearUnits = UnitsEnum.Meters;
		public UnitsEnum LinearUnits
		{
			get { return _linearUnits; }
			set
			{
				if (_linearUnits == value) return;
				_linearUnits = value;

				LinearUnitsChanged?.Invoke(_linearUnits);
			}
		}
		public event Action<UnitsEnum> LinearUnitsChanged;

		MeterAccuracyEnum _decimalPrecision = MeterAccuracyEnum.METER_0001;
		public MeterAccuracyEnum DecimalPrecision
		{
			get { return _decimalPrecision; }
			set
			{
				if (_decimalPrecision == value) return;
				_decimalPrecision = value;

				DecimalPrecisionChanged?.Invoke(_decimalPrecision);
			}
		}
		public event Action<MeterAccuracyEnum> DecimalPrecisionChanged;
		
		FeetAccuracyEnum _fractionPrecision2 = FeetAccuracyEnum.FEET_INCH_32;
		public FeetAccuracyEnum FractionPrecision2
		{
			get { return _fractionPrecision2; }
			set
			{
				if (_fractionPrecision2 == value) return;
				_fractionPrecision2 = value;

				FractionPrecisionChanged?.Invoke(_fractionPrecision2);
			}
		}
		public event Action<FeetAccuracyEnum> FractionPrecisionChanged;

		SlopeUnitsEnum _slopeUnits = SlopeUnitsEnum.Rise1000;
		public SlopeUnitsEnum SlopeUnits
		{
			get { return _slopeUnits; }
			set
			{ 
				if(_slopeUnits == value) return;

				_slopeUnits = value;

				SlopeUnitsChanged?.Invoke(_slopeUnits);
			}
		}
		public event Action<SlopeUnitsEnum> SlopeUnitsChanged;
	
	Navigation3dConnexionModeEnum _navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
	public Navigation3dConnexionModeEnum Navigation3dConnexionMode
	{
		get { return _navigation3dConnexionMode; } 
		set
		{
			if(_navigation3dConnexionMode == value) return;
			_navigation3dConnexionMode = value;
			
			Navigation3dConnexionModeChanged?.Invoke(_navigation3dConnexionMode);			
		}
	}
	public event Action<Navigation3dConnexionModeEnum> Navigation3dConnexionModeChanged;
	
	bool _isRTLEnabled = false;
	public bool IsRTLEnabled
	{
		get { return _isRTLEnabled; }
		set
		{
			if (_isRTLEnabled == value) return;
			// Logs every real transition, for example "IsRTLEnabled: False => True", before
			// storing it. The event carries no value, so handlers read IsRTLEnabled.
			Debug.LogFormat("IsRTLEnabled: {0} => {1}", _isRTLEnabled, value);
			_isRTLEnabled = value;

			OnIsRTLEnabledWasChanged?.Invoke();
		}
	}
	public event Action OnIsRTLEnabledWasChanged;

	private const bool SpecifyLinksEachTimeProjectOpensDefaultValue = false;

	public readonly EventedProperty<bool> IsAutoUpdateEnabled = new EventedProperty<bool>(true);
	public readonly EventedProperty<bool> SpecifyLinksEachTimeProjectOpens = new EventedProperty<bool>(SpecifyLinksEachTimeProjectOpensDefaultValue);
	
	float _mouseInertia = 0.7f;
	public float MouseInertia
	{
		get { return _mouseInertia; }
		set
		{
			// Mathf.Approximately treats nearly equal floats as equal, so a write that differs
			// only by a tiny rounding amount neither stores nor notifies. The other float
			// sensitivity settings follow the same rule.
			if (Mathf.Approximately(_mouseInertia, value)) return;
			_mouseInertia = value;

			MouseInertiaChanged?.Invoke(_mouseInertia);
		}
	}
	public event Action<float> MouseInertiaChanged;


	float _mouseSensitivity = 0.35f;
	public float MouseSensitivity
	{
		get { return _mouseSensitivity; }
		set 
		{
			if (Mathf.Approximately(_mouseSensitivity, value)) return;
			_mouseSensitivity = value;

			MouseSensitivityChanged?.Invoke(_mouseSensitivity);
		}
	}
	public event Action<float> MouseSensitivityChanged;

	float _keyboardSensitivity = 0.4f;
	public float KeyboardSensitivity
	{
		get { return _keyboardSensitivity; }
		set 
		{
			if (Mathf.Approximately(_keyboardSensitivity, value)) return;
			_keyboardSensitivity = value;

			KeyboardSensitivityChanged?.Invoke(_keyboardSensitivity);
		}
	}
	public event Action<float> KeyboardSensitivityChanged;

	bool _mouseInvertionVertical = false;
	/// <summary>
	/// The inversion and handedness flags share the same guard-store-notify pattern, with the new
	/// bool as the event argument.
	/// </summary>
	public bool MouseInvertionVertical { get { return _mouseInvertionVertical; } set { if(_mouseInvertionVertical == value) return; _mouseInvertionVertical = value; MouseInvertionVerticalChanged?.Invoke(_mouseInvertionVertical); } }
	public event Action<bool>  MouseInvertionVerticalChanged;

	bool _mouseInvertionHorizontal = false;
	public bool MouseInvertionHorizontal { get { return _mouseInvertionHorizontal; } set { if(_mouseInvertionHorizontal == value) return; _mouseInvertionHorizontal = value; MouseInvertionHorizontalChanged?.Invoke(_mouseInvertionHorizontal); } }
	public event Action<bool> MouseInvertionHorizontalChanged;

	bool _leftHander = false;
	public bool LeftHander { get { return _leftHander; } set{ if(_leftHander == value) return; _leftHander = value; LeftHanderChanged?.Invoke(_leftHander); } }
	public event Action<bool> LeftHanderChanged;


	float _zoomSensitivity = 0.5f;
	public float ZoomSensitivity
	{
		get { return _zoomSensitivity; }
		set
		{
			if (Mathf.Approximately(_zoomSensitivity, value)) return;
			_zoomSensitivity = value;

			ZoomSensitivityChanged?.Invoke(_zoomSensitivity);
		}
	}
	public event Action<float> ZoomSensitivityChanged;

	public readonly EventedProperty<bool> clickTransparent = new EventedProperty<bool>(false);

	public readonly EventedProperty<bool> widget3dXYZ = new EventedProperty<bool>(true);

	bool _doesSelectNavigationMode = true;
	public bool ShowNavigationModeOn3D
	{
		get { return _doesSelectNavigationMode; }
		set
		{
			if (_doesSelectNavigationMode == value) return;
			_doesSelectNavigationMode = value;

			OnDoesSelectNavigationModeWasChanged?.Invoke(_doesSelectNavigationMode);
		}
	}
	public event Action<bool> OnDoesSelectNavigationModeWasChanged;

	bool _doesTutorialShowOnStartup = true;
	public bool DoesTutorialShowOnStartup
	{
		get { return _doesTutorialShowOnStartup; }
		set
		{
			if (_doesTutorialShowOnStartup == value) return;
			_doesTutorialShowOnStartup = value;

			OnChangedTutorialShowOnStartup?.Invoke(_doesTutorialShowOnStartup);
		}
	}
	public event Action<bool> OnChangedTutorialShowOnStartup;

	/// <summary>
	/// Starts at None. ApplyCustomQualityLevel runs only when OverallQuality is later assigned a
	/// different level, so no preset is applied before that.
	/// </summary>
	[PlayerPrefsKeyAttribute("OverallQuality")]
	QualityLevel _overallQuality = QualityLevel.None;
	ProjectOpener.StartupMode _startupMode;

	public ProjectOpener.StartupMode StartupMode
	{
		get => _startupMode;
		set
		{
			if (_startupMode == value) return;
			_startupMode = value;

			// The event carries no value; handlers read StartupMode after it fires.
			OnChangedStartupMode?.Invoke();
		}
	}
	public event Action OnChangedStartupMode;

	/// <summary>
	/// Unlike the other EventedProperty fields, this one is not readonly. The combination cached by
	/// IsToneMappingActivated keeps whichever instance this field held when that property was first
	/// read.
	/// </summary>
	[PlayerPrefsKeyAttribute("ToneMapping")] public EventedProperty<bool> IsToneMappingActivetedInSettingsScreen = new EventedProperty<bool>(false);
	/// <summary>
	/// Runtime-only flags that, together with ArePostEffectsEnabled and the settings-screen toggle,
	/// feed the combined tone-mapping condition.
	/// </summary>
	[NonSerializedProperty] public readonly EventedProperty<bool> IsSplashSkyboxActivated = new EventedProperty<bool>(false);
	[NonSerializedProperty] public readonly EventedProperty<bool> IsMiniMapActivated = new EventedProperty<bool>(false);
	[NonSerializedProperty] public readonly EventedProperty<bool> ArePostEffectsEnabled = new EventedProperty<bool>(true);


	[NonSerializedProperty]
	public QualityLevel OverallQuality
	{
		get { return _overallQuality; }
		set
		{
			if (_overallQuality == value) return;
			_overallQuality = value;
			
			// The event fires before the preset is applied. OverallQualityChanged handlers
			// therefore see the new level, while SSAO, anti-aliasing, shadows and render
			// resolution still hold their previous values.
			OverallQualityChanged?.Invoke(_overallQuality);
			ApplyCustomQualityLevel(_overallQuality);
		}
	}
	public event Action<QualityLevel> OverallQualityChanged;

	int _screenShotInterval = 2000;
	[NonSerializedProperty]
	public int ScreenShotInterval
	{
		get { return _screenShotInterval; }
		set
		{
			if (_screenShotInterval == value) return;
			_screenShotInterval = value;

			ScreenShotIntervalChanged?.Invoke(_screenShotInterval);
		}
	}
	public event Action<int> ScreenShotIntervalChanged;

	RenderResolutionEnum _renderResolution = RenderResolutionEnum.None;
	public RenderResolutionEnum RenderResolution
	{
		get { return _renderResolution; }
		set
		{
			if (_renderResolution == value) return;
			_renderResolution = value;

			OnRenderResolutionWasChanged?.Invoke(_renderResolution);
		}
	}
	public event Action<RenderResolutionEnum> OnRenderResolutionWasChanged;

	///<summary><i>SSAO</i> stands for Screen Space Ambient Occlusion</summary>
	[NonSerializedProperty]
	public bool SSAO
	{
		get { return _ssao; }
		set
		{
			// Writes are dropped while SSAOChangable is false, including writes made by a quality
			// preset. Clearing SSAOChangable leaves the current SSAO value as it is.
			if (!SSAOChangable) return;
			if (_ssao == value) return;
			_ssao = value;
			
			SSAOChanged?.Invoke(_ssao);
		}
	}
	[SerializeField]
	private bool _ssao = false;
	public event Action<bool> SSAOChanged;

	[NonSerializedProperty]
	public bool SSAOChangable
	{
		get { return _ssaoChangable; }
		set
		{
			if (_ssaoChangable == value) return;
			_ssaoChangable = value;

			SSAOModifiabilityWasChanged?.Invoke(_ssaoChangable);
		}
	}
	bool _ssaoChangable = true;
	public event Action<bool> SSAOModifiabilityWasChanged;

	[NonSerializedProperty]
	public IGetEventedProperty<bool> IsToneMappingActivated
	{
		get
		{
			// The combination is built once on first read and then reused, so every reader gets
			// the same object. It wraps the minimap and splash-skybox flags in PropertyNot and
			// groups them with ArePostEffectsEnabled and the settings-screen toggle in an
			// AllTrueProps.
			if (_isToneMappingActivated == null)
			{
				var conditions = new IGetEventedProperty<bool>[]{ new PropertyNot(IsMiniMapActivated), new PropertyNot(IsSplashSkyboxActivated), ArePostEffectsEnabled, IsToneMappingActivetedInSettingsScreen};

				_isToneMappingActivated = new AllTrueProps(conditions);
			}
			
			return _isToneMappingActivated;
		}
	}

	IGetEventedProperty<bool> _isToneMappingActivated;

	int _antiAliasing = -1;
	[NonSerializedProperty]
	public int AntiAliasing
	{
		get
		{
			// -1 marks a level not yet computed. The first read derives it from OverallQuality and
			// the platform through DetermineAntiAliasing.
			if (_antiAliasing == -1) _antiAliasing = DetermineAntiAliasing();
			return _antiAliasing;
		}
		private set
		{
			// The assigned value is replaced by DetermineAntiAliasing(), so the stored level
			// always follows the current OverallQuality and platform. For example, on Android any
			// assignment yields 1.
			value = DetermineAntiAliasing();

			if (_antiAliasing == value) return;
			_antiAliasing = value;
			
			// QualitySettings.antiAliasing is written unless the Igloo bridge exists and reports
			// its mode as active. A missing bridge gives null, which is not true, so the engine
			// setting is still written in that case.
			if (ViewerIglooControllerBridge.Instance?.iglooModeIsActive != true)
			{
				QualitySettings.antiAliasing = value;
			}
			
			this.AntiAliasingChanged?.Invoke(_antiAliasing);
		}
	}
	public event Action<int> AntiAliasingChanged;

	public const int DefaultBackgroundColor = -2628870;

	public readonly EventedProperty<BackgroundTypeEnum> BackgroundType = new EventedProperty<BackgroundTypeEnum>();
	public readonly EventedProperty<int> BackgroundColor = new EventedProperty<int>(DefaultBackgroundColor);

	
	/// <summary>
	/// The user's shadow choice has no dedicated event. Changing it calls RefreshRealTimeShadows,
	/// which re-announces both derived shadow values.
	/// </summary>
	public bool AreRealtimeShadowsSetByUserEnabled
	{
		get { return _areRealtimeShadowsSetByUserEnabled; }
		set
		{
			if (_areRealtimeShadowsSetByUserEnabled == value) return;
			_areRealtimeShadowsSetByUserEnabled = value;
			RefreshRealTimeShadows();
		}
	}
	bool _areRealtimeShadowsSetByUserEnabled;
	[NonSerializedProperty]
	public static bool AreRealtimeShadowsForsiblyDisabedForProject
	{
		get
		{
			// This member is static because it reads LoadedProject.Instance. With no project, or a
			// disposed one, it reports false, so shadows are not forced off.
			var project = LoadedProject.Instance;
			if (project == null || project.IsDisposed) return false;
			return project.Prj5_EditorSceneSettings_AreShadowsForciblyDisabled();
		}
	}
	[NonSerializedProperty]
	public bool AreRealtimeShadowsStoredInProjectEnabled
	{
		get
		{
			// The checks run in order: a project forcing shadows off wins; with no vimRoot loaded
			// shadows count as allowed; otherwise a NoShadows lighting type disables them.
			if (AreRealtimeShadowsForsiblyDisabedForProject) return false;
			if (Scene.vimRoot == null) return true;
			if (Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.NoShadows) return false;
			return true;
		}
	}

	public bool AreDobleSidedMaterialsEnabled
	{
		get { return _areDobleSidedMaterialsEnabled; }
		set
		{
			if (_areDobleSidedMaterialsEnabled == value) return;
			_areDobleSidedMaterialsEnabled = value;
			// Raises its own event first, then refreshes shadows, because
			// AreTotalDobleSidedMaterialsEnabled feeds both derived shadow values.
			OnDobleSidedMaterialsOptionWasChanged?.Invoke();
			RefreshRealTimeShadows();
		}
	}
	bool _areDobleSidedMaterialsEnabled = false;
	public event Action OnDobleSidedMaterialsOptionWasChanged;
	/// <summary>
	/// Re-raises OnDobleSidedMaterialsOptionWasChanged without changing the stored option. The
	/// total can also change through the project flag or IsClippingActivated, and neither of those
	/// raises this event.
	/// </summary>
	public void RefreshDobleSidedMaterials()
	{
		OnDobleSidedMaterialsOptionWasChanged?.Invoke();
	}

	[NonSerializedProperty]
	public static bool AreDobleSidedMaterialsForciblyEnabledForProject
	{
		get
		{
			var project = LoadedProject.Instance;
			if (project == null || project.IsDisposed) return false;
			return project.Prj5_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled();
		}
	}

	[NonSerializedProperty]
	public bool AreTotalDobleSidedMaterialsEnabled
	{
		// Example: the project does not force it and the user option is off, but clipping is on.
		// The result is true, and AreDobleSidedMaterialsChangable then returns false.
		get { return AreDobleSidedMaterialsForciblyEnabledForProject || AreDobleSidedMaterialsEnabled || IsClippingActivated; }
	}
	
	[NonSerializedProperty]
	public bool AreDobleSidedMaterialsChangable
	{
		get { return !AreDobleSidedMaterialsForciblyEnabledForProject && !IsClippingActivated; }
	}

	bool _isClippingActivated = false;

	[NonSerializedProperty]
	public bool IsClippingActivated
	{
		get { return _isClippingActivated; }
		set
		{
			if (_isClippingActivated == value) return;
			_isClippingActivated = value;
			// Only refreshes shadows. It raises no event of its own and does not raise
			// OnDobleSidedMaterialsOptionWasChanged, even though it alters
			// AreTotalDobleSidedMaterialsEnabled.
			RefreshRealTimeShadows();
		}
	}

	[NonSerializedProperty]
	public bool AreTotalRealtimeShadowsEnabled
	{
		// All conditions must hold. Example: the user has enabled shadows, the project allows them
		// and clipping is off, but the user's double-sided option is on. The result is false,
		// because AreTotalDobleSidedMaterialsEnabled is true.
		get { return !AreTotalDobleSidedMaterialsEnabled && !IsClippingActivated && AreRealtimeShadowsStoredInProjectEnabled && AreRealtimeShadowsSetByUserEnabled; }
	}
	
	public event Action<bool> OnAreTotalRealtimeShadowsEnabledWasChanged;
	public event Action<bool> RealtimeShadowsModifiabilityWasChanged;

	/// <summary>
	/// Fires both events on every call with freshly derived values, even when neither value
	/// changed. Modifiability goes out before the total state.
	/// </summary>
	public void RefreshRealTimeShadows()
	{
		RealtimeShadowsModifiabilityWasChanged?.Invoke(AreRealtimeShadowsChangable);
		OnAreTotalRealtimeShadowsEnabledWasChanged?.Invoke(AreTotalRealtimeShadowsEnabled);
	}

	[NonSerializedProperty]
	public bool AreRealtimeShadowsChangable
	{
		// The same conditions as AreTotalRealtimeShadowsEnabled without the user's own choice, so
		// it tells whether toggling that choice could have any effect.
		get { return !AreTotalDobleSidedMaterialsEnabled && !IsClippingActivated && AreRealtimeShadowsStoredInProjectEnabled; }
	}

	/// <summary>
	/// Starts at 0 until a size is assigned.
	/// </summary>
	float _pointCloudSize;
	///<summary>Point size. Usual point cloud size value belongs between [0.003 meters] and [0.01 meters]</summary>
	[NonSerializedProperty]
	public float PointCloudSize
	{
		get { return _pointCloudSize; }
		set
		{
			if (Mathf.Approximately(value, _pointCloudSize)) return;
			_pointCloudSize = value;
			OnPointCloudSizeWasChanged?.Invoke();
		}
	}
	public event Action OnPointCloudSizeWasChanged;

	[NonSerializedProperty]
	public float PointCloudSizeAdoptedForGraphicAPI
	{
		get { return AdoptCloudPointSizeForGraphicAPI(PointCloudSize); }
	}

	[NonSerializedProperty]
	public float CloudPointSiseForOrthographic
	{
		get
		{
			// The divisor is the 3D camera's orthographic size, but never below 0.0001. Example:
			// size 0.005 with orthographicSize 10 gives 0.005 / 10 * 0.9 = 0.00045. With no
			// camera, the same size gives 0.005 / 0.0001 * 0.9 = 45.
			var minOrthographicSize = 0.0001f;
			var camera = aux.UnityHelpers.Camera3d;
			if (camera != null && camera.orthographicSize > minOrthographicSize)
				minOrthographicSize = camera.orthographicSize;

			return AdoptCloudPointSizeForGraphicAPI(PointCloudSize / minOrthographicSize * 0.9f);
		}
	}

	/// <summary>
	/// Returns its input unchanged, so both adopted point sizes equal the values passed in.
	/// </summary>
	float AdoptCloudPointSizeForGraphicAPI(float value)
	{
		return value;
	}
	
	IglooFOV _iglooWide = IglooFOV.SuperWide;
	
	public IglooFOV IglooWide
	{
		get { return _iglooWide; }
		set
		{
			if (_iglooWide == value) return;
			_iglooWide = value;
			OnIglooWideChanged?.Invoke();
		}
	}
	public event Action OnIglooWideChanged;

	VideoResolutionEnum _videoResolution = VideoResolutionEnum.P720;
	public VideoResolutionEnum VideoResolution
	{
		get { return _videoResolution; }
		set
		{
			if (_videoResolution == value) return;
			_videoResolution = value;

			VideoResulutionChanged?.Invoke(_videoResolution);
		}
	}
	public event Action<VideoResolutionEnum> VideoResulutionChanged;

	string _soundDevice = string.Empty;
	public string SoundDevice
	{
		get { return _soundDevice; }
		set
		{
			if (_soundDevice == value) return;
			_soundDevice = value;
			SoundDeviceChanged?.Invoke(_soundDevice);
		}
	}
	public event Action<string> SoundDeviceChanged;
	
	bool _soundEnable = false;
	public bool SoundEnable
	{
		get { return _soundEnable; }
		set
		{
			if (_soundEnable == value) return;
			_soundEnable = value;
			SoundEnableChanged?.Invoke(value);
		}
	}
	public event Action<bool> SoundEnableChanged;

	float _fov = 60F;

	/*///<summary>Minimum camera FOV value.</summary>*/
	public const float FOVmin = 20F;
	/*///<summary>Maximum camera FOV value.</summary>*/
	public const float FOVmax = 90F;

	public float FOV
	{
		get { return _fov; }
		set
		{
			if (Mathf.Approximately(value, _fov)) return;
			
			// The compare uses the raw value, but the stored value is clamped to FOVmin..FOVmax.
			// For example, 120 is stored as 90 and 10 as 20.
			_fov = Mathf.Clamp(value, FOVmin, FOVmax);
			FOVChanged?.Invoke(value);
		}
	}
	public event Action<float> FOVChanged;

	float _visibilityDistance = 2296.588f;

	public float VisibilityDistance
	{
		get { return _visibilityDistance; }
		set
		{
			if (Mathf.Approximately(value, _visibilityDistance)) return;
			_visibilityDistance = value;
			VisibilityDistanceChanged?.Invoke(value);
		}
	}
	public event Action<float> VisibilityDistanceChanged;

	const float defaultCameraHeight = 5.5f;
	const float minCameraHeight = 1f;
	
	float _cameraHeight = defaultCameraHeight;
	public float CameraHeightSilence
	{
		private get { return _cameraHeight; }
		set
		{
			// Heights below minCameraHeight are raised to it before comparing. This setter does
			// raise CameraHeightChanged but leaves CameraHeightSetByUser untouched.
			value = Mathf.Max(minCameraHeight, value);
			if (Mathf.Approximately(value, _cameraHeight)) return;
			
			_cameraHeight = value;
			CameraHeightChanged?.Invoke(value);
		}
	}
	public event Action<float> CameraHeightChanged;


	[NonSerializedProperty]
	public float CameraHeight
	{
		get { return CameraHeightSilence; }
		set
		{
			// Example: assigning 0.5 while the height is 5.5 clamps to 1. The value goes through
			// CameraHeightSilence, which raises CameraHeightChanged(1), and is then recorded in
			// CameraHeightSetByUser, which raises CameraHeightChangedByUser(1).
			value = Mathf.Max(minCameraHeight, value);
			if (Mathf.Approximately(value, CameraHeightSilence)) return;
			CameraHeightSilence = value;
			CameraHeightSetByUser = value;
		}
	}

	[NonSerializedProperty]
	public float EyeHeight
	{
		// Derived on each read from CameraHeight minus a fixed offset, so it follows every height
		// change and has no event of its own.
		get { return CameraHeight - 0.24606301f;}
	}

	float _cameraHeightSetByUser = defaultCameraHeight;
	public float CameraHeightSetByUser
	{
		get { return _cameraHeightSetByUser; }
		private set
		{
			// Uses exact float equality, unlike the Approximately checks on the other camera
			// values. Its setter is private, so only CameraHeight updates it.
			if (_cameraHeightSetByUser == value) return;
			_cameraHeightSetByUser = value;
			CameraHeightChangedByUser?.Invoke(value);
		}
	}
	public event Action<float> CameraHeightChangedByUser;

	bool _isSmoothCameraTeleportationEnabled = true;
	public bool IsSmoothCameraTeleportationEnabled
	{
		get { return _isSmoothCameraTeleportationEnabled; }
		set
		{
			if (_isSmoothCameraTeleportationEnabled == value) return;
			_isSmoothCameraTeleportationEnabled = value;
			
			OnSmoothCameraTeleportationOptionWasChanged?.Invoke();
		}
	}
	public event Action OnSmoothCameraTeleportationOptionWasChanged;

	/*///<summary>The clash visibility distance for mesh visibility investgations. In metres</summary>*/
	public const float clashVisibilityDistance_Min = 1f;
	public const float clashVisibilityDistance_Max = 1500f;

	float _clashVisibilityDistance = 70f;
	
	public float ClashVisibilityDistance
	{
		get { return _clashVisibilityDistance; }
		set
		{
			// Clamped to 1..1500 before comparing. For example, 2000 becomes 1500, and if 1500 is
			// already stored no event fires.
			value = Mathf.Clamp(value, clashVisibilityDistance_Min, clashVisibilityDistance_Max);
			
			if (Mathf.Approximately(value, _clashVisibilityDistance)) return;
			_clashVisibilityDistance = value;

			OnClashVisibilityDistanceChanged?.Invoke();
		}
	}
	public event Action OnClashVisibilityDistanceChanged;

	public const float minBCFSectionSize = .25f;
	public const float maxBCFSectionSize = 3.0f;

	public readonly EventedProperty<SelectionResolver.SelectionResolutionType> SelectionResolution = new EventedProperty<SelectionResolver.SelectionResolutionType>(SelectionResolver.DEFAULT_SELECTON_RESOLUTION);

	float _bcfSectionBoxSizeMultiplicator = 1.0f;
	public float BCFSectionBoxSizeMultiplicator
	{
		get { return _bcfSectionBoxSizeMultiplicator; }
		set
		{
			// Clamped to minBCFSectionSize..maxBCFSectionSize (0.25..3). For example, 5 is stored
			// as 3 and 0.1 as 0.25.
			value = Mathf.Clamp(value, minBCFSectionSize, maxBCFSectionSize);
			if (Mathf.Approximately(value, _bcfSectionBoxSizeMultiplicator)) return;
			_bcfSectionBoxSizeMultiplicator = value;
			OnBCFSectionBoxSizeMultiplicatorWasChamged?.Invoke();
		}
	}
	public event Action OnBCFSectionBoxSizeMultiplicatorWasChamged;

	public readonly EventedPropertyWithLimits<float> BoxSideForIssuesWithoutSection = new EventedPropertyWithLimits<float>(6.56168f, 0.328084f, 32.8084f);
	public readonly EventedProperty<bool> BoxHeightDefinedByNeighboringLevels = new EventedProperty<bool>(false);
	public readonly EventedProperty<bool> BoxMustIncludeAllSelectedObjectsForIssues = new EventedProperty<bool>(false);

	bool _isUseCameraPosiontFromBCFEnabled = false;
	public bool IsUseCameraPosiontFromBCFEnabled
	{
		get { return _isUseCameraPosiontFromBCFEnabled; }
		set
		{
			if (_isUseCameraPosiontFromBCFEnabled == value) return;
			_isUseCameraPosiontFromBCFEnabled = value;
			
			OnIsUseCameraPosiontFromBCFEnabledWasChanged?.Invoke();
		}
	}
	public event Action OnIsUseCameraPosiontFromBCFEnabledWasChanged;

	private int DetermineAntiAliasing()
	{
		// Android, iOS and macOS players get 1 whatever the quality level.
		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer) return 1;

		// On other platforms, Fastest, Fast and Simple map to 1, Good to 2, Beautiful to 4 and
		// Fantastic to 8. None, or any unlisted value, falls through to 1.
		switch (OverallQuality)
		{
			case QualityLevel.Fastest:
			case QualityLevel.Fast:
			case QualityLevel.Simple:
				return 1;
			case QualityLevel.Good:
				return 2;
			case QualityLevel.Beautiful:
				return 4;
			case QualityLevel.Fantastic:
				return 8;
		}
		return 1;
	}
	

	void ApplyCustomQualityLevel(QualityLevel qualityLevel)
	{
		// None matches no case, so it only updates RenderResolution, which becomes DownScale2x
		// through FindOffRenderResolution's default branch. Fastest, Fast and Simple leave
		// QualitySettings.shadowDistance as it was.
		switch (qualityLevel)
		{
			case QualityLevel.Fastest:
			case QualityLevel.Fast:
			case QualityLevel.Simple:
				SSAO = false;

				IsToneMappingActivetedInSettingsScreen.Value = false;
				ScreenShotInterval = 2000;
				// This only triggers a recompute; the stored level comes from
				// DetermineAntiAliasing, which already sees the new OverallQuality because the
				// field was written before this method ran.
				AntiAliasing = 1;
				AreRealtimeShadowsSetByUserEnabled = false;
				break;

			case QualityLevel.Good:
				SSAO = true;
				
				IsToneMappingActivetedInSettingsScreen.Value = true;
				ScreenShotInterval = 4000;
				AntiAliasing = 2;
				AreRealtimeShadowsSetByUserEnabled = true;

				QualitySettings.shadowDistance = 300;
				break;

			case QualityLevel.Beautiful:
				SSAO = true;
				
				IsToneMappingActivetedInSettingsScreen.Value = true;
				ScreenShotInterval = 6000;
				AntiAliasing = 4;
				AreRealtimeShadowsSetByUserEnabled = true;

				QualitySettings.shadowDistance = 600;
				break;

			case QualityLevel.Fantastic:
				SSAO = true;
				
				IsToneMappingActivetedInSettingsScreen.Value = true;
				ScreenShotInterval = 8000;
				AntiAliasing = 8;
				AreRealtimeShadowsSetByUserEnabled = true;

				QualitySettings.shadowDistance = 1000;
				break;
		}

		// Applied last for every level, including None, so the render resolution always matches
		// the level just set.
		RenderResolution = FindOffRenderResolution(qualityLevel);
	}

	static QualityLevel _optimalQualityLevel = QualityLevel.None;

	[NonSerializedProperty]
	public static QualityLevel OptimalQualityLevel
	{
		get
		{
			// The result is cached in a static field and computed only once per process. Any value
			// other than None is returned directly.
			if (_optimalQualityLevel != QualityLevel.None) return _optimalQualityLevel;
			// Set to Fastest before measuring, so an exception leaves Fastest as the cached
			// result.
			_optimalQualityLevel = QualityLevel.Fastest;

			try
			{
				var level = SystemInfo.graphicsShaderLevel;
				int performance = 0;
				// The base score rises in steps with SystemInfo.graphicsShaderLevel: 1000 below
				// 10, 1300 below 20, 2000 below 30, and 3000 otherwise.
				if (level < 10)
				{
					performance = 1000;
				}
				else if (level < 20)
				{
					performance = 1300;
				}
				else if (level < 30)
				{
					performance = 2000;
				}
				else
				{
					performance = 3000;
				}

				var memory = SystemInfo.graphicsMemorySize;
				var processorCount = SystemInfo.processorCount;
				// Six or more cores triple the score and three to five double it. 512 MB or more
				// of graphics memory doubles it again, and 128 MB or less halves it.
				if (processorCount >= 6) performance *= 3;
				else if (processorCount >= 3) performance *= 2;

				if (memory >= 512) performance *= 2;
				else if (memory <= 128) performance /= 2;

				// Larger 3D views raise the bar. Example: 3000 base, 8 cores and 1024 MB gives
				// 18000. A 1920x1080 view gives (2073600 + 120000) * 0.00003 = 65.808. 18000
				// exceeds 65.808 * 200 = 13161.6 but not 65.808 * 320 = 21058.56, so the loop
				// stops at integer value 4.
				float screenFactor = (aux.UnityHelpers.Width3d * aux.UnityHelpers.Height3d + 120000) * 0.00003F;

				float[] needFor = new float[] { 5.0F, 30.0F, 80F, 130.0F, 200F, 320F };
				while ((int)_optimalQualityLevel < 5 && performance > screenFactor * needFor[(int)_optimalQualityLevel + 1]) _optimalQualityLevel++;
				return _optimalQualityLevel;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return _optimalQualityLevel;
			}
		}
	}

	private bool _ShowMessageAboutChatAttachImageEdition = true;
	public bool ShowMessageAboutChatAttachImageEdition
	{
		get { return _ShowMessageAboutChatAttachImageEdition; }
		set { _ShowMessageAboutChatAttachImageEdition = value; } 
	}

	/// <summary>
	/// The values are explicit: None is -1 and the others run from 0 to 4.
	/// </summary>
	public enum VideoResolutionEnum
	{
		None = -1,
		P360 = 0,
		P480 = 1,
		P540 = 2,
		P720 = 3,
		P1080 = 4
	}

	public static RenderResolutionEnum FindOffRenderResolution(QualityLevel quality)
	{
		// Fantastic gives Native except on Android and iOS. Fast through Beautiful also drop to
		// DownScale2x on a retina display. Fastest always downscales, by 4x on retina and 2x
		// otherwise.
		switch (quality)
		{
			case QualityLevel.Fantastic:
				return (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
					? RenderResolutionEnum.DownScale2x
					: RenderResolutionEnum.Native;

			case QualityLevel.Fast:
			case QualityLevel.Simple:
			case QualityLevel.Good:
			case QualityLevel.Beautiful:
				return (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || RetinaSupport.DoesRetinaDisplayPresent) ? RenderResolutionEnum.DownScale2x : RenderResolutionEnum.Native;

			case QualityLevel.Fastest:
				return RetinaSupport.DoesRetinaDisplayPresent ? RenderResolutionEnum.DownScale4x : RenderResolutionEnum.DownScale2x;

			default:
				return RenderResolutionEnum.DownScale2x;
		}
	}

	public override string ToString()
	{
		// Each field is read on its own try, so a field that fails to read is skipped, and any
		// outer failure still returns the header built so far.
		string retVal = "settings dump /serializable fields/ - ";
		try
		{
			var fields = aux.TypeHelper.GetFields(typeof(Paramerters));
			foreach (var info in fields)
			{
				try
				{
					if (!aux.TypeHelper.Serializable(info)) continue;
					object value = aux.TypeHelper.GetFieldValue(info, this);
					var type = aux.TypeHelper.GetFieldType(info);
					// A field whose type is constructed from EventedProperty<> is unwrapped
					// through its Value property, so the dump shows the setting rather than the
					// wrapper. Other wrapper types are printed through their own ToString.
					if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventedProperty<>)) value = type.GetProperty("Value").GetValue(value, null);
					retVal += $"\n\t{info.Name} : {value}";
				}
				catch
				{
					continue;
				}
			}
		}
		catch
		{
		}
		return retVal;
	}
}
}
