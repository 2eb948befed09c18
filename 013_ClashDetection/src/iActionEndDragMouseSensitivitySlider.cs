/*
 * Syncs the slider with the stored mouse sensitivity. Change events move the slider, and the
 * slider value is saved only when a drag ends. The slider keeps its configured bounds.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragMouseSensitivitySlider : MonoBehaviour
{
    iGUIFloatHorizontalSlider slider;

    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        SettingsService.Instance.CurrentSettings.MouseSensitivityChanged += delegate (float value)
        {
            slider.setValue(value);
        };
        slider.setValue(SettingsService.Instance.CurrentSettings.MouseSensitivity);

        slider.dragEndCallback += delegate (iGUIElement caller)
        {
            SettingsService.Instance.CurrentSettings.MouseSensitivity = slider.value;
        };
    }
}
