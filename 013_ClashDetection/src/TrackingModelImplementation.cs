/*
 * Keeps a video track's frames in one time-ordered list that is filled in one of two ways: Load
 * parses a track's JSON (reached through SetFrames, which reads the project body at once, or
 * SetFramesAcync, which waits for the content request), and AddFrame appends the 3D camera's pose
 * while recording. GetFramesAsJSON writes the list back in the same shape that Load reads.
 * Playback asks for a frame by time: GetFrameNumber does a binary search, and CalculateFrame
 * blends the two frames around the time. isLoaded is true only once the list holds a frame.
 * MakePreview and Dispose own the preview PNG stream and its texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LitJson;
using UnityEngine;
using ralveto;

/// <summary>
/// A video track's camera frames. A track's file is JSON: "cameraStream", the frames in time order
/// (FrameJson's fields, timer in seconds), and "sound", the file name of its sound, if any. A model
/// made for recording starts empty and gets a frame per AddFrame from the 3D camera.
/// </summary>
public class TrackingModelImplementation : TrackingModel
{
    /// <summary>
    /// GetFrameNumber's binary search needs Timer to rise along this list; Load keeps the file's
    /// order, and AddFrame always appends at a later time when framerate is positive.
    /// </summary>
    readonly List<Frame> frames = new List<Frame>();

    public TrackingModelImplementation(Project.Track track)
    {
        ProjectPresentTrack = track;
        // The name is the last element of the track's path, so a path of ["Tracks", "Walk"] gives
        // "Walk"; a null track or a missing or empty path gives an empty name.
        Name = track != null && track.path != null && track.path.Count > 0 ? track.path[track.path.Count - 1] : string.Empty;
    }

    public TrackingModelImplementation(string name)
    {
        Name = name;
    }

    public Project.Track ProjectPresentTrack { get; private set; }

    public MemoryStream Preview { get; private set; }

    public Texture2D PreviewAsTexture { get; private set; }

    public string Name { get; private set; }

    public string SoundFileName { get; set; }

    /// <summary>
    /// A project track always wins and gives its body's local sound path; without one, the sound is
    /// looked for in Unity's temporary cache, and there is no path at all when SoundFileName is
    /// empty.
    /// </summary>
    public string SoundFilePath
    {
        get
        {
            if (ProjectPresentTrack != null)
                return ProjectPresentTrack.Body.FullLocalPath(Project.ContentSubtype.Sound);
            return string.IsNullOrEmpty(SoundFileName) ? null : Path.Combine(Application.temporaryCachePath, SoundFileName);
        }
    }

    public int FramesCount => frames.Count;

    public bool isLoaded { get; private set; }

    /// The time of the last frame, in seconds.
    public double Timer => frames.Count == 0 ? 0 : frames[frames.Count - 1].Timer;

    /// <summary>
    /// The sound name is the argument, not SoundFileName, and is written only when it is non-empty,
    /// so Load leaves SoundFileName as it was for such a file. Each frame goes to a JSON string and
    /// back to turn it into a JsonData node for the array.
    /// </summary>
    public string GetFramesAsJSON(string SoundForPlay)
    {
        var stream = new JsonData();
        stream.SetJsonType(JsonType.Array);
        foreach (var frame in frames)
        {
            stream.Add(JsonMapper.ToObject(JsonMapper.ToJson(new FrameJson
            {
                timer = frame.Timer,
                camX = frame.CamPos.x, camY = frame.CamPos.y, camZ = frame.CamPos.z,
                upX = frame.Up.x, upY = frame.Up.y, upZ = frame.Up.z,
                forwardX = frame.Forward.x, forwardY = frame.Forward.y, forwardZ = frame.Forward.z,
                fov = frame.FOV
            })));
        }
        var track = new JsonData();
        track["cameraStream"] = stream;
        if (!string.IsNullOrEmpty(SoundForPlay))
            track["sound"] = SoundForPlay;
        return track.ToJson();
    }

    /// <summary>
    /// Disposing the StreamReader closes the stream it is given, so Load owns the stream passed in.
    /// If parsing throws, isLoaded keeps the false its callers set, even though frames may already
    /// hold what was read up to that point.
    /// </summary>
    void Load(Stream stream)
    {
        frames.Clear();
        using (var reader = new StreamReader(stream))
        {
            var track = JsonMapper.ToObject(reader);
            var cameraStream = track["cameraStream"];
            for (int i = 0; i < cameraStream.Count; ++i)
            {
                // Each element is turned back into text so that LitJson can map it to FrameJson;
                // its doubles are narrowed to float for the Unity vectors.
                var f = JsonMapper.ToObject<FrameJson>(cameraStream[i].ToJson());
                frames.Add(new Frame(f.timer, new Vector3((float)f.camX, (float)f.camY, (float)f.camZ), new Vector3((float)f.upX, (float)f.upY, (float)f.upZ), new Vector3((float)f.forwardX, (float)f.forwardY, (float)f.forwardZ), (float)f.fov));
            }
            if (track.Keys.Contains("sound"))
                SoundFileName = (string)track["sound"];
        }
        isLoaded = frames.Count > 0;
    }

    /// <summary>
    /// Runs synchronously; a missing stream or a parse error leaves isLoaded false, and errors are
    /// only logged.
    /// </summary>
    public void SetFrames(Project.Track presentTrack)
    {
        ProjectPresentTrack = presentTrack;
        isLoaded = false;
        try
        {
            var stream = presentTrack.Body.GetStream(Project.ContentSubtype.Track);
            if (stream != null)
                Load(stream);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// isLoaded is cleared at once, before the content arrives. onFinish is always posted through
    /// UnityDispatcher, whether the load worked or not, so the caller checks isLoaded.
    /// </summary>
    public void SetFramesAcync(Project.Track presentTrack, Action onFinish)
    {
        ProjectPresentTrack = presentTrack;
        isLoaded = false;
        amazon.lib.RevisionControl.Prj4_RequestContent(presentTrack.Body, Project.ContentSubtype.Track, (result, path) =>
        {
            try
            {
                if (result.IsOk && File.Exists(path))
                    Load(File.OpenRead(path));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            UnityDispatcher.BeginInvoke(() => onFinish?.Invoke());
        });
    }

    public int GetFrameNumber(double time)
    {
        if (frames.Count == 0)
            return -1;
        int lo = 0, hi = frames.Count - 1;
        // The last frame at or before the time; a time before the first frame gives the first.
        while (lo < hi)
        {
            // mid rounds up, so lo = mid always moves forward. With timers 0, 0.04, 0.08 and time
            // 0.05: mid 1 gives lo = 1, mid 2 gives hi = 1, and the result is 1.
            int mid = (lo + hi + 1) / 2;
            if (frames[mid].Timer <= time)
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }

    /// <summary>
    /// Any number out of range, including the -1 for an empty track, gives null.
    /// </summary>
    public Frame GetFrame(int frameNumber) => frameNumber >= 0 && frameNumber < frames.Count ? frames[frameNumber] : null;

    public Frame GetFrame(double time) => GetFrame(GetFrameNumber(time));

    /// <summary>
    /// A time before the first frame, on a frame, or past the last frame returns the stored frame
    /// unchanged. Otherwise GetFrameNumber guarantees a.Timer &lt; time &lt; b.Timer, so the
    /// divisor is positive. With a at 0.04, b at 0.08 and time 0.05, t is 0.25. Up and forward are
    /// renormalised because a blend of two unit vectors comes out shorter than one.
    /// </summary>
    public Frame CalculateFrame(double time)
    {
        int i = GetFrameNumber(time);
        if (i < 0)
            return null;
        if (i == frames.Count - 1 || time <= frames[i].Timer)
            return frames[i];
        var a = frames[i];
        var b = frames[i + 1];
        float t = (float)((time - a.Timer) / (b.Timer - a.Timer));
        return new Frame(time, Vector3.Lerp(a.CamPos, b.CamPos, t), Vector3.Lerp(a.Up, b.Up, t).normalized, Vector3.Lerp(a.Forward, b.Forward, t).normalized, Mathf.Lerp(a.FOV, b.FOV, t));
    }

    /// <summary>
    /// Returns the model's own list, so a caller that changes it changes the track.
    /// </summary>
    public List<Frame> GetFrames() => frames;

    /// <summary>
    /// Times come from framerate, not from the clock: the first frame is at 0, and each later one
    /// is the last frame's time plus framerate. Without a camera nothing is added, and
    /// TrackingPresenter.Update relies on the unchanged count to tell that.
    /// </summary>
    public void AddFrame(double framerate)
    {
        var camera = aux.Singleton<AdvancedCamera>.Instance.controlledCamera;
        if (camera == null)
            return;
        var time = frames.Count == 0 ? 0 : Timer + framerate;
        var t = camera.transform;
        frames.Add(new Frame(time, t.position, t.up, t.forward, camera.fieldOfView));
        isLoaded = true;
    }

    /// <summary>
    /// Waiting for the end of the frame lets the screen finish rendering before ReadPixels copies
    /// all of it into an RGB24 texture. The previous stream and texture are released only after the
    /// new capture succeeded. success is called exactly once: false when an exception was logged,
    /// otherwise true.
    /// </summary>
    public IEnumerator MakePreview(Action<bool> success)
    {
        yield return new WaitForEndOfFrame();
        try
        {
            var texture = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
            texture.Apply();
            Preview?.Dispose();
            Preview = new MemoryStream(texture.EncodeToPNG());
            if (PreviewAsTexture != null)
                UnityEngine.Object.Destroy(PreviewAsTexture);
            PreviewAsTexture = texture;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            success(false);
            yield break;
        }
        success(true);
    }

    /// <summary>
    /// Safe to call more than once, because both references are cleared after being released.
    /// </summary>
    public void Dispose()
    {
        Preview?.Dispose();
        Preview = null;
        if (PreviewAsTexture != null)
            UnityEngine.Object.Destroy(PreviewAsTexture);
        PreviewAsTexture = null;
    }
}
