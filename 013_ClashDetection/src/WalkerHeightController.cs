/*
 * Binds a slider to the stored camera height. During a drag, the caption follows the slider in the
 * current units, and the height is saved when the drag ends. Changes to the height or to the units
 * re-sync the slider and the caption from settings.
 */
using ui.common;
using iGUI;
using UnityEngine;

public sealed class WalkerHeightController : MonoBehaviour {

    private const float MIN_VALUE = 1.6f;
    private const float MAX_VALUE = 13.1234f;

    [SerializeField] 
    private iGUIFloatHorizontalSlider slider;

    [SerializeField] 
    private Element valueElement;
       

    void Start()
    {

        // The display bounds and the allowed bounds are set to the same values, which keeps the
        // slider inside the range constants.
        slider.min = slider.allowedMin = MIN_VALUE;
        slider.max = slider.allowedMax = MAX_VALUE;

        slider.dragEndCallback += caller =>
        {
            SettingsService.Instance.CurrentSettings.CameraHeight = slider.value;
        };

        slider.valueChangeCallback += caller =>
        {
            valueElement.Title = UnitsConverter.FormatLengthToString(slider.newValue, true);
        };

        var ss = SettingsService.Instance.CurrentSettings;
        ss.CameraHeightChanged += (value) => { Repaint(); };
        ss.LinearUnitsChanged += (value) => { Repaint(); };

        Repaint();
    }

    void Repaint()
    {
        var value = SettingsService.Instance.CurrentSettings.CameraHeight;
        slider.setValue(value);

        // Millimeters are shown as meters here; other units keep the current decimal and fraction
        // precision.
        var lUnits = UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Millimeters ? settings.UnitsEnum.Meters : UnitsConverter.CurrentLinearUnits;
        var text = UnitsConverter.FormatLengthToString(value, lUnits, UnitsConverter.CurrentDecimalPrecision, UnitsConverter.CurrentFractionPrecision, true);

        valueElement.Title = text;
    }
}
