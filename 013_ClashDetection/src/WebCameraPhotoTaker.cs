// New in the build: written from its callers (PhotoTaker, which opens it when a camera is there, the issue
// markup editor's gesture blockers, which block its container, and MarkupEditor's photo logs).
using System;
using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// The web camera screen: shows the camera's live picture; Take hands a copy of the current frame to the
/// caller, Cancel hands it nothing. The camera runs only while the screen is open.
/// </summary>
public class WebCameraPhotoTaker : MonoBehaviour
{
    public static bool logsEnabled = false;

    [SerializeField] public iGUIContainer container;
    [SerializeField] iGUIImage preview;
    [SerializeField] iGUIButton takeButton;
    [SerializeField] iGUIButton cancelButton;

    WebCamTexture webCamera;
    Action<bool, Texture2D> onFinish;

    void Awake()
    {
        takeButton.clickCallback += HandleTakeClick;
        cancelButton.clickCallback += HandleCancelClick;
    }

    public void Open(Action<bool, Texture2D> onFinish)
    {
        this.onFinish = onFinish;
        if (webCamera == null)
            webCamera = new WebCamTexture();
        preview.image = webCamera;
        webCamera.Play();
        container.setEnabled(true);
        if (logsEnabled)
            Debug.LogWarning("WebCameraPhotoTaker.Open playing " + webCamera.isPlaying);
    }

    void HandleTakeClick(iGUIElement caller)
    {
        // A camera that gave no frame yet takes no photo.
        if (webCamera.width == 0 || webCamera.height == 0)
        {
            Finish(false, null);
            return;
        }
        var photo = TextureHelper.CreateEmpty("web camera photo", webCamera.width, webCamera.height);
        photo.SetPixels32(webCamera.GetPixels32());
        photo.Apply();
        Finish(true, photo);
    }

    void HandleCancelClick(iGUIElement caller)
    {
        Finish(false, null);
    }

    void Finish(bool result, Texture2D photo)
    {
        webCamera.Stop();
        preview.image = null;
        container.setEnabled(false);
        var callback = onFinish;
        onFinish = null;
        callback?.Invoke(result, photo);
    }
}
