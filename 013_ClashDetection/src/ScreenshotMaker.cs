/*
 * Captures what the attached camera shows into a Texture2D and builds project thumbnails from it.
 * A capture renders the camera once into a temporary screen-sized render texture and copies the
 * camera's on-screen rectangle while that texture is active. It then restores the camera and
 * render state. The async capture and the preview both wait for the end of the frame before
 * reading. The preview shrinks the capture to a JPEG and sends it to the loaded project.
 */
using System;
using System.Collections;
using System.IO;
using aux;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(Camera))]
public class ScreenshotMaker : MonoBehaviour
{
    public static ScreenshotMaker Instance => Singleton<ScreenshotMaker>.Instance;
    [SerializeField] public float quality = 75f;
    [SerializeField] public float previewQuality = 90f;

    [SerializeField] public int previewWidth = 128;
    private Camera targetCamera;


    protected void Awake()
    {
        targetCamera = GetComponent<Camera>();
    }

    public void ReadPixelsAsync(bool makeCameraFullscreen, Action<Texture2D> finishAction)
    {
        IEnumerator scoped = ReadPixels(makeCameraFullscreen, finishAction);
        StartCoroutine(scoped);
    }

    private IEnumerator ReadPixels(bool makeCameraFullscreen, Action<Texture2D> finishAction)
    {
        // With a null callback nothing is captured and fullscreen is never toggled.
        if (finishAction == null) yield break;
        
        if (makeCameraFullscreen)
        {
            LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(true);
        }
        // Fullscreen is switched on before the wait, so the camera rectangle read next reflects
        // the fullscreen layout. It is switched back right after the read.
        yield return new WaitForEndOfFrame();
        Texture2D result = ReadPixels();
        
        if (makeCameraFullscreen)
        {
            LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(false);
        }

        finishAction(result);
    }

    public bool RenderToTarget(RenderTexture renderTexture)
    {
        return RenderToTarget(targetCamera, renderTexture);
    }

    public Texture2D ReadPixels()
    {
        // The camera's rectangle on screen is taken before rendering and becomes the region copied
        // out of the full-screen-sized render texture.
        RectInt cameraRect = LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_TopY0();


        RenderTexture renderTexture = TextureHelper.GetRenderTexture("ScreenshotMaker RT", true,  UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight);
        Debug.Log(string.Format("read Pixels rendertexture: {0}x{1}", renderTexture.width, renderTexture.height));
        Texture2D result = null;
        // The copy has to run inside the callback, because only there is the temporary texture the
        // active render target; afterwards the previous target is restored.
        var rendered = RenderToTarget(targetCamera, renderTexture, () =>
        {
            result = ReadPixelsFromRect(cameraRect);
        });
        TextureHelper.ReleaseRenderTexture(renderTexture);

        // A texture made before a failed render is destroyed, so callers get null on failure.
        if (!rendered && result != null)
        {
            GameObject.Destroy(result);
            result = null;
        }
        if (result)
        {
            Debug.Log(string.Format("Read pixels result texture: {0}x{1}", result.width, result.height));
        }
        else Debug.Log("Read pixels result: NULL");

        return result;
    }

    private Texture2D ReadPixelsFromRect(RectInt rect)
    {
        Debug.Log(String.Format("read Pixels {0}", rect));
        Texture2D texture = TextureHelper.CreateEmpty("ReadPixels", rect.width, rect.height);
        texture.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);

        texture.filterMode = FilterMode.Point;
        texture.Apply(false, false);

        return texture;
    }

    public static bool RenderToTarget(
        Camera targetCamera, 
        RenderTexture renderTexture,
        Action toReadPixels = null)
    {
        if (renderTexture == null) return false;

        var toneCorrection = targetCamera.GetComponent<ToneMapping>();
        if (toneCorrection != null) toneCorrection.AdaptationAnable = false;

        var widget = Singleton<Widget3DXYZ>.Instance;
        
        // The enabled state, the active render texture and the camera target are saved here and
        // put back in finally, even when rendering throws.
        bool cameraWasEnabled = targetCamera.enabled;
        
        var savedCameraActiveRenderTexture = RenderTexture.active;
        var savedCameraTargetTexture = targetCamera.targetTexture;
        try
        {
            RenderTexture.active = renderTexture;
            targetCamera.targetTexture = renderTexture;
            targetCamera.enabled = false;
            targetCamera.Render();
            
            widget?.TryRenderToTexture(renderTexture);

            toReadPixels?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            DebugConsole.LogError("RenderToTarget exception: {0}", e);
            return false;
        }
        finally
        {
            targetCamera.targetTexture = savedCameraTargetTexture;
            RenderTexture.active = savedCameraActiveRenderTexture;

            widget?.ClearCameraTargetTexture();
            
            targetCamera.enabled = cameraWasEnabled;

            targetCamera.ResetAspect();
        }
    }

    public void UpdatePreview()
    {
        if (LoadedProject.Instance == null)
        {
            return;
        }

        StartCoroutine(MakeProjectPreview());
    }

    IEnumerator MakeProjectPreview()
    {
        // Home viewpoint marker mode is switched on for the capture and switched off again on both
        // the failure path and the success path.
        Markers2.Instance.ToogleMarkersForHomeViewpointScreenShot(true);

        yield return new WaitForEndOfFrame();
        Texture2D screenshot = ReadPixels();
        if (screenshot == null)
        {
            Markers2.Instance.ToogleMarkersForHomeViewpointScreenShot(false);
            yield break;
        }

        // The height keeps the capture's aspect using integer math: a 1920x1080 capture with width
        // 128 gives 128 * 1080 / 1920 = 72.
        Texture2D preview = TextureOperations.Resize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);

        yield return new WaitForEndOfFrame();
        TextureHelper.DestroyTexture(screenshot);

        MemoryStream ms = new MemoryStream(preview.EncodeToJPG());
        TextureHelper.DestroyTexture(preview);

        // Checked again because the coroutine spans several frames after the first check.
        var project = LoadedProject.Instance;
        if (project != null)
        {
            project.Prj4_UpdateTrumb(ms, "image/jpeg", true);
        }
        Markers2.Instance.ToogleMarkersForHomeViewpointScreenShot(false);
    }

    public void ThumbSizes(out int width, out int height)
    {
        // Landscape screens fix the width at 256 and portrait screens fix the height at 256; the
        // other side follows the camera aspect, so aspect 16/9 gives 256x144 and 9/16 gives
        // 144x256.
        var ur = UnityHelpers.NativeScreenWidth > UnityHelpers.NativeScreenHeight;
        if (ur)
        {
            width = 256;
            height = (int)(width / targetCamera.aspect);
        }
        else
        {
            height = 256;
            width = (int)(targetCamera.aspect * height);
        }
    }
}
