/*
 * Takes a screenshot through ScreenshotMaker and, when a GUI rect of positive size is given,
 * refreshes that region of the texture with screen pixels read at end of frame before handing the
 * texture to the callback. Take starts the asynchronous read. The completion goes to
 * HandleScreenShotCreated, which runs BakeRect as a coroutine on the MarkerScreenshot singleton
 * and then invokes the callback. When requested, the camera area is switched to fullscreen only
 * around the pixel read.
 */
using aux;
using iGUI;
using System.Collections;
using UnityEngine;
using static SceneBuilder;

public class MarkerScreenshot : MonoBehaviour {
    public static MarkerScreenshot Instance => Singleton<MarkerScreenshot>.Instance;

    public static void Take(bool makeCameraFullscreen, System.Action<Texture2D> callback, Rect guiRect) {

        Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(makeCameraFullscreen, (Texture2D screenshot) => {
            HandleScreenShotCreated(screenshot, guiRect, makeCameraFullscreen, callback);
        });

    }

    static void HandleScreenShotCreated(Texture2D screenshot, Rect guiRect, bool makeCameraFullscreen, System.Action<Texture2D> callback) {
        System.Action finalAction = () => {
            if(callback != null) {
                callback.Invoke(screenshot);
            }
        };

        // A null screenshot or an empty rect skips baking, but the callback still runs with the
        // texture as received, which may be null.
        if(screenshot != null && guiRect.width > 0 && guiRect.height > 0) {
            Singleton<MarkerScreenshot>.Instance.StartCoroutine(BakeRect(screenshot, guiRect, makeCameraFullscreen, finalAction));
        } else {
            finalAction();
        }
    }

    public static Rect IntersectWithScreen(Rect rect) {
        var screenRect = new Rect(0, 0, Screen.width, Screen.height);
        return Intersect(rect, screenRect);
    }

    /// <summary>
    /// The result is clamped to the borders on every side. Example: rect (-10,-10,50,50) inside
    /// screen (0,0,100,100) becomes (0,0,40,40). With no overlap, width or height ends up zero or
    /// negative, which BakeRect checks for.
    /// </summary>
    public static Rect Intersect(Rect rect, Rect borders) {
        Rect res = new Rect(rect);
        res.max = new Vector2(Mathf.Min(rect.max.x, borders.max.x), Mathf.Min(rect.max.y, borders.max.y));
        res.min = new Vector2(Mathf.Max(rect.min.x, borders.min.x), Mathf.Max(rect.min.y, borders.min.y));
        return res;
    }

    public static IEnumerator BakeRect(Texture2D texture, Rect rect, bool makeCameraFullscreen, System.Action onFinish = null) {

        if(makeCameraFullscreen) {
            LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(true);
        }

        // ReadPixels needs the finished frame, so it runs after WaitForEndOfFrame; in forced VR
        // one more frame is waited.
        yield return new WaitForEndOfFrame();

        if(VRManager.VRForced) {
            yield return new WaitForEndOfFrame();
        }

        if(texture != null) {

            // The GUI rect is measured from the top and ReadPixels from the bottom. Example:
            // screen height 1080, y 100, height 200 gives y 780.
            rect.y = Screen.height - rect.y - rect.height;

            rect = IntersectWithScreen(rect);

            if(rect.width > 0 && rect.height > 0) {
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                // A rect the size of the texture is read straight into it at the origin. Any other
                // size is read into a temporary texture, pasted at the rect's position and then
                // destroyed.
                if(width == texture.width && height == texture.height) {
                    texture.ReadPixels(rect, 0, 0);
                    texture.Apply();
                } else {
                    var patchScreenshotTexture = TextureHelper.CreateEmpty("BakeRect", width, height, TextureFormat.RGB24, false, false, false);

                    patchScreenshotTexture.ReadPixels(rect, 0, 0);

                    texture.SetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height, patchScreenshotTexture.GetPixels());

                    texture.Apply();

                    TextureHelper.DestroyTexture(patchScreenshotTexture);
                }
            }
        } else {
            Debug.LogWarning("Texture was null");
        }

        // Fullscreen is turned off before onFinish, so the callback sees the normal camera layout.
        if(makeCameraFullscreen) {
            LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(false);
        }

        if(onFinish != null) {
            onFinish();
        }
    }
}
