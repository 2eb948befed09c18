/*
 * Takes a photo from a webcam and returns it as a Texture2D through a callback. On tablets the
 * photo is wrapped in a coroutine that first captures a scene screenshot and requests a memory
 * reserve from SceneBuilder. It then takes the photo, releases the reserve and finally clears the
 * screenshot; elsewhere the webcam is opened directly. photoTakingWithMemoryReserveInProgress lets
 * only one reserve-backed photo run at a time, and takingPhotoRoutine tracks the running
 * coroutine.
 */
using System;
using aux;
using UnityEngine;

public class PhotoTaker : MonoBehaviour
{
    const float WAIT_FOR_MEMORY_IN_SEC = 2;
    const float WAIT_FOR_SCREENSHOT_IN_SEC = 0.5f;
    const float WAIT_FOR_SCENE_TO_LOAD_IN_SEC = 0.7f;

    /// <summary>
    /// True while the using block in ReserveMemoryAndMakeScreenshot runs; while set, new requests
    /// fail at once.
    /// </summary>
    bool photoTakingWithMemoryReserveInProgress = false;

    /// <summary>
    /// Off by default, so DebugLog output is suppressed.
    /// </summary>
    bool logging = false;

    Coroutine takingPhotoRoutine;

    public void TakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        DebugLog("TakePhotoReserveMemory");
        // A request arriving during a reserve-backed photo gets (false, null) immediately instead
        // of queuing.
        if (photoTakingWithMemoryReserveInProgress)
        {
            DebugLog("photo routine is already running, return null");
            onFinish(false, null);
        }
        else
        {
            if (GlobalObservers.Is_Tablet.Value)
            {
                // A leftover routine here is already past its using block, so stopping it skips
                // its delayed ClearScreenShotTop.
                if (takingPhotoRoutine != null)
                {
                    StopCoroutine(takingPhotoRoutine);
                    takingPhotoRoutine = null;
                }
                takingPhotoRoutine = StartCoroutine(ReserveMemoryAndMakeScreenshot(onFinish, useCamera));
            }
            else
            {
                InnerTakePhoto((res, tex) => onFinish(res, tex), useCamera);
            }
        }
    }

    System.Collections.IEnumerator ReserveMemoryAndMakeScreenshot(Action<bool, Texture2D> onInnerFinish, bool useCamera)
    {
        bool result = false;
        Texture2D photo = null;
        // Clears the in-progress flag when the block exits, before the result is delivered.
        using (new ActionDisposer(() => photoTakingWithMemoryReserveInProgress = false))
        {
            photoTakingWithMemoryReserveInProgress = true;

            yield return MakeSceneScreenshot();
            // Asks RequestMB for 4096 with an empty callback; readiness is polled through the
            // holder below.
            var memReserve = SceneBuilder.MemReserve.RequestMB(4096, (m) => { });
            var photoProcess = new PhotoMemoryHolder(memReserve);
            yield return WaitForMemoryReserve(photoProcess);

            bool waitingForPhoto = true;
            // Turns the callback-based photo API into a flag the loop below polls once per frame.
            Action<bool, Texture2D> callback = (res, tex) =>
            {
                waitingForPhoto = false;
                result = res;
                photo = tex;
            };

            InnerTakePhoto(callback, useCamera);
            while (waitingForPhoto)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.2f);
            // The reserve is released 0.2 s after the photo arrives.
            photoProcess.Dispose();
        }

        yield return null;
        onInnerFinish(result, photo);
        // The screenshot stays on top another 0.7 s after the caller gets the photo, then is
        // removed.
        yield return new WaitForSeconds(WAIT_FOR_SCENE_TO_LOAD_IN_SEC);

        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.ClearScreenShotTop();
        }
        DebugLog("clear screenshot");
    }

    System.Collections.IEnumerator MakeSceneScreenshot()
    {
        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.MakeScreenshotTop(out bool screenshotAvailable);
            if (screenshotAvailable)
            {
                yield return null;
                // The 0.5 s wait counts from after the first frame: at 60 fps about 0.483 s
                // remain, roughly 29 more frames, ending early once the screenshot exists or
                // SceneBuilder is gone.
                float timeLeft = WAIT_FOR_SCREENSHOT_IN_SEC - Time.deltaTime;
                while (timeLeft >= 0)
                {
                    if (SceneBuilder.Instance == null || SceneBuilder.Instance.IsScreenShotExist())
                    {
                        break;
                    }
                    timeLeft -= Time.deltaTime;
                    yield return null;
                }
                if (SceneBuilder.Instance != null)
                {
                    if (SceneBuilder.Instance.IsScreenShotExist() == false)
                    {
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot still not ready", WAIT_FOR_SCREENSHOT_IN_SEC));
                    }
                    else
                    {
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot taken", WAIT_FOR_SCREENSHOT_IN_SEC - timeLeft));
                    }
                }
                else
                {
                    DebugLog("scene unloaded");
                }
            }
            else
            {
                DebugLog("screenshot not avaliable");
            }
        }
    }

    System.Collections.IEnumerator WaitForMemoryReserve(PhotoMemoryHolder photoProcess)
    {
        float timeLeft = WAIT_FOR_MEMORY_IN_SEC;
        // Polls readiness each frame for up to 2 s, then continues whether or not the reserve is
        // ready.
        while (timeLeft >= 0)
        {
            if (photoProcess.memReserve.Ready)
            {
                break;
            }
            timeLeft -= Time.deltaTime;
            yield return null;
        }
        if (photoProcess.memReserve.Ready == false)
        {
            DebugLog(string.Format("waited for {0:F} seconds, taking photo anyway", WAIT_FOR_MEMORY_IN_SEC));
        }
        else
        {
            DebugLog(string.Format("waited for {0:F} seconds, memory reserved", WAIT_FOR_MEMORY_IN_SEC - timeLeft));
        }
    }

    void DebugLog(string str)
    {
        if (logging)
        {
            UnityEngine.Debug.LogWarning(str);
        }
    }

    public class PhotoMemoryHolder : IDisposable
    {
        public SceneBuilder.MemReserve memReserve { get; private set; }
        public PhotoMemoryHolder(SceneBuilder.MemReserve memReserve)
        {
            this.memReserve = memReserve;
        }

        /// <summary>
        /// Nulls the reserve after disposing it, so repeated calls and the finalizer release it at
        /// most once.
        /// </summary>
        public void Dispose()
        {
            if (memReserve != null)
            {
                memReserve.Dispose();
                memReserve = null;
            }
        }

        ~PhotoMemoryHolder()
        {
            this.Dispose();
        }
    }

    void InnerTakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        UnityEngine.Debug.Log("TakePhoto");

        // Needs both a camera device and the caller's request; otherwise failure is reported
        // synchronously.
        if (PhotoTaker.HasCamera() && useCamera)
        {
            Singleton<WebCameraPhotoTaker>.Instance.Open(onFinish);
        }
        else
        {
            onFinish(false, null);
        }
    }

    public static bool HasCamera() => WebCamTexture.devices.Length > 0;
}
