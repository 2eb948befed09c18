/*
 * Edits the clash visibility distance with a slider on a square-root scale, which gives the lower
 * end of the range more slider travel. The label updates live during a drag, and the setting is
 * written only when the drag ends. Changes to the distance or to the linear units re-sync the
 * slider and the label from settings.
 */
using System;
using ui.common;
using iGUI;
using UnityEngine;

public sealed class ClashDistanceSettingsController : MonoBehaviour {
    
    private const float MIN_VALUE = 1f;
    private const float MAX_VALUE = 1500f;

    /// <summary>
    /// Converts a real distance to a slider position and back: 1 maps to 1, 1500 maps to about
    /// 38.73, and slider position 10 reads back as 100.
    /// </summary>
    private static Func<float, float> convertToSliderFunc = x => Mathf.Sqrt(x);
    private static Func<float, float> convertFromSliderFunc = x => x * x;
    
    [SerializeField] private Element labelValue = default;
    [SerializeField] iGUIFloatHorizontalSlider sliderElement = default;
    
    void Start()
    {
        sliderElement.restrictValue = true;
        SetSliderBounds(MIN_VALUE, MAX_VALUE);
        
        sliderElement.valueChangeCallback += caller =>
        {
            RapaintLable();
        };

        sliderElement.dragEndCallback += caller =>
        {
            HandleDragEnd();
        };
        
        SettingsService.Instance.CurrentSettings.OnClashVisibilityDistanceChanged += Repaint;
        SettingsService.Instance.CurrentSettings.LinearUnitsChanged += value => { Repaint(); };
        
        Repaint();
    }

    private void RapaintLable()
    {
        // The label shows the squared slider value, formatted in the current units.
        float realValue = GetRealValueFromSlider();
        labelValue.Title = UnitsConverter.FormatLengthToString(realValue, true);
    }

    private void HandleDragEnd()
    {
        float realValue = GetRealValueFromSlider();
        SettingsService.Instance.CurrentSettings.ClashVisibilityDistance = realValue;
    }

    private void Repaint()
    {
        float clashVisibilityDistance = SettingsService.Instance.CurrentSettings.ClashVisibilityDistance;
        SetSliderValue(clashVisibilityDistance);

        RapaintLable();
    }

    private float GetRealValueFromSlider()
    {
        return convertFromSliderFunc(sliderElement.value);
    }
    
    private void SetSliderValue(float realValue)
    {
        float value = convertToSliderFunc(realValue);
        sliderElement.setValue(value);
    }

    /// <summary>
    /// The bounds are converted as well, so the slider spans sqrt(min) to sqrt(max) rather than the
    /// raw distances.
    /// </summary>
    private void SetSliderBounds(float min, float max)
    {
        float minSlider = convertToSliderFunc(min);
        sliderElement.allowedMin = sliderElement.min = minSlider;

        float maxSlider = convertToSliderFunc(max);
        sliderElement.allowedMax = sliderElement.max = maxSlider;
    }
}
