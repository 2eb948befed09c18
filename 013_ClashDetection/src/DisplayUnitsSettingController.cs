/*
 * Preferences panel that shows linear units, fractional precision, angular units and decimal
 * places, and writes user choices into SettingsService.Instance.CurrentSettings. Widget callbacks
 * change the settings, and the settings' change events raise a repaint flag rather than redrawing
 * at once. Update runs Repaint only while the panel is visible, so the widgets are refilled from
 * the stored settings. A click therefore goes combo box → setting → change event → flag → Repaint.
 */
using iGUI;
using System.Globalization;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Area))]
public sealed class DisplayUnitsSettingController : MonoBehaviour, PreferencePanelController.IView
{
    #region Unity Inspector variables

    [Header("Units")]
    [SerializeField] ExpandableComboBox linearUnitsComboBox;

    [SerializeField] ExpandableComboBox fractionalPrecissionComboBox;
    [SerializeField] ExpandableComboBox angularUnitsComboBox;

    [Header("Decimal places slider")]
    [SerializeField] iGUIIntHorizontalSlider decimalPlacesSlider;
    [SerializeField] Element decimalPlacesValueElement;

    #endregion Unity Inspector variables

    #region Lifecycle

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    private void Start()
    {
        // The item id is treated as the enum's integer value; the given default is passed in case
        // an id does not map to a member.
        linearUnitsComboBox.Items.OnItemWasClicked += (id) =>
        {
            settings.UnitsEnum e = aux.EnumUtil.FromInt<settings.UnitsEnum>((int)id, settings.UnitsEnum.Feet_And_Inches);

            SettingsService.Instance.CurrentSettings.LinearUnits = e;
        };

        fractionalPrecissionComboBox.Items.OnItemWasClicked += (id) =>
        {
            settings.FeetAccuracyEnum e = aux.EnumUtil.FromInt<settings.FeetAccuracyEnum>((int)id, settings.FeetAccuracyEnum.FEET_INCH_32);

            SettingsService.Instance.CurrentSettings.FractionPrecision2 = e;
        };

        angularUnitsComboBox.Items.OnItemWasClicked += (id) =>
        {
            settings.AngularUnitsEnum e = aux.EnumUtil.FromInt<settings.AngularUnitsEnum>((int)id, settings.AngularUnitsEnum.Degrees);

            SettingsService.Instance.CurrentSettings.AngularUnits = e;
        };

        // While dragging, only the label follows the slider, so settings are not written on every
        // step.
        decimalPlacesSlider.valueChangeCallback += (element) =>
        {
            decimalPlacesValueElement.Title = GenerateDecimalPrecisionTemplate(decimalPlacesSlider.newValue);
        };

        // Commits once at drag end; the slider value is used as the MeterAccuracyEnum integer,
        // with METER_0001 passed as the default.
        decimalPlacesSlider.dragEndCallback += (element) =>
        {
            settings.MeterAccuracyEnum e = aux.EnumUtil.FromInt<settings.MeterAccuracyEnum>(decimalPlacesSlider.newValue, settings.MeterAccuracyEnum.METER_0001);

            SettingsService.Instance.CurrentSettings.DecimalPrecision = e;
        };

        // Disable interactions with decimal places slider while any combo box is expanded.

        linearUnitsComboBox.OnExpandedChanged += (isExpanded) => { decimalPlacesSlider.passive = isExpanded; };
        fractionalPrecissionComboBox.OnExpandedChanged += (isExpanded) => { decimalPlacesSlider.passive = isExpanded; };

        // Any change, including one made by this panel, schedules a Repaint so the widgets show
        // the stored values.
        SettingsService.Instance.CurrentSettings.LinearUnitsChanged += name => { FireRepaintRequest(); };
        SettingsService.Instance.CurrentSettings.FractionPrecisionChanged += accuracy => { FireRepaintRequest(); };
        SettingsService.Instance.CurrentSettings.DecimalPrecisionChanged += accuracy => { FireRepaintRequest(); };
        SettingsService.Instance.CurrentSettings.AngularUnitsChanged += name => { FireRepaintRequest(); };
        // Forces the first Repaint once the panel becomes visible.
        FireRepaintRequest();
    }

    private void Update()
    {
        if (!IsVisible)
            return;

        // While hidden the flag stays set, so a change made during that time is drawn on the next
        // visible frame.
        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }

    #endregion Lifecycle

    #region IView impl

    public bool IsVisible
    { get { return iGUIHelper.IsVisible(holder); }
        set
        {
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    public void FireRepaintRequest() { doesNeedRepaint = true; }

    #endregion IView impl

    #region Internals

    /// <summary>
    /// Pushes every stored setting back into the widgets; the enum integers double as combo box
    /// item ids and slider positions.
    /// </summary>
    private void Repaint()
    {
        linearUnitsComboBox.Items.SelectedItem = (int) SettingsService.Instance.CurrentSettings.LinearUnits;
        fractionalPrecissionComboBox.Items.SelectedItem = (int) SettingsService.Instance.CurrentSettings.FractionPrecision2;

        // Prevent presentation of fractional accuracy when "metric" is selected.

        fractionalPrecissionComboBox.Passive = (uint) (int) SettingsService.Instance.CurrentSettings.LinearUnits != 0;

        int newDecimalPrecision = (int) SettingsService.Instance.CurrentSettings.DecimalPrecision;

        decimalPlacesSlider.setValue(newDecimalPrecision);
        // Sets the label directly because setValue here may not raise the slider's value-change
        // callback.
        decimalPlacesValueElement.Title = GenerateDecimalPrecisionTemplate(newDecimalPrecision);

        angularUnitsComboBox.Items.SelectedItem = (int) SettingsService.Instance.CurrentSettings.AngularUnits;
    }

    /// <summary>
    /// Creates a string containing "0." and additional zeros according to precision.
    /// Example: precision = 3 -> "0.000"
    /// </summary>
    /// <param name="precision"></param>
    /// <returns></returns>
    private static string GenerateDecimalPrecisionTemplate(int precision)
    {
        // Precision 0 or below gives "0"; otherwise the separator comes from the current culture,
        // so precision 2 gives "0,00" where the comma is the decimal separator.
        if (precision > 0)
        {
            string zeros = new string('0', precision);
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            return "0" + sep + zeros;
        }
        else
        {
            return "0";
        }
    }

    private bool doesNeedRepaint;
    private Area holder;

    #endregion Internals
}
