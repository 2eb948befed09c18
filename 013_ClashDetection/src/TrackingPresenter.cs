/*
 * Acts as a small state machine driven by two flags: the view events hooked up in ConnectRecorder
 * and ConnectPlayer set isRecording or isPlaying, and Update advances whichever is set each frame.
 * The Model setter disposes the model it replaces, so starting a recording ends the life of the
 * model that was there before. Stopping a recording hands the recorded model to the MakePreview
 * coroutine, and the coroutine's callback Save stores it in the project; IsSaving covers the span
 * from StopRecording to the end of Save.
 */
using System;
using System.IO;
using System.Text;
using aux;
using UnityEngine;

/// <summary>
/// Records and plays video tracks. While a recorder is connected, its record button starts a new
/// model that gets a camera frame every framerate seconds; stop makes a preview and adds the track
/// to the loaded project. While a player is connected, play moves the 3D camera along the model's
/// frames from the playback time to the end.
/// </summary>
public class TrackingPresenter : MonoBehaviour
{
    /// Seconds between two recorded frames.
    public double framerate = 0.04;

    TrackingModel model;
    ITrackingViewRecorder recorder;
    TrackingViewPlayer player;
    bool isRecording, isPlaying;
    /// <summary>
    /// recordTime adds up real seconds since recording started; playbackTime is the position on the
    /// model's own timeline.
    /// </summary>
    double recordTime, playbackTime;

    public bool IsSaving { get; private set; }

    /// <summary>
    /// Assigning the current model again does nothing, so it is not disposed by mistake; any other
    /// assignment disposes the old model's preview.
    /// </summary>
    public TrackingModel Model
    {
        get => model;
        set
        {
            if (model == value)
                return;
            model?.Dispose();
            model = value;
        }
    }

    /// <summary>
    /// Disconnecting first also unhooks a view connected again, so its events are never subscribed
    /// twice.
    /// </summary>
    public void ConnectRecorder(ITrackingViewRecorder view)
    {
        DisconnectRecorder();
        recorder = view;
        recorder.OnRecord += StartRecording;
        recorder.OnStop += StopRecording;
    }

    public void DisconnectRecorder()
    {
        if (recorder == null)
            return;
        recorder.OnRecord -= StartRecording;
        recorder.OnStop -= StopRecording;
        recorder = null;
    }

    /// <summary>
    /// Connecting the already connected view returns early; a new view starts from time 0.
    /// </summary>
    public void ConnectPlayer(TrackingViewPlayer view)
    {
        if (player == view)
            return;
        DisconnectPlayer();
        player = view;
        player.OnPlay += StartPlaying;
        player.OnPause += StopPlaying;
        player.OnStop += StopPlaying;
        player.OnClose += StopPlaying;
        player.OnRewind += Rewind;
        playbackTime = 0;
    }

    public void DisconnectPlayer()
    {
        if (player == null)
            return;
        // Playback stops before the events are unhooked, so no view stays attached to a running
        // playback.
        StopPlaying();
        player.OnPlay -= StartPlaying;
        player.OnPause -= StopPlaying;
        player.OnStop -= StopPlaying;
        player.OnClose -= StopPlaying;
        player.OnRewind -= Rewind;
        player = null;
    }

    void StartRecording()
    {
        // The new model is named by the local time and replaces, and so disposes, the previous
        // model; its first frame is taken at once at time 0.
        Model = new TrackingModelImplementation(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        recordTime = 0;
        isRecording = true;
        model.AddFrame(framerate);
    }

    void StopRecording()
    {
        if (!isRecording)
            return;
        isRecording = false;
        // The local reference keeps Save working on this recording even if Model changes while the
        // preview is being made. A recording with no frames saves nothing and never sets IsSaving.
        var recorded = model;
        if (recorded == null || recorded.FramesCount == 0)
            return;
        IsSaving = true;
        recorder?.RefreshUI();
        StartCoroutine(recorded.MakePreview(ok => Save(recorded, ok)));
    }

    /// <summary>
    /// Returning early on a missing project or a failed preview still runs the finally block, so
    /// IsSaving is always cleared.
    /// </summary>
    void Save(TrackingModel recorded, bool previewMade)
    {
        try
        {
            var project = LoadedProject.Instance;
            if (project == null || !previewMade)
                return;
            using (var track = new MemoryStream(Encoding.UTF8.GetBytes(recorded.GetFramesAsJSON(recorded.SoundFileName))))
            using (var preview = new MemoryStream(recorded.Preview.ToArray()))
            {
                if (!project.Prj4_AddTrack(recorded.Name, track, preview, null))
                    Debug.LogWarning("Can't add video track " + recorded.Name);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        finally
        {
            IsSaving = false;
            recorder?.RefreshUI();
        }
    }

    void StartPlaying()
    {
        if (model == null || !model.isLoaded)
            return;
        // Playing again from the end starts over.
        if (playbackTime >= model.Timer)
            playbackTime = 0;
        isPlaying = true;
    }

    void StopPlaying()
    {
        isPlaying = false;
    }

    /// <summary>
    /// Only negative times are clamped; a time past the end shows the last frame. The frame is
    /// shown even when playback is stopped.
    /// </summary>
    void Rewind(float time)
    {
        playbackTime = Mathf.Max(0, time);
        ShowFrame();
    }

    /// <summary>
    /// A frame FOV of zero or less leaves the camera's field of view as it is. RemainTime is kept
    /// at zero or above.
    /// </summary>
    void ShowFrame()
    {
        if (model == null || !model.isLoaded)
            return;
        var frame = model.CalculateFrame(playbackTime);
        if (frame == null)
            return;
        var camera = Singleton<AdvancedCamera>.Instance.controlledCamera;
        if (frame.FOV > 0 && camera != null)
            camera.fieldOfView = frame.FOV;
        UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up, false);
        if (player != null)
        {
            player.PlaybackTime = playbackTime;
            player.RemainTime = Math.Max(0, model.Timer - playbackTime);
        }
    }

    void Update()
    {
        if (isRecording && model != null)
        {
            recordTime += Time.deltaTime;
            // Adds as many frames as the elapsed time calls for. With framerate 0.04, the last
            // frame at 0.08 and recordTime 0.17, it adds frames at 0.12 and 0.16 and stops,
            // because 0.20 is still ahead.
            while (model.Timer + framerate <= recordTime)
            {
                int count = model.FramesCount;
                model.AddFrame(framerate);
                // No camera to take a frame from: nothing more is recorded this update.
                if (model.FramesCount == count)
                    break;
            }
            if (recorder != null)
                recorder.RecordTime = recordTime;
        }

        if (isPlaying && model != null)
        {
            // Playback follows real time and is clamped to the last frame's time, so the end is
            // always shown before the player is told that playing finished.
            playbackTime = Math.Min(playbackTime + Time.deltaTime, model.Timer);
            ShowFrame();
            if (playbackTime >= model.Timer)
            {
                isPlaying = false;
                if (player != null)
                {
                    player.Play = false;
                    player.OnPlayFinished();
                }
            }
        }
    }
}
