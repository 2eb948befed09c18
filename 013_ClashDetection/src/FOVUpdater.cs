/*
 * Mirrors the stored field of view in a label as a whole number, so 60.4 shows "60", and refreshes
 * on each FOV change event.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class FOVUpdater : MonoBehaviour
{
    iGUILabel info;

    void Start()
    {
        info = GetComponent<iGUILabel>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += UpdateValue;
        UpdateValue(aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV);
    }

    void UpdateValue(float value)
    {
        info.label.text = string.Format("{0:##0}", value);
    }
}
