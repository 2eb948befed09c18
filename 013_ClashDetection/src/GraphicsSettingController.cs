/*
 * Binds the graphics panel controls to SettingsService.Instance.CurrentSettings in both
 * directions. Callbacks registered in Start write settings, and settings change events only set a
 * repaint flag. Update turns that flag into one Repaint per frame while the panel is visible, so
 * changes made while it is hidden wait as one pending request. While sliders move, the background
 * editor keeps a preview color in EditedColor. It commits that color to BackgroundColor on drag
 * end, text unfocus or a preset click, and each commit then checks whether tone mapping should
 * turn off for a dark background. The overall quality choice is not written here but handed to
 * OnShowConfirmation listeners.
 */
using aux;
using System;
using ui.common;
using UnityEngine;
using static aux.EnumUtil;
using static settings.BackgroundTypeEnum;
using static settings.Paramerters;

/// <summary>
/// The required Area is fetched in Awake as holder, and its enabled flag is the panel's visibility
/// switch.
/// </summary>
[RequireComponent(typeof(ui.common.Area))]
public sealed class GraphicsSettingController : MonoBehaviour, PreferencePanelController.IView
{
    #region private - UI and data
    [Header("Graphics View")]
    [SerializeField]
    private ExpandableComboBox overallQualityComboBox = null;

    [Header("Illumination")]
    [SerializeField]
    private ToggleButton toneMappingElement = null;
    [SerializeField]
    private ToggleButton realtimeShadowsElement = null;

    [Header("Visual effects")]
    [SerializeField]
    private ToggleButton ssaoElement = null;

    [Header("Quality/Performance")]
    [SerializeField]
    private ToggleButton downscaleRenderingResolutionElement = null;

    [Header("Rendering")]
    [SerializeField]
    private ToggleButton doubleSidedMaterialsElement = null;

    [Header("Background")] 
    [SerializeField]
    private RadioGroup backgroundTypeSelector = null;
    [SerializeField]
    private Area previewGroupHolder = null;
    [SerializeField]
    private Area dayNaightPreviewGroup = null;
    [SerializeField]
    private Area colorPickerGroup = null;
    [Space]
    [SerializeField]
    private Element horizonPreviewElement = null;
    [SerializeField]
    private Texture2D horizonDayPreviewImage = null;
    [SerializeField]
    private Texture2D horizonNightPreviewImage = null;
    [Space]
    [SerializeField]
    private Element solidColorPreviewElement = null;
    [SerializeField]
    private iGUI.iGUIFloatHorizontalSlider rSlider = null;
    [SerializeField]
    private ui.text.TextControl rInput = null;
    [SerializeField]
    private iGUI.iGUIFloatHorizontalSlider gSlider = null;
    [SerializeField]
    private ui.text.TextControl gInput = null;
    [SerializeField]
    private iGUI.iGUIFloatHorizontalSlider bSlider = null;
    [SerializeField]
    private ui.text.TextControl bInput = null;
    [Space]
    [SerializeField]
    private Area backgroundPreset1 = null;
    [SerializeField]
    private Area backgroundPreset2 = null;
    [SerializeField]
    private Area backgroundPreset3 = null;
    [SerializeField]
    private Area backgroundPreset4 = null;
    [SerializeField]
    private Area backgroundPreset5 = null;
    
    [Header("Warning")]
    [SerializeField]
    private Area warningGroup = null;
    [SerializeField]
    private Element messageElement = null;

    #endregion

    #region private

    /// <summary>
    /// Uncommitted background color, packed by UnityHelpers.rgb2int, while sliders are being
    /// dragged; null means the preview shows the stored BackgroundColor. Any change to it requests
    /// a repaint.
    /// </summary>
    private readonly EventedProperty<int?> EditedColor = new EventedProperty<int?>(null);
    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update after Repaint, so many setting changes in
    /// one frame cost one redraw.
    /// </summary>
    private bool doesNeedRepaint = false;
    private Area holder = null;

    #endregion

    #region public - event and properties

    /// <summary>
    /// Raised with the quality level picked in the combo box; this class never changes
    /// OverallQuality itself, so listeners decide whether to apply it.
    /// </summary>
    public event Action<settings.QualityLevel> OnShowConfirmation;

    public bool IsVisible
    {
        get
        {
            return iGUIHelper.IsVisible(holder);
        }
        // Changing visibility requests a repaint, so the panel is redrawn from current settings
        // when it becomes visible.
        set
        {
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    #endregion

    #region public

    public void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    #endregion

    #region private - helper

    /// <summary>
    /// Copies every control's state from current settings: toggles use state 1 for on and 0 for
    /// off, and Passive locks a toggle whenever settings report that option as not changeable.
    /// </summary>
    private void Repaint()
    {
        overallQualityComboBox.Items.SelectedItem = (int)SettingsService.Instance.CurrentSettings.OverallQuality;
        toneMappingElement.CurrentState = SettingsService.Instance.CurrentSettings.IsToneMappingActivated.Value ? 1 : 0;
        realtimeShadowsElement.CurrentState = SettingsService.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled ? 1 : 0;
        realtimeShadowsElement.Passive = !SettingsService.Instance.CurrentSettings.AreRealtimeShadowsChangable;
        ssaoElement.CurrentState = SettingsService.Instance.CurrentSettings.SSAO ? 1 : 0;
        ssaoElement.Passive = !SettingsService.Instance.CurrentSettings.SSAOChangable;
        // Downscaling shows as off only when RenderResolution is 0 or None; any other value counts
        // as on.
        downscaleRenderingResolutionElement.CurrentState = (SettingsService.Instance.CurrentSettings.RenderResolution == 0 || SettingsService.Instance.CurrentSettings.RenderResolution == settings.RenderResolutionEnum.None) ? 0 : 1;
        doubleSidedMaterialsElement.CurrentState = SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled ? 1 : 0;
        doubleSidedMaterialsElement.Passive = !SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsChangable;
        
        RepaintBackgroundGroup();
        // An empty message hides the whole warning group.
        var msg = GetInfoMessage();
        messageElement.Title = msg;
        warningGroup.enabled = !string.IsNullOrEmpty(msg);
    }

    private void RepaintBackgroundGroup()
    {
        var settings = SettingsService.Instance.CurrentSettings;
        
        var currentOption = settings.BackgroundType.Value;
        
        // Radio index mapping: Default is 0, HorizonNight is 1, every other background type is 2.
        backgroundTypeSelector.SelectedItem = currentOption == Default 
            ? 0 
            : currentOption == HorizonNight 
                ? 1
                : 2;

        // Every type except SolidColor uses the day/night preview; only SolidColor shows the color
        // picker.
        var isHorizon = currentOption != SolidColor;
        if (isHorizon)
        {
            horizonPreviewElement.Image = currentOption == 0 ? horizonDayPreviewImage : horizonNightPreviewImage;
        }
        else
        {
            // A pending slider color wins over the stored BackgroundColor, so dragging previews
            // the color without committing it.
            var color = (UnityEngine.Color)(UnityHelpers.argb2color(EditedColor.Value ?? settings.BackgroundColor.Value));
            solidColorPreviewElement.backgroundColor = color;

            // setValue is called only when a slider differs from the color, so sliders already at
            // that value, including during a drag, are left alone.
            if (!Mathf.Approximately(rSlider.value, color.r))
                rSlider.setValue(color.r);
            
            if (!Mathf.Approximately(gSlider.value, color.g))
                gSlider.setValue(color.g);
            
            if (!Mathf.Approximately(bSlider.value, color.b))
                bSlider.setValue(color.b);
            
            // Text fields show each channel as 0..255 rounded to a whole number, e.g. a channel of
            // 1.0 becomes "255".
            rInput.ValueSilent = (255f * color.r).ToString("0.");
            gInput.ValueSilent = (255f * color.g).ToString("0.");
            bInput.ValueSilent = (255f * color.b).ToString("0.");
        }
        
        dayNaightPreviewGroup.enabled = isHorizon;
        colorPickerGroup.enabled = !isHorizon;
        // Re-lays out the holder after one preview group is hidden and the other shown.
        previewGroupHolder.refreshRect();
    }
    
    /// <summary>
    /// Priority is section cut mode first, then shadows locked by light maps, then shadows locked
    /// by double sided materials. It returns empty when shadows are changeable or neither cause
    /// applies.
    /// </summary>
    private string GetInfoMessage()
    {
        // Returns empty while the SettingsService singleton is not available.
        if (Singleton<SettingsService>.Instance == null)
            return string.Empty;

        if (SettingsService.Instance.CurrentSettings.IsClippingActivated)
        {
            return UserText.GetLocalizedString(@"Viewer is in section cut mode (SSAO and Shadows are disabled, Double Sided Materials are locked)");
        }

        if (!SettingsService.Instance.CurrentSettings.AreRealtimeShadowsChangable)
        {
            if (Scene.vimRoot != null && Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.LIGHT_MAP)
                return UserText.GetLocalizedString(@"Shadows are currently disabled because of the light maps");
            else if (SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled)
                return UserText.GetLocalizedString(@"Shadows are currently disabled because of the Double Sided Materials");
        }
        return string.Empty;
    }

    #endregion

    #region private - monobehaviour

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    private void Start()
    {
        // The item id is converted to QualityLevel with Good as the fallback passed to FromInt;
        // the result only goes to OnShowConfirmation.
        overallQualityComboBox.Items.OnItemWasClicked += id =>
        {
            var level = FromInt<settings.QualityLevel>((int)id, settings.QualityLevel.Good);
            OnShowConfirmation?.Invoke(level);
        };

        toneMappingElement.clickCallback += () =>
        {
            // Reads the effective value IsToneMappingActivated and writes its inverse to the
            // settings-screen preference. The shadow and double sided toggles follow the same
            // pattern: read the effective value, write the preference.
            SettingsService.Instance.CurrentSettings.IsToneMappingActivetedInSettingsScreen.Value = !SettingsService.Instance.CurrentSettings.IsToneMappingActivated.Value;
        };

        realtimeShadowsElement.clickCallback += () =>
        {
            SettingsService.Instance.CurrentSettings.AreRealtimeShadowsSetByUserEnabled = !SettingsService.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled;
        };

        ssaoElement.clickCallback += () =>
        {
            SettingsService.Instance.CurrentSettings.SSAO = !SettingsService.Instance.CurrentSettings.SSAO;
        };

        downscaleRenderingResolutionElement.clickCallback += () =>
        {
            // Native or None switches to the quality's off resolution from
            // FindOffRenderResolution, falling back to DownScale2x when that returns 0; any other
            // value goes back to Native.
            switch (aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution)
            {
                case settings.RenderResolutionEnum.Native:
                case settings.RenderResolutionEnum.None:
                {
                    var value = settings.Paramerters.FindOffRenderResolution(aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
                    if (value == 0)
                        value = settings.RenderResolutionEnum.DownScale2x;

                    aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = value;
                    break;
                }
                default:
                    aux.Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution = settings.RenderResolutionEnum.Native;
                    break;
            }
        };

        doubleSidedMaterialsElement.clickCallback += () =>
        {
            SettingsService.Instance.CurrentSettings.AreDobleSidedMaterialsEnabled = !SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled;
        };

        // Each settings event only sets the repaint flag; drawing happens later in Update.
        SettingsService.Instance.CurrentSettings.OverallQualityChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.IsToneMappingActivated.OnChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.SSAOChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.SSAOModifiabilityWasChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged += (value) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += FireRepaintRequest;
        SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += (value) => FireRepaintRequest();

        SettingsService.Instance.CurrentSettings.BackgroundType.OnChanged += backgroundType => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.BackgroundColor.OnChanged += color => FireRepaintRequest();
        
        // Background changes are applied to the scene at once through SceneBuilder, even while the
        // panel is hidden, and are skipped when no SceneBuilder instance exists.
        SettingsService.Instance.CurrentSettings.BackgroundType.OnChanged += backgroundType => SceneBuilder.Instance?.ApplyBackground();
        SettingsService.Instance.CurrentSettings.BackgroundColor.OnChanged += color => SceneBuilder.Instance?.ApplyBackground();
        EditedColor.OnChanged += color => FireRepaintRequest();
        backgroundTypeSelector.OnItemWasClicked += id => SetBackgroundType(id);
        
        // While dragging, the sliders only update the preview color; the setting is written on
        // drag end.
        rSlider.valueChangeCallback += updateEditedColor;
        gSlider.valueChangeCallback += updateEditedColor;
        bSlider.valueChangeCallback += updateEditedColor;

        rSlider.dragEndCallback += updateSolidColorFromSider;
        gSlider.dragEndCallback += updateSolidColorFromSider;
        bSlider.dragEndCallback += updateSolidColorFromSider;
        
        // Leaving any one text field parses and commits all three fields together.
        rInput.unFocusCallback += sender => SetSolidColorFromTextValues(rInput.Value, gInput.Value, bInput.Value);
        gInput.unFocusCallback += sender => SetSolidColorFromTextValues(rInput.Value, gInput.Value, bInput.Value);
        bInput.unFocusCallback += sender => SetSolidColorFromTextValues(rInput.Value, gInput.Value, bInput.Value);

        backgroundPreset1.clickCallback += () => SetSolidColor(-2628870);
        backgroundPreset2.clickCallback += () => SetSolidColor(-15069364);
        backgroundPreset3.clickCallback += () => SetSolidColor(-1);
        backgroundPreset4.clickCallback += () => SetSolidColor(-4144960);
        backgroundPreset5.clickCallback += () => SetSolidColor(-16777216);
        
        // Uses the sliders' newValue. When the result equals the stored color, EditedColor goes
        // back to null and the preview follows the stored setting.
        void updateEditedColor(iGUI.iGUIElement sender)
        {
            var intColor = UnityHelpers.rgb2int(rSlider.newValue, gSlider.newValue, bSlider.newValue);
            EditedColor.Value = intColor == SettingsService.Instance.CurrentSettings.BackgroundColor.Value 
                ? null 
                : new int?(intColor);
        }
        
        // Commit on drag end: clears the preview, then stores the slider values, so the next
        // repaint shows the stored color.
        void updateSolidColorFromSider(iGUI.iGUIElement sender)
        {
            EditedColor.Value = null;
            SettingsService.Instance.CurrentSettings.BackgroundColor.Value = UnityHelpers.rgb2int(rSlider.value, gSlider.value, bSlider.value);
            DisableTonemappingIfDark();
        }

        // Initial request so the first visible frame draws the current settings.
        FireRepaintRequest();
    }

    /// <summary>
    /// Clears the preview before storing, so an older slider color cannot override the preset in
    /// the next repaint.
    /// </summary>
    private void SetSolidColor(int color)
    {
        EditedColor.Value = null;
        SettingsService.Instance.CurrentSettings.BackgroundColor.Value = color;
        DisableTonemappingIfDark();
    }

    /// <summary>
    /// The clicked radio index is converted through FromInt with Default as the fallback.
    /// </summary>
    private void SetBackgroundType(long id)
    {
        SettingsService.Instance.CurrentSettings.BackgroundType.Value = FromInt(id, settings.BackgroundTypeEnum.Default);
        DisableTonemappingIfDark();
    }
    
    /// <summary>
    /// Any field that fails to parse or is out of range aborts the commit and only requests a
    /// repaint, which rewrites the fields from the stored color. Valid values such as 255, 128 and
    /// 0 are divided by 255 into the 0..1 range rgb2int takes.
    /// </summary>
    private void SetSolidColorFromTextValues(string rstr, string gstr, string bstr)
    {
        if (!float.TryParse(rstr, out float r) || !float.TryParse(gstr, out float g) || !float.TryParse(bstr, out float b)
            || !ValidateColorTextValue(r) || !ValidateColorTextValue(b) || !ValidateColorTextValue(g))
        {
            FireRepaintRequest();
            return;
        }
        
        var color = UnityHelpers.rgb2int(r /255f, g /255f, b /255f);
        SettingsService.Instance.CurrentSettings.BackgroundColor.Value = color;
        EditedColor.Value = null;
        DisableTonemappingIfDark();
    }
    
    /// <summary>
    /// Accepts 0 through 255 inclusive, e.g. 255 passes and 256 fails.
    /// </summary>
    internal static bool ValidateColorTextValue(float value) => !(value < 0f || value > 255f);

    /// <summary>
    /// Acts only when the settings-screen tone mapping preference is on. A HorizonNight background
    /// turns it off, a SolidColor background turns it off when its weighted luminance is below 0.5,
    /// and Default leaves it alone.
    /// </summary>
    private void DisableTonemappingIfDark()
    {
        void Disable() => SettingsService.Instance.CurrentSettings.IsToneMappingActivetedInSettingsScreen.Value = false;
        if (SettingsService.Instance.CurrentSettings.IsToneMappingActivetedInSettingsScreen.Value)
        {
            if (SettingsService.Instance.CurrentSettings.BackgroundType.Value == HorizonNight)
            {
                 Disable();
            }
            else if (SettingsService.Instance.CurrentSettings.BackgroundType.Value == SolidColor)
            {
                var color = (UnityEngine.Color) (UnityHelpers.argb2color(SettingsService.Instance.CurrentSettings.BackgroundColor.Value));
                // Per-channel luminance weights that sum to about 1, with green weighted most.
                // Pure red gives about 0.21 and counts as dark, pure green about 0.72 keeps tone
                // mapping, and white gives about 1.0.
                var luma = new UnityEngine.Vector3(0.2126729f, 0.7151522f, 0.072175f);
                var colorVec = new Vector3(color.r, color.g, color.b);
                var lum = Vector3.Dot(luma, colorVec);
                if (lum < 0.5f)
                    Disable();
            }
        }
    }

    /// <summary>
    /// Runs the deferred repaint at most once per frame and only while visible; a hidden panel
    /// keeps the flag set until it is shown.
    /// </summary>
    private void Update()
    {
        if (!IsVisible)
            return;

        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }

    #endregion
}
