/*
 * Keeps the application's settings in one Paramerters object, CurrentSettings, next to a
 * DefaultSettings object built once in Awake. Awake copies the defaults into the current values
 * and then lets SettingsSerializer.Load overwrite them with stored values. It then makes the
 * quality level match the one Unity is running and only after that subscribes to the change
 * events, so loading does not reach any of the save handlers. From then on each subscribed change
 * writes the whole settings object back through SettingsSerializer.Save, and quitting saves once
 * more. The Reset methods copy one settings group at a time from the defaults into the current
 * values, and project changes refresh a few project-dependent values.
 */
using aux;
using settings;
using UnityEngine;
using vim;

public class SettingsService : MonoBehaviour
{

    public Camera[] cameras;

    /// <summary>
    /// Inverse of the clickTransparent setting; being static, it reads through Instance, so the
    /// service singleton must exist when this is called.
    /// </summary>
    public static bool ignoreTransparentOnClick => !Instance.CurrentSettings.clickTransparent.Value;

    /// <summary>
    /// Assigned only in Awake and null before it, so every Reset method that reads it needs Awake
    /// to have run first.
    /// </summary>
    public Paramerters DefaultSettings {

        get;

        private set;

    }

    /// <summary>
    /// The language comes from the system language rather than from DefaultSettings, which holds
    /// English. Settings kept in a value holder are reset through .Value, so the same holder
    /// objects stay in place along with the save handlers that Awake attached to them.
    /// </summary>
    public void ResetGeneral()

    {

        CurrentSettings.CurrentLanguage = Platform.SystemLanguage2SupportedLanguage();

        CurrentSettings.LinearUnits = DefaultSettings.LinearUnits;

        CurrentSettings.SlopeUnits = DefaultSettings.SlopeUnits;

        CurrentSettings.UIScale = DefaultSettings.UIScale;

        CurrentSettings.IsSpellCheckerActive.Value = DefaultSettings.IsSpellCheckerActive.Value;

        CurrentSettings.SpellCheckerLanguage.Value = DefaultSettings.SpellCheckerLanguage.Value;

        CurrentSettings.IsRTLEnabled = DefaultSettings.IsRTLEnabled;

        CurrentSettings.IsAutoUpdateEnabled.Value = DefaultSettings.IsAutoUpdateEnabled.Value;

        CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value = DefaultSettings.SpecifyLinksEachTimeProjectOpens.Value;

    }

    /// <summary>
    /// Resets the navigation and pointer settings group; each assignment goes through a property of
    /// CurrentSettings, and its change event is one that Awake subscribed to for saving.
    /// </summary>
    public void ResetInput()

    {

        CurrentSettings.NavigationMode = DefaultSettings.NavigationMode;

        CurrentSettings.Navigation3dConnexionMode = DefaultSettings.Navigation3dConnexionMode;

        CurrentSettings.MouseInertia = DefaultSettings.MouseInertia;

        CurrentSettings.MouseSensitivity = DefaultSettings.MouseSensitivity;

        CurrentSettings.KeyboardSensitivity = DefaultSettings.KeyboardSensitivity;

        CurrentSettings.MouseInvertionVertical = DefaultSettings.MouseInvertionVertical;

        CurrentSettings.MouseInvertionHorizontal = DefaultSettings.MouseInvertionHorizontal;

        CurrentSettings.LeftHander = DefaultSettings.LeftHander;

        CurrentSettings.ZoomSensitivity = DefaultSettings.ZoomSensitivity;

    }

    /// <summary>
    /// Only the quality level comes from DefaultSettings; the background type and colour are set to
    /// fixed values, the colour as a literal integer.
    /// </summary>
    public void ResetGraphics()

    {
        CurrentSettings.OverallQuality = DefaultSettings.OverallQuality;

        CurrentSettings.BackgroundType.Value = settings.BackgroundTypeEnum.Default;

        CurrentSettings.BackgroundColor.Value = -2628870;

    }

    /// <summary>
    /// LinearUnits is also reset by ResetGeneral, so either reset restores it.
    /// </summary>
    public void ResetDisplayUnits()

    {

        CurrentSettings.LinearUnits = DefaultSettings.LinearUnits;

        CurrentSettings.FractionPrecision2 = DefaultSettings.FractionPrecision2;

        CurrentSettings.DecimalPrecision = DefaultSettings.DecimalPrecision;

        CurrentSettings.AngularUnits = DefaultSettings.AngularUnits;

    }

    public void ResetSelection()

    {

        CurrentSettings.SelectionResolution.Value = DefaultSettings.SelectionResolution.Value;

    }

    public void ResetCamera()

    {

        CurrentSettings.FOV = DefaultSettings.FOV;

        CurrentSettings.VisibilityDistance = DefaultSettings.VisibilityDistance;

        CurrentSettings.CameraHeight = DefaultSettings.CameraHeight;

    }

    public void ResetVideo()

    {

        CurrentSettings.VideoResolution = DefaultSettings.VideoResolution;

        CurrentSettings.SoundEnable = DefaultSettings.SoundEnable;

        CurrentSettings.SoundDevice = DefaultSettings.SoundDevice;

    }

    public void ResetIssueTracker()

    {

        CurrentSettings.ClashVisibilityDistance = DefaultSettings.ClashVisibilityDistance;

        CurrentSettings.BCFSectionBoxSizeMultiplicator = DefaultSettings.BCFSectionBoxSizeMultiplicator;

        CurrentSettings.IsUseCameraPosiontFromBCFEnabled = DefaultSettings.IsUseCameraPosiontFromBCFEnabled;

    }

    public void ResetSwitchback()

    {

        CurrentSettings.BoxSideForIssuesWithoutSection.Value = DefaultSettings.BoxSideForIssuesWithoutSection.Value;

        CurrentSettings.BoxHeightDefinedByNeighboringLevels.Value = DefaultSettings.BoxHeightDefinedByNeighboringLevels.Value;

        CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value = DefaultSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value;

    }

    /// <summary>
    /// Besides the IglooWide value in CurrentSettings, this also resets the controller and
    /// follow-rotation state held on the ViewerIglooControllerBridge singleton, which lies outside
    /// CurrentSettings.
    /// </summary>
    public void ResetIgloo()

    {

        Singleton<ViewerIglooControllerBridge>.Instance.IglooController = ViewerIglooControllerBridge.state.ViewerControler;

        Singleton<ViewerIglooControllerBridge>.Instance.IglooFollowRotation = false;

        Instance.CurrentSettings.IglooWide = DefaultSettings.IglooWide;

    }

    public Paramerters CurrentSettings => _currentSettings;

    /// <summary>
    /// Created with the component and readonly, so CurrentSettings is never null and stays the same
    /// object for the component's lifetime; the subscriptions made in Awake therefore stay attached
    /// to it.
    /// </summary>
    private readonly Paramerters _currentSettings = new Paramerters();


    /// <summary>
    /// Pushes a quality change from the settings into Unity, using the enum value directly as
    /// Unity's quality index. The early return skips the call when Unity already runs that level,
    /// and passing true has Unity apply its expensive changes as well.
    /// </summary>
    private void UnityGameQualityChanged(settings.QualityLevel qualityLevel)

    {

        if (QualitySettings.GetQualityLevel() == (int)qualityLevel) return;

        QualitySettings.SetQualityLevel((int)qualityLevel, true);

    }

    private void Awake()

    {

        // Defaults start from the quality level Paramerters reports as optimal, with a render
        // resolution found for that level; English and Auto UI scale complete them.
        var level = Paramerters.OptimalQualityLevel;

        var resolution = Paramerters.FindOffRenderResolution(level);

        DefaultSettings = new Paramerters()

        {
            OverallQuality = level,

            CurrentLanguage = SupportedLanguageEnum.English,

            RenderResolution = resolution,

            UIScale = UIScaleEnum.Auto

        };

        // Settings

        CurrentSettings.OverallQuality = DefaultSettings.OverallQuality;

        CurrentSettings.RenderResolution = DefaultSettings.RenderResolution;



        // General

        CurrentSettings.CurrentLanguage = DefaultSettings.CurrentLanguage;

        CurrentSettings.UIScale = DefaultSettings.UIScale;



        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;



        // Load runs after the seeding above, so a value it finds replaces the seed and a value it
        // lacks keeps it.
        SettingsSerializer.Load(CurrentSettings);



        // The stored quality is then replaced by the level Unity is actually running, for example
        // index 2 becomes the enum value 2, with DefaultSettings.OverallQuality passed as the
        // alternative for the conversion.
        CurrentSettings.OverallQuality = EnumUtil.FromInt<settings.QualityLevel>(

            QualitySettings.GetQualityLevel(), DefaultSettings.OverallQuality);

        // A resolution still at None is replaced by the one found for the quality level just read
        // from Unity.
        if (CurrentSettings.RenderResolution == RenderResolutionEnum.None)

        {

            CurrentSettings.RenderResolution =

                Paramerters.FindOffRenderResolution(CurrentSettings.OverallQuality);

        }

        // Subscribed only after the quality was set above, so those assignments do not call back
        // into Unity; from here on each quality change is applied to Unity.
        CurrentSettings.OverallQualityChanged += UnityGameQualityChanged;



        // Each handler below saves the whole settings object, not just the changed value, so a
        // single change rewrites everything.
        CurrentSettings.SSAOChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.IsToneMappingActivated.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += () => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.BackgroundType.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.BackgroundColor.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.NavigationModeChanged += (@from, to) => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.Navigation3dConnexionModeChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.MouseInertiaChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.MouseInvertionHorizontalChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.MouseInvertionVerticalChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.MouseSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.KeyboardSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.LeftHanderChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ZoomSensitivityChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.LinearUnitsChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.FractionPrecisionChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.DecimalPrecisionChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.AngularUnitsChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.FOVChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.VisibilityDistanceChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.CameraHeightChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnChangedTutorialShowOnStartup += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.VideoResulutionChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.SoundEnableChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.SoundDeviceChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnCurrentLanguageWasChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnDoesSelectNavigationModeWasChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnIglooWideChanged += () => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnRenderResolutionWasChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnUIScaleWasChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnIsRTLEnabledWasChanged += () => SettingsSerializer.Save(CurrentSettings);



        CurrentSettings.ShowIssueBubblesIn2D.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ShowIssueBubblesIn3D.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ShowGridsIn3D.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.GridsIn3DMode.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ShowIssueIDs.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ShowOtherMarkupsInIT.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.Halftone2dMode.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.ShowOtherMarkupsInEditMarkups.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.Pyre2dMode.OnChanged += x => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.OnClashVisibilityDistanceChanged += CurrentSettings_OnClashVisibilityDistanceChanged;



        CurrentSettings.IsSpellCheckerActive.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.SpellCheckerLanguage.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.SelectionResolution.OnChanged += value => SettingsSerializer.Save(CurrentSettings);



        CurrentSettings.toolbar3dLastState.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.clickTransparent.OnChanged += value => SettingsSerializer.Save(CurrentSettings);

        CurrentSettings.widget3dXYZ.OnChanged += value => SettingsSerializer.Save(CurrentSettings);



        // On a project switch the grid mode is checked first and the project-dependent parameters
        // are refreshed for the new project second, in the order these handlers are added.
        LoadedProject.OnProjectWasChanged += (from, to) => CheckGrids();

        LoadedProject.OnProjectWasChanged += (from, to) => UpdateParameters(to);

        // These events use the parameterless overload, which re-reads LoadedProject.Instance.
        ProjectManager.Instance.Prj4_ChangedEditorSettings += UpdateParameters;

        ProjectManager.Instance.Prj4_LoadedEditorSettings += UpdateParameters;

    }

    /// <summary>
    /// Whenever the project changes, the Fixed grid mode is swapped for AboveBelow, so a project
    /// switch never leaves Fixed in place.
    /// </summary>
    private void CheckGrids()

    {

        if (CurrentSettings.GridsIn3DMode.Value == GridsIn3DMode.Fixed)

            CurrentSettings.GridsIn3DMode.Value = GridsIn3DMode.AboveBelow;

    }

    private void CurrentSettings_OnClashVisibilityDistanceChanged()

    {

        SettingsSerializer.Save(CurrentSettings);

    }

    private void UpdateParameters() => UpdateParameters(LoadedProject.Instance);

    /// <summary>
    /// With no project the point cloud size is set to 0.01; shadows and double-sided materials are
    /// refreshed in every case.
    /// </summary>
    private void UpdateParameters(ralveto.Project prj)

    {

        if (prj == null)

        {

            CurrentSettings.PointCloudSize = 0.01f;

        }

        CurrentSettings.RefreshRealTimeShadows();

        CurrentSettings.RefreshDobleSidedMaterials();

    }



    /// <summary>
    /// Final save on quit, which also covers settings that have no save handler in Awake.
    /// </summary>
    private void OnAppQuit()

    {

        SettingsSerializer.Save(CurrentSettings);

    }



    /// <summary>
    /// Shared access point; ignoreTransparentOnClick and ResetIgloo read the settings through it.
    /// </summary>
    public static SettingsService Instance => Singleton<SettingsService>.Instance;

}
