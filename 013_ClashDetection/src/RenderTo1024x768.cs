/*
 * Renders the main 3D camera into an off-screen texture that may be smaller than the screen, then
 * shows it through this object's own camera. The Source property owns that texture: assigning a
 * new one releases the old one and retargets the 3D camera, and null sends that camera back to the
 * screen. Settings, antialiasing and screen-size events rebuild the texture through
 * InitializeResources and FindOutRT. LateUpdate creates it lazily in play mode and enables the
 * composition camera only when there is something to show.
 */
using UnityEngine;


[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public sealed class RenderTo1024x768 : MonoBehaviour
{
	#region static, singleton
	public static RenderTo1024x768 Instance => aux.Singleton<RenderTo1024x768>.Instance;

	public static void Activate()
	{
		Instance.enabled = true;
	}
	#endregion

	/// <summary>
	/// Event handlers ignore changes unless the component is enabled and VR is not forced.
	/// </summary>
	public bool IsActive => enabled && IsSupported;
	public bool IsSupported => !VRManager.VRForced;

	/// <summary>
	/// Holds the level actually in use, which the debug keys can move away from the saved setting.
	/// </summary>
	private settings.RenderResolutionEnum ResolutionTypeInternal { get; set; }

	private RenderTexture _source;
	private RenderTexture Source
	{
		get => _source;
		set
		{
			// Assigning the same texture does nothing, so when FindOutRT hands back the current
			// Source it is neither released nor retargeted.
			if (_source == value)
				return;
			if (_source != null)
			{
				aux.TextureHelper.ReleaseRenderTexture(_source);
			}
			_source = value;
			aux.UnityHelpers.Camera3d.targetTexture = _source;
			UnityEngine.Debug.LogFormat("___________________\ncamera3d changed render target: {0}", (_source != null) ? _source.ToString() : "null");
		}
	}
	private Camera composionCamera;
	#region monobehaviour
	void Awake()
	{
		composionCamera = GetComponent<Camera>();
		composionCamera.enabled = false;

		Debug.LogFormat("*********************************\n initialize RenderTo1024x768, enabled: {0}, IsSupported: {1} UI Screen: {2}x{3}", enabled, IsSupported, aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight);
	}
	void TryToInitializeResources()
	{
		if (SettingsService.Instance != null)
		{
			InitializeResources(SettingsService.Instance.CurrentSettings.RenderResolution); //for first initialization in Awake
		}
	}
	void InitializeResources(settings.RenderResolutionEnum resolutionType)// input resolution type can be different from native and we should respect this
	{
		ResolutionTypeInternal = resolutionType;
		Source = FindOutRT(ResolutionTypeInternal);
	}
	RenderTexture FindOutRT(settings.RenderResolutionEnum resolutionType)
	{
		// None and Native need no off-screen texture; the null result puts the 3D camera back on
		// the screen.
		if (resolutionType == settings.RenderResolutionEnum.None || resolutionType == settings.RenderResolutionEnum.Native)
		{
			return null;
		}

		int downscaledWidth = aux.UnityHelpers.NativeScreenWidth;
		int downscaledHeight = aux.UnityHelpers.NativeScreenHeight;
		if (downscaledWidth == 0 || downscaledHeight == 0)
			return null;


		float ratio = (float)downscaledHeight / (float)downscaledWidth;//always > 1 because portrait orientation support

		switch (resolutionType)
		{
			case settings.RenderResolutionEnum.DownScale2x:
				{
					downscaledWidth = Mathf.RoundToInt(downscaledWidth * 0.5f);
					break;
				}
			case settings.RenderResolutionEnum.DownScale4x:
				{
					downscaledWidth = Mathf.RoundToInt(downscaledWidth * 0.25f);
					break;
				}
		}

		// Height is recomputed from the new width to keep the aspect: native 1920x1080 gives a
		// ratio of 0.5625, so DownScale2x yields 960x540 and DownScale4x yields 480x270. Any other
		// level keeps the native size.
		if (downscaledWidth != aux.UnityHelpers.NativeScreenWidth)
		{
			downscaledHeight = Mathf.RoundToInt(downscaledWidth * ratio);
		}

		Debug.Log(string.Format(@"initialize RT ({0}x{1}) for '{2}' downscaling
                    native: {3} x {4}
                    resolution: {5}
                    screen: {6} x {7}
                    fullscreen: {8}
                    ", downscaledWidth, downscaledHeight, resolutionType
		, aux.UnityHelpers.NativeScreenWidth, aux.UnityHelpers.NativeScreenHeight
		, Screen.currentResolution
		, Screen.width, Screen.height
		, Screen.fullScreen));

		// An existing texture is reused only if its size and antialiasing both match; otherwise a
		// new one is returned and the Source setter frees the old one.
		if (Source == null || Source.width != downscaledWidth || Source.height != downscaledHeight
			|| (Source.antiAliasing != QualitySettings.antiAliasing))
		{
			// The quality setting reports 0 when antialiasing is off, so the sample count is
			// raised to at least 1; the depth buffer is 24 bits.
			return aux.TextureHelper.GetRenderTexture(nameof(RenderTo1024x768)
													, true
													, downscaledWidth
													, downscaledHeight
													, 3 * 8
													, RenderTextureFormat.ARGB32
													, RenderTextureReadWrite.Default
													, Mathf.Max(1, QualitySettings.antiAliasing)
													, RenderTextureMemoryless.None
													, VRTextureUsage.None
													);
		}
		else
		{
			return Source;
		}
	}
	void Release()
	{
		// Setting Source to null releases the texture and points the 3D camera back at the screen.
		if (Source != null)
			Source = null;
		composionCamera.enabled = false;
	}
	void OnEnable()
	{
		Events.Subscribe<ResolutionChange>(OnResolutionWasChangedHandler);

		if (SettingsService.Instance != null)
		{
			SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged += OnRenderResolutionWasChangedHandler;
			SettingsService.Instance.CurrentSettings.AntiAliasingChanged += OnAntializasingWasChangedHandler;
		}

		// When VR is forced, the component switches itself off and composes nothing.
		if (!IsSupported)
		{
			Debug.LogFormat("______________________ deactivate render to small RT, it isn't supported _____________________");
			enabled = false;
			return;
		}
	}

	void OnDisable()
	{ 
		Events.Unsubscribe<ResolutionChange>(OnResolutionWasChangedHandler);

		if (SettingsService.Instance != null)
		{
			SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged -= OnRenderResolutionWasChangedHandler;
			SettingsService.Instance.CurrentSettings.AntiAliasingChanged -= OnAntializasingWasChangedHandler;
		}

		Release();
	}

	void OnDestoy()
	{
		Release();
	}

	void OnRenderImage(RenderTexture original, RenderTexture destination)
	{
		// The incoming image is ignored; what reaches the destination is Source, which the 3D
		// camera has filled.
		Graphics.Blit(Source, destination);
	}

	void LateUpdate() //after rendering process
	{
		if (Application.isPlaying)
		{
			// In play mode a missing texture is rebuilt from the saved setting every frame. Under
			// None or Native it stays null, so this retry repeats each frame.
			if (Source == null)
				TryToInitializeResources();
		}
		

		if (aux.UnityHelpers.Camera3d != null)
			composionCamera.enabled = aux.UnityHelpers.Camera3d.enabled && IsActive && Source != null;

		if (Debug.isDebugBuild || Application.isEditor)
		{
			// Debug and editor builds let keypad plus and minus step the level without changing
			// the saved setting.
			ChangeResolution();
		}
	}

	private void ChangeResolution()
	{
		if (Input.GetKeyDown(KeyCode.KeypadPlus))
			IncreaseResolutionType();
		if (Input.GetKeyDown(KeyCode.KeypadMinus))
			DecreaseResolutionType();
	}

	private void IncreaseResolutionType()
	{
		settings.RenderResolutionEnum res = ResolutionTypeInternal;
		// Steps up: 4x or None go to 2x, and 2x goes to Native; Native stays as it is.
		switch (res)
		{
			case settings.RenderResolutionEnum.DownScale2x:
				res = settings.RenderResolutionEnum.Native;
				break;
			case settings.RenderResolutionEnum.None:
			case settings.RenderResolutionEnum.DownScale4x:
				res = settings.RenderResolutionEnum.DownScale2x;
				break;
		}

		InitializeResources(res);
	}
	private void DecreaseResolutionType()
	{
		settings.RenderResolutionEnum res = ResolutionTypeInternal;
		// Steps down: Native goes to 2x, and 2x goes to 4x; 4x and None stay as they are.
		switch (res)
		{
			case settings.RenderResolutionEnum.Native:
				res = settings.RenderResolutionEnum.DownScale2x;
				break;
			case settings.RenderResolutionEnum.DownScale2x:
				res = settings.RenderResolutionEnum.DownScale4x;
				break;
		}

		InitializeResources(res);
	}

	private void OnAntializasingWasChangedHandler(int antialiasing)
	{
		if (!Application.isPlaying || !IsActive)
			return;

		// A changed antialiasing level fails FindOutRT's comparison, so the texture is rebuilt
		// with the new sample count.
		TryToInitializeResources();
	}

	private void OnRenderResolutionWasChangedHandler(settings.RenderResolutionEnum renderResolution)
	{
		if (!Application.isPlaying || !IsActive)
			return;
		UnityEngine.Debug.LogFormat(" ****************** reinit render for: {0}", renderResolution);
		InitializeResources(renderResolution);
	}

	private void OnResolutionWasChangedHandler(ResolutionChange e)
	{
		if (!Application.isPlaying || !IsActive)
			return;

		// A screen-size change rebuilds the texture for the new native size. It takes the saved
		// level when settings exist, which drops any debug-key override.
		settings.RenderResolutionEnum currentResType = aux.Singleton<SettingsService>.Instance != null ? aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution : ResolutionTypeInternal;
		UnityEngine.Debug.LogFormat(" ****************** reinit render for: {0}", currentResType);
		InitializeResources(currentResType);
	}
	#endregion
}
