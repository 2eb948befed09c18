/*
 * Binds a 0 to 100 slider to a transparency setting reached through getter and setter delegates.
 * Slider changes are written back through SetValue, and setting changes reported through the
 * subscription reload the slider value and refresh its UI.
 */
using System;
using UnityEngine;

public class MarkupsTransparencySliderLogic
{
    public const float min = 0;
    public const float defaultVal = 50.0f;
    public const float max = 100.0f;
    
    private ui.FloatHorizontalSliderExtented slider;
    private iGUIActionSliderValueChanged2 updater;

    private Func<float> GetValue;
    private Action<float> SetValue;

    public MarkupsTransparencySliderLogic(Func<float> GetValue, Action<float> SetValue, Action<Action<float>> SubscribeOnChange)
    {
        this.GetValue = GetValue;
        this.SetValue = SetValue;
        
        // The subscription happens before any slider exists; reloads before SetSlider are skipped
        // by the null checks in ReloadValueSilent.
        SubscribeOnChange(Settings_TransparencyChanged);
    }

    public void SetSlider(ui.FloatHorizontalSliderExtented slider, iGUIActionSliderValueChanged2 updater)
    {
        this.slider = slider;
        this.updater = updater;
        
        slider.valueChangeCallback += HandleValueChangeCallback;

        slider.min = min;
        slider.max = max;
        ReloadValueSilent();
    }

    private void Settings_TransparencyChanged(float obj)
    {
        ReloadValueSilent();
    }

    private void ReloadValueSilent()
    {
        // Clamps the stored value to the slider range; for example, 130 becomes 100 and -5 becomes
        // 0.
        var value = Mathf.Clamp(GetValue(), min, max);
        if (slider != null && updater != null)
        {
            slider.value = value;

            updater.UpdateUI(slider);
        }
    }	
    
    private void HandleValueChangeCallback(iGUI.iGUIElement caller)
    {
        SetValue(slider.value);
    }
}
