/*
 * Syncs the slider with the stored zoom sensitivity as an iGUI action. Change events move the
 * slider, and act saves the slider value whenever the element triggers the action.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragZoomSensivitySlider : iGUIAction
{
    private iGUIFloatHorizontalSlider slider;

    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += delegate (float value)
        {
            slider.setValue(value);
        };
        slider.setValue(aux.Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity);
    }

    public override void act(iGUIElement caller)
    {
        aux.Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity = slider.value;
    }
}
