using aux;
using ui.common;
using UnityEngine;

/// <summary>
/// The microphone mark of the recording panel: shown while sound is recorded with the track (the
/// sound setting), and passive (shown, not clickable) while a track is being recorded.
/// </summary>
public class MicrophoneController : MonoBehaviour
{
    [SerializeField]
    private Area microphoneMark;

    public void Activate()
    {
        microphoneMark.setEnabled(Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable);
    }

    public void SetPassive(bool passive)
    {
        microphoneMark.Passive = passive;
    }
}
