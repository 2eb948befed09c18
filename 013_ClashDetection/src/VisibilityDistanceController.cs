/*
 * Binds a 100 to 50000 slider to the stored visibility distance. During a drag, the caption
 * follows the slider's new value in the current units, and the value is saved when the drag ends.
 * Changes to the distance or to the units re-sync both the slider and the caption from settings.
 */
using ui.common;
using iGUI;
using UnityEngine;

public sealed class VisibilityDistanceController : MonoBehaviour {

    private const float MIN_VALUE = 100f;
    private const float MAX_VALUE = 50000f;

    [SerializeField]
    private iGUIFloatHorizontalSlider slider;
    [SerializeField]
    private Element valueElement;

    void Start()
    {
        // The display bounds and the allowed bounds are set to the same values, so the value
        // cannot leave the range.
        slider.min = slider.allowedMin = MIN_VALUE;
        slider.max = slider.allowedMax = MAX_VALUE;

        slider.dragEndCallback += caller =>
        {
            SettingsService.Instance.CurrentSettings.VisibilityDistance = slider.value;
        };

        slider.valueChangeCallback += caller =>
        {
            valueElement.Title = UnitsConverter.FormatLengthToString(slider.newValue, true);
        };

        var ss = SettingsService.Instance.CurrentSettings;
        ss.VisibilityDistanceChanged += (value) => {
            Repaint();
        };

        ss.LinearUnitsChanged += (value) => {
            Repaint();
        };

        Repaint();
    }

    void Repaint()
    {
        var value = SettingsService.Instance.CurrentSettings.VisibilityDistance;
        slider.setValue(value);

        // In the synced caption, millimeters are shown as meters; other units pass through with
        // the current precision settings.
        var lUnits = UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Millimeters ? settings.UnitsEnum.Meters : UnitsConverter.CurrentLinearUnits;
        var text = UnitsConverter.FormatLengthToString(value, lUnits, UnitsConverter.CurrentDecimalPrecision, UnitsConverter.CurrentFractionPrecision, true);
        valueElement.Title = text;
    }
}
