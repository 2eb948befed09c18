/*
 * Syncs the slider with the stored field of view, limited to 20 through 90. FOV change events move
 * the slider, and the value is saved only when a drag ends, not on every step.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragFOVSlider : MonoBehaviour
{
    iGUIFloatHorizontalSlider slider;

    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        slider.min = slider.allowedMin = 20f;
        slider.max = slider.allowedMax = 90f;
        SettingsService.Instance.CurrentSettings.FOVChanged += delegate (float value)
        {
            slider.setValue(value);
        };
        slider.setValue(SettingsService.Instance.CurrentSettings.FOV);

        slider.dragEndCallback += delegate (iGUIElement caller)
        {
            SettingsService.Instance.CurrentSettings.FOV = slider.value;
        };
    }
}
