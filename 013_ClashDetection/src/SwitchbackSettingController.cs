/*
 * Binds the Switchback settings panel to three settings values: a slider for the box side length
 * plus two checkboxes. Widgets write into SettingsService.CurrentSettings. Change events of those
 * values, and of the linear units and decimal precision, only set a repaint flag. Update copies
 * the values back into the widgets while the panel is visible. PreferencePanelController shows and
 * hides the panel through IsVisible.
 */
using UnityEngine;
using iGUI;
using ui.common;

[RequireComponent(typeof(Area))]
public sealed class SwitchbackSettingController : MonoBehaviour, PreferencePanelController.IView
{
    [Header("Sox side slider")]

    [SerializeField] iGUIFloatHorizontalSlider boxSideSlider;
    [SerializeField] Element boxSideValueElement;

    [Header("Check boxes")]
    
    [SerializeField] ToggleButton heightBoxElement;
    [SerializeField] ToggleButton boxMustIncludeSellectedObjectsForIssuesElement;

    bool doesNeedRepaint = false;
    Area holder;

    public bool IsVisible
    {
        get { return holder.IsVisible(); }
        set
        {
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    public void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    /// <summary>
    /// Puts the stored side length into both the slider and its text label, and sets each checkbox
    /// from its boolean setting.
    /// </summary>
    void Repaint()
    {
        float side = SettingsService.Instance.CurrentSettings.BoxSideForIssuesWithoutSection.Value;
        boxSideSlider.setValue(side);
        boxSideValueElement.Title = GenerateBoxSideTemplate(side);

        heightBoxElement.CurrentState =
            SettingsService.Instance.CurrentSettings.BoxHeightDefinedByNeighboringLevels.Value ?
                ToggleButton.CheckedState.Checked : ToggleButton.CheckedState.Unchecked;

        boxMustIncludeSellectedObjectsForIssuesElement.CurrentState =
            SettingsService.Instance.CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value ?
                ToggleButton.CheckedState.Checked : ToggleButton.CheckedState.Unchecked;
    }
    /// <summary>
    /// Formats the length with UnitsConverter, so the label depends on the current unit settings;
    /// that is why unit and precision changes request a repaint.
    /// </summary>
    private static string GenerateBoxSideTemplate(float side)
    {
        return UnitsConverter.FormatLengthToString(side, true);
    }

    void Awake()
    {
        holder = GetComponent<Area>();
    }

    void Start()
    {
        // While the slider is dragged only the label follows the thumb. The setting is written
        // once on drag end, so listeners see one change per drag.
        boxSideSlider.valueChangeCallback += caller =>
        {
            boxSideValueElement.label.text = GenerateBoxSideTemplate(boxSideSlider.newValue);
        };
        boxSideSlider.dragEndCallback += caller => 
        {
            SettingsService.Instance.CurrentSettings.BoxSideForIssuesWithoutSection.Value = boxSideSlider.newValue;
        };
        // The slider's range and its allowed range are both taken from the setting's own minimum
        // and maximum, so the slider cannot produce a value outside the setting's range.
        boxSideSlider.min = boxSideSlider.allowedMin = SettingsService.Instance.CurrentSettings.BoxSideForIssuesWithoutSection.minValue;
        boxSideSlider.max = boxSideSlider.allowedMax = SettingsService.Instance.CurrentSettings.BoxSideForIssuesWithoutSection.maxValue;

        heightBoxElement.clickCallback += () => SettingsService.Instance.CurrentSettings.BoxHeightDefinedByNeighboringLevels.Value = !SettingsService.Instance.CurrentSettings.BoxHeightDefinedByNeighboringLevels.Value;
        boxMustIncludeSellectedObjectsForIssuesElement.clickCallback += () =>
        {
            SettingsService.Instance.CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value = !SettingsService.Instance.CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value;
        };

        SettingsService.Instance.CurrentSettings.BoxSideForIssuesWithoutSection.OnChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.BoxHeightDefinedByNeighboringLevels.OnChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.OnChanged += value => FireRepaintRequest();
        // Unit and precision changes do not change the stored length, but they change how the
        // label formats it.
        SettingsService.Instance.CurrentSettings.LinearUnitsChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.DecimalPrecisionChanged += value => FireRepaintRequest();

        FireRepaintRequest();
    }

    void Update()
    {
        if (!IsVisible) return;


        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }
}
