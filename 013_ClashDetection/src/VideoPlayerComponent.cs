/*
 * Plays a VideoClip into a RawImage through a render texture. Play sizes the image to the clip's
 * pixel size, creates the render texture on first use and restarts playback; a null clip stops the
 * player instead. Dispose stops playback and releases the texture, and player errors are logged.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using aux;

public class VideoPlayerComponent : MonoBehaviour
{

    /// <summary>
    /// Depth buffer bits requested for the render texture.
    /// </summary>
    private const int textureDepth = 24;

    [SerializeField] private RawImage screen = null;
    [SerializeField] private VideoPlayer player = null;

    /// <summary>
    /// Filled on first access of screenRT and reused after that.
    /// </summary>
    private RectTransform _screenRT = null;
    private RectTransform screenRT
    {
        get
        {
            if (_screenRT == null)
            {
                _screenRT = screen.transform as RectTransform;
            }
            return _screenRT;
        }
    }

    private VideoClip clip = null;
    private RenderTexture texture = null;

    private void Awake()
    {
        player.errorReceived += Player_errorReceived;
    }

    public void Play(VideoClip clip)
    {
        this.clip = clip;

        // Clears the clip and stops playback without touching the texture.
        if (clip == null)
        {
            player.clip = null;
            player.Stop();
            return;
        }

        // The texture is created only once, at the first clip's size, and later clips reuse it;
        // the image itself is resized for every clip.
        TryToInitTexture();
        ResizeRawImage();
        player.clip = clip;
        player.Prepare();
        // A clip that is already playing is stopped first, so Play starts the new clip.
        if (player.isPlaying)
        {
            player.Stop();
        }
        player.Play();
    }

    public void SetRotation(float angle)
    {
        screen.transform.rotation = Quaternion.Euler(0, 0, angle);
    }

    public void Stop()
    {
        player.Stop();
    }

    public void Dispose()
    {
        player.Stop();
        // After this, the next Play creates a new texture.
        ClearTexture();
    }

    private void TryToInitTexture()
    {
        if (texture == null)
        {
            texture = TextureHelper.GetRenderTexture("Video player", true, (int)clip.width, (int)clip.height, textureDepth);
            player.targetTexture = texture;
            screen.texture = texture;
        }
    }

    private void ClearTexture()
    {
        if (texture != null)
        {
            TextureHelper.ReleaseRenderTexture(texture);
            texture = null;
        }
    }

    private void ResizeRawImage()
    {
        if (clip != null)
        {
            screenRT.sizeDelta = new Vector2(clip.width, clip.height);
        }
    }

    private void Player_errorReceived(VideoPlayer source, string message)
    {
        Debug.LogError("Video player recieved error. " + message);
    }
}
