/*
 * Drives the BCF part of the preferences panel: a slider for the section box size multiplier and a
 * toggle for using the camera position from BCF. User edits are written straight into
 * SettingsService. Settings change events and visibility changes only set a dirty flag. Update
 * then redraws the controls from the settings on the next frame the panel is visible, so changes
 * made while it is hidden show up once it appears.
 */
using aux;
using config;
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(Area))]
public sealed class BCFSettingsController : MonoBehaviour, PreferencePanelController.IView
{
    private const float MIN_VALUE = 0.25f;
    private const float MAX_VALUE = 3f;

    [SerializeField] private Area bcfGroup;

    [Space]
    [SerializeField] private Element sectionBoxSizeElement;
    [SerializeField] iGUIFloatHorizontalSlider sliderElement = default;
    [SerializeField]
    private ToggleButton useCameraPositionInBCFElement;

    private iGUIElement holder;

    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update after Repaint; it stays set for as long as
    /// the panel is hidden.
    /// </summary>
    private bool doesNeedRepaint;

    public bool IsVisible
    {
        get { return iGUIHelper.IsVisible(holder); }
        set
        {
            // Setting the same state again does nothing, so no extra repaint is queued.
            if (holder.enabled == value) return;
            holder.enabled = value;

            FireRepaintRequest();
        }
    }

    void Awake()
    {
        holder = GetComponent<iGUIElement>();
    }

    void Start()
    {
        sliderElement.restrictValue = true;
        sliderElement.allowedMin = sliderElement.min = MIN_VALUE;
        sliderElement.allowedMax = sliderElement.max = MAX_VALUE;
        
        // While dragging, only the caption changes, formatted to two decimals (1.5 shows "1.50");
        // the setting is written when the drag ends.
        sliderElement.valueChangeCallback += caller =>
        {
            sectionBoxSizeElement.Title = string.Format("{0:0.00}", sliderElement.value);
        };

        sliderElement.dragEndCallback += caller =>
        {
            UpdateSectionBoxSizeData();
        };
        
        SettingsService.Instance.CurrentSettings.OnBCFSectionBoxSizeMultiplicatorWasChamged += FireRepaintRequest;

        useCameraPositionInBCFElement.clickCallback += UpdateUseCameraPositionState;

        SettingsService.Instance.CurrentSettings.OnIsUseCameraPosiontFromBCFEnabledWasChanged += FireRepaintRequest;

        var current = Application.platform;
        // The group is shown only in Windows player or editor builds, and only when the binary is
        // not consolidated; in every other case it stays disabled.
        var canBeShown = (current == RuntimePlatform.WindowsPlayer || current == RuntimePlatform.WindowsEditor);

        canBeShown &= !config.StartupSettings.IsBinaryConsolidated;

        bcfGroup.enabled = canBeShown;


        FireRepaintRequest();
    }

    private void UpdateSectionBoxSizeData()
    {
        Singleton<SettingsService>.Instance.CurrentSettings.BCFSectionBoxSizeMultiplicator = sliderElement.value;
    }
    
    private void UpdateUseCameraPositionState()
    {
        var settings = SettingsService.Instance.CurrentSettings;
        settings.IsUseCameraPosiontFromBCFEnabled = !settings.IsUseCameraPosiontFromBCFEnabled;
    }

    private void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    private void Repaint()
    {
        float sectionBoxSizeMultiplicator = SettingsService.Instance.CurrentSettings.BCFSectionBoxSizeMultiplicator;
        sliderElement.setValue(sectionBoxSizeMultiplicator);

        useCameraPositionInBCFElement.CurrentState =
            SettingsService.Instance.CurrentSettings.IsUseCameraPosiontFromBCFEnabled ? 1 : 0;
    }

    private void Update()
    {
        if (!IsVisible) return;

        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }
}
