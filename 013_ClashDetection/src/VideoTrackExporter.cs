/*
 * Exports recorded tracking models to video files one at a time. AddMovie2Export pushes a track
 * onto a stack, so the most recently added track exports first, and it opens a session when the
 * exporter is IDLE. Each LateUpdate pops the next track whenever no export is running and starts
 * the Export coroutine. LateUpdate ends the session through Stop once the stack is empty and the
 * last export has finished. Export creates an AVIMaker, and ExportTask replays the model's camera
 * frames. ExportTask renders each frame offscreen through FrameCapturer and feeds the bytes to the
 * encoder. exportCount and errorCount build up over a session and are reported by
 * OnEndExportMovie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using static settings.Paramerters;
using UnityEngine;

/// <summary>
/// class which takes screenshots per frame and creates a video from them.
/// </summary>
public class VideoTrackExporter : MonoBehaviour
{
    public static VideoTrackExporter Instance => Singleton<VideoTrackExporter>.Instance;
    #region Parameters

    public State state;

    public event Action OnStartExportMovie = () => { };
    /// <summary>
    /// The arguments are a success flag, the number of tracks processed and the number that had
    /// errors.
    /// </summary>
    public event Action<bool, int, int> OnEndExportMovie = (success, finishedCount, failedCount) => { };
    public event Action<TrackingModel, float> OnExportProgressChange = (model, progressUpdate) => { };

    public void AddMovie2Export(string exportPath, TrackingModel model)
    {
        UnityEngine.Debug.Log("added to export: " + model.Name + " State " + state);

        // A track added while another exports simply waits on the stack.
        tracksExport.Push(new TrackToExport(exportPath, model));

        // Only an IDLE exporter opens a new session here; otherwise LateUpdate picks the track up.
        if (state == State.IDLE)
        {
            OnStart();
        }
    }

    private readonly Stack<TrackToExport> tracksExport = new Stack<TrackToExport>();

    private int aviWidth = 320;
    private int aviHeight = 240;

    /// <summary>
    /// This is the time step between captured frames along model.Timer, so 0.04 gives 25 captures
    /// per unit; Awake replaces it with the presenter's value.
    /// </summary>
    private double framerate = 0.04;

    /// <summary>
    /// The camera is forced to 16:9 during export, independent of the pixel size; for example
    /// 854x480 is about 1.779.
    /// </summary>
    private const float aviAspect = 16f/9;

    #endregion

    #region Methods

    private void Awake()
	{
        state = State.IDLE;
        // The pixel size follows the video resolution setting; it is read when each export creates
        // its encoder and its capturer.
        Singleton<SettingsService>.Instance.CurrentSettings.VideoResulutionChanged += ChangeResolution;
	    ChangeResolution(Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution);
        framerate = Singleton<TrackingPresenter>.Instance.framerate;

    }

    private void LateUpdate()
	{
	    if (state == State.IDLE)
	    {
	        return;
	    }

	    // From Start or Waiting with queued tracks, a new export begins. Export sets state to
	    // Exporting before its first yield, so the next frame does not pop a second track.
	    if (state != State.Exporting && tracksExport.Count > 0)
	    {
            StartCoroutine(Export(tracksExport.Pop()));
	    }
	    else if (tracksExport.Count == 0 && state == State.Waiting)
	    {
	        Stop();
	    }
    }

    public void StartExport()
    {
        OnStart();
    }

    private void OnStart()
    {
        // Repeat calls in Start are ignored. From Exporting or Waiting, the counters reset and the
        // start event fires again.
        if (state == State.Start)
        {
            return;
        }

        UnityEngine.Debug.Log("Start Exporting");
        state = State.Start;
        exportCount = 0;
        errorCount = 0;

        OnStartExportMovie.Invoke();
    }

    public void StopExport()
    {
        Stop();
    }

    private void Stop()
    {
        UnityEngine.Debug.Log("Stop Exporting");

        state = State.IDLE;
        var success = errorCount > 0;
        OnEndExportMovie.Invoke(success, exportCount, errorCount);

        if (aviMaker != null)
        {
            aviMaker.CloseAvi();
            aviMaker = null;
        }
        if (UnityHelpers.Camera3d != null)
        {
            UnityHelpers.Camera3d.ResetAspect();
        }

        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.IsAviMode = false;
        }

        // currentExportingTrack is set only while an export runs, so stopping mid-export deletes
        // that track's partly written file.
        if (currentExportingTrack != null)
        {
            if (System.IO.File.Exists(currentExportingTrack.PathExport))
            {
                System.IO.File.Delete(currentExportingTrack.PathExport);
            }
            currentExportingTrack = null;
        }
    }

    private TrackToExport currentExportingTrack;

    private bool exporting;

    private bool needExport;
    AVIMaker aviMaker;

    private int exportCount;
    private int errorCount;

    private class TrackToExport
    {
        public string PathExport
        {
            get; private set;
        }

        public TrackingModel Model
        {
            get; private set;
        }

        public TrackToExport(string path, TrackingModel model)
        {
            PathExport = path;
            Model = model;
        }
    }

    private IEnumerator Export(TrackToExport trackToExport)
    {
        currentExportingTrack = trackToExport;
        state = State.Exporting;
        TurnOffSound(trackToExport.Model);

        aviMaker = null;

        bool initiated = false;

        try
        {
            string pathExport = trackToExport.PathExport;
            TrackingModel model = trackToExport.Model;
            // The bit rate is width*height*8; for example 1280x720 gives 7372800.
            aviMaker = new AVIMaker(aviWidth, aviHeight, (aviWidth * aviHeight * 8), pathExport, model.SoundFilePath);
            initiated = aviMaker.Init();
        }
        catch (Exception ex)
        {
            Debug.LogError("Avi was not able to create: " + ex);
        }

        // A failed init counts as an error and moves to Waiting so LateUpdate continues with the
        // next track; exportCount is still incremented below, so it counts every processed track.
        if (!initiated)
        {
            errorCount++;
            state = State.Waiting;
            currentExportingTrack = null;
            yield return null;
        }
        else
        {
            yield return StartCoroutine(ExportTask(trackToExport.Model));

            // If Stop set the state to IDLE during the task, it stays IDLE instead of returning to
            // Waiting.
            if (state == State.Exporting)
            {
                state = State.Waiting;
            }
            currentExportingTrack = null;
        }

        // The encoder is closed after every track, which also deletes the track's sound file.
        if (aviMaker != null)
        {
            aviMaker.CloseAvi();
            aviMaker = null;
        }

        exportCount++;
    }

    private IEnumerator ExportTask(TrackingModel model)
    {
        if (aviMaker == null)
        {
            yield break;
        }

        // The camera check, AVI mode and aspect change wait for the end of a frame, and capturing
        // starts only after one more frame end.
        yield return new WaitForEndOfFrame();

        // Without a camera the task ends quietly, with no error counted.
        if (UnityHelpers.Camera3d == null)
        {
            yield break;
        }

        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.IsAviMode = true;
        }
        UnityHelpers.Camera3d.aspect = aviAspect;

        yield return new WaitForEndOfFrame();

        var errorInExporing = false;

        using (var frameCapturer = new FrameCapturer(aviWidth, aviHeight))
        {
            // The timer runs from 0 through model.Timer inclusive, so a track with Timer 2 at step
            // 0.04 yields up to 51 frames.
            for (double timer = 0; timer <= model.Timer; timer += framerate)
            {
                if (state != State.Exporting)
                {
                    break;
                }

                // A frame that fails to calculate is skipped and flagged, but progress is still
                // reported for it.
                Frame currentFrame = null;
                try
                {
                    currentFrame = model.CalculateFrame(timer);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogErrorFormat("Error while exporting video: {0}", ex);
                    errorInExporing = true;
                }

                if (currentFrame != null)
                {
                    // The field of view is applied only when the frame carries a positive value.
                    if (Singleton<AdvancedCamera>.Instance.controlledCamera != null && currentFrame.FOV > 0)
                    {
                        Singleton<AdvancedCamera>.Instance.controlledCamera.fieldOfView = currentFrame.FOV;
                    }

                    UnityHelpers.SetCameraTransformation(currentFrame.CamPos, currentFrame.Forward, currentFrame.Up, false);

                    // Each frame waits until SceneBuilder reports the AVI frame ready or the
                    // export stops; without a SceneBuilder there is no wait.
                    while (SceneBuilder.Instance != null && (!SceneBuilder.Instance.IsAviModeFrameReady && state == State.Exporting))
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    if (state != State.Exporting)
                    {
                        break;
                    }

                    try
                    {
                        // Capture returns null when the camera is gone; AddFrame then throws on
                        // the null array, and the catch below records it as an error.
                        var outputBytes = frameCapturer.Capture();

                        var success = aviMaker.AddFrame(outputBytes);
                        if (!success)
                        {
                            UnityEngine.Debug.LogErrorFormat("Unable to add a frame ({0}) into the movie file", timer);
                        }
                        errorInExporing |= !success;
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogErrorFormat("Error while exporting video: {0}", ex);
                        errorInExporing = true;
                    }
                }

                // Progress is timer/model.Timer; for example 1.0 of 4.0 reports 0.25.
                OnExportProgressChange.Invoke(model, (float)(timer / model.Timer));

                // One step per rendered frame, so each capture gets its own frame.
                yield return null;
            }
        }

        if (errorInExporing)
        {
            errorCount++;
        }

        if (UnityHelpers.Camera3d != null)
        {
            UnityHelpers.Camera3d.ResetAspect();
        }

        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.IsAviMode = false;
        }
    }

    /// <summary>
    /// Packs Unity colors into 3-byte blue, green, red pixels and walks rows from the last index
    /// down. For a 2x2 image, the output order is source pixels 2, 3, 0, 1. Channel values in 0..1
    /// are scaled by 255 and truncated, so 0.5 becomes 127.
    /// </summary>
    private static byte[] EncodeColor(UnityEngine.Color[] colors, int width, int height)
    {
        var result = new byte[width * height * 3];

        var index = 0;
        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = 0; x < width; x++)
            {
                UnityEngine.Color pixel = colors[y * width + x];
                result[index] = (byte)(255 * pixel.b);
                result[index + 1] = (byte)(255 * pixel.g);
                result[index + 2] = (byte)(255 * pixel.r);
                index += 3;
            }
        }

        return result;
    }

    private void TurnOffSound(TrackingModel model)
    {
        // Stops this object's AudioSource and rewinds it to the start before each export.
        if (GetComponent<AudioSource>() != null)
        {
            if (GetComponent<AudioSource>().isPlaying)
                GetComponent<AudioSource>().Stop();

            GetComponent<AudioSource>().time = 0;
        }
    }

    private void ChangeResolution(VideoResolutionEnum value)
    {
        UnityEngine.Debug.LogFormat("VideoTrackExporter - change resolution: {0}", value);

        // Each preset sets a 16:9 size, and any other value falls back to 640x360.
        switch (value)
        {
            case VideoResolutionEnum.P480:
                aviHeight = 480;
                aviWidth = 854;
                break;
            case VideoResolutionEnum.P540:
                aviHeight = 540;
                aviWidth = 960;
                break;
            case VideoResolutionEnum.P720:
                aviHeight = 720;
                aviWidth = 1280;
                break;
            case VideoResolutionEnum.P1080:
                aviHeight = 1080;
                aviWidth = 1920;
                break;
            default:
                aviHeight = 360;
                aviWidth = 640;
                break;
        }
    }

    /// <summary>
    /// Saves the active render texture and the camera target on creation, renders the camera into
    /// its own offscreen texture on each Capture, and restores and releases everything on Dispose.
    /// ExportTask wraps it in a using block so the restore runs even when the loop breaks. The
    /// constructor reads Camera3d, which ExportTask checks for null beforehand.
    /// </summary>
    private sealed class FrameCapturer : IDisposable
    {
        readonly RenderTexture backupActiveRenderTexture;
        readonly RenderTexture backupCameraTargetTexture;
        readonly RenderTexture activeRenderTexture;
        Texture2D activeTexture;
        readonly int width;
        readonly int height;
        readonly Rect rect;

        public FrameCapturer(int width, int height)
        {
            this.width = width;
            this.height = height;
            rect = new Rect(0f, 0f, width, height);

            backupActiveRenderTexture = RenderTexture.active;
            backupCameraTargetTexture = UnityHelpers.Camera3d.targetTexture;
            activeRenderTexture = TextureHelper.GetRenderTexture("VideoTrackExporter activeRender", true, width, height);
            activeTexture = TextureHelper.CreateEmpty("VideoTrackExporter active", width, height, TextureFormat.RGB24, false, false, false);
        }

        public byte[] Capture()
        {
            if (UnityHelpers.Camera3d == null)
            {
                return null;
            }

            RenderTexture.active = activeRenderTexture;
            UnityHelpers.Camera3d.targetTexture = activeRenderTexture;
            UnityHelpers.Camera3d.Render();
            // ReadPixels reads from RenderTexture.active, which is why that is set before
            // rendering.
            activeTexture.ReadPixels(rect, 0, 0, false);
            activeTexture.Apply();

            return EncodeColor(activeTexture.GetPixels(), width, height);
        }

        public void Dispose()
        {
            if (UnityHelpers.Camera3d != null)
            {
                UnityHelpers.Camera3d.targetTexture = backupCameraTargetTexture;
            }
            RenderTexture.active = backupActiveRenderTexture;
            TextureHelper.ReleaseRenderTexture(activeRenderTexture);
            TextureHelper.DestroyTextureImmediate(activeTexture, true);
        }
    }

    /// <summary>
    /// Start means a session is open with no export running yet; Waiting means a track finished and
    /// the next can be popped or the session stopped.
    /// </summary>
    public enum State
    {
        IDLE,
        Exporting,
        Start,
        Waiting,
    }

    #endregion
}
