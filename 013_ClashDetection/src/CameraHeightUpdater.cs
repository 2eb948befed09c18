/*
 * Keeps a label showing the camera height in feet and in meters, so 10 gives "10.00 ft / 3.05 m".
 * It follows the stored setting and, when a slider is assigned, also the slider's live value
 * before that value is saved.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class CameraHeightUpdater : MonoBehaviour
{
    public iGUIFloatHorizontalSlider slider;

    iGUILabel info;

    void Start()
    {
        info = GetComponent<iGUILabel>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += UpdateValue;
        UpdateValue(aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

        if (slider != null)
        {
            slider.valueChangeCallback += delegate (iGUIElement element)
            {
                UpdateValue(slider.value);
            };
        }
    }

    void UpdateValue(float value)
    {
        info.label.text = string.Format("{0:0.00} ft / {1:0.00} m", value, value / 3.28084f);
    }
}
