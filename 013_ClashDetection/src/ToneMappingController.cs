/*
 * Enables or disables a given effect component according to the tone-mapping setting, and stops
 * listening to that setting when destroyed.
 */
using System;
using aux;
using settings;

public class ToneMappingController : UnityEngine.MonoBehaviour
{
    [NonSerialized] UnityEngine.MonoBehaviour effect;
    public void Init(UnityEngine.MonoBehaviour effect)
    {
        this.effect = effect;
        aux.TypeHelper.SetHandlerAndRefresh(Singleton<SettingsService>.Instance.CurrentSettings.IsToneMappingActivated, Refresh);
    }

    private void Refresh(bool value)
    {
        // The null check also covers an effect that Unity has already destroyed.
        if(effect != null && effect.transform != null)
            effect.enabled = value;
    }

    private void OnDestroy()
    {
        var settings = Singleton<SettingsService>.Instance.CurrentSettings;
        // Unsubscribing keeps the setting from calling Refresh on a destroyed controller.
        if (settings != null)
            settings.IsToneMappingActivated.OnChanged -= Refresh;
    }
}
