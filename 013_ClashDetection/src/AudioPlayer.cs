/*
 * Plays clips through the AudioSource on the same GameObject, which is looked up again on every
 * call. If no AudioSource is attached, Clip reads null, Play logs a warning, and Stop and Pause do
 * nothing. Two serialized clips back the screenshot and new-message shortcuts.
 */
using UnityEngine;

/// <summary>
/// class plays playback sounds
/// </summary>
public class AudioPlayer : MonoBehaviour 
{
    [SerializeField]
    private AudioClip audioTakeScreenshot;

    [SerializeField]
    private AudioClip audioNewMessage;

    public AudioClip Clip
    {
        get
        {
            return GetComponent<AudioSource>() ? GetComponent<AudioSource>().clip : null;
        }
        set
        {
            // Assigning the clip that is already set, or assigning with no AudioSource, changes
            // nothing.
            if (GetComponent<AudioSource>() == null || GetComponent<AudioSource>().clip == value)
            {
                return;
            }
            GetComponent<AudioSource>().clip = value;
        }
    }

    public void Play(AudioClip clip)
    {
        if (clip != null && GetComponent<AudioSource>() != null)
        {
            Clip = clip;
            GetComponent<AudioSource>().Play();
        }
        else
        {
            // The same warning covers both a null clip and a missing AudioSource.
            Debug.LogWarning("something is wrong with the sound or player");
        }
    }

    public void Stop()
    {
        if (GetComponent<AudioSource>() == null)
            return;

        GetComponent<AudioSource>().Stop();
        // Stop also clears the clip, so the next Play must supply one.
        GetComponent<AudioSource>().clip = null;
    }

    public void Pause ()
    {
        if(GetComponent<AudioSource>() == null)
            return;

        GetComponent<AudioSource>().Pause();
    }

    public void PlayScreenShot()
    {
        Play(audioTakeScreenshot);
    }

    public void PlayNewMessage()
    {
        Play(audioNewMessage);
    }
}
