/*
 * Keeps a label showing the visibility distance in feet and in meters, so 100 gives "100.00 ft /
 * 30.48 m". It follows the stored setting and, when a slider is assigned, also the slider's live
 * value.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class VisibilityDistanceUpdater : MonoBehaviour
{
    public iGUIFloatHorizontalSlider slider;

    iGUILabel info;

    void Start()
    {
        info = GetComponent<iGUILabel>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += UpdateValue;
        UpdateValue(aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);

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
