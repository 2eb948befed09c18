/*
 * Syncs the slider with the stored keyboard sensitivity. Change events move the slider, and the
 * slider value is saved only when a drag ends. The slider keeps whatever bounds it was configured
 * with.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragKeyboardSensitivitySlider : MonoBehaviour
{
    iGUIFloatHorizontalSlider slider;

    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        SettingsService.Instance.CurrentSettings.KeyboardSensitivityChanged += delegate (float value)
        {
            slider.setValue(value);
        };
        slider.setValue(SettingsService.Instance.CurrentSettings.KeyboardSensitivity);

        slider.dragEndCallback += delegate (iGUIElement caller)
        {
            SettingsService.Instance.CurrentSettings.KeyboardSensitivity = slider.value;
        };
    }
}
