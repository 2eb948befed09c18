using UnityEngine;

/// <summary>
/// One camera frame of a video track (TrackingModel): its time, the camera's position, up and
/// forward directions and its field of view (0 or less leaves the camera's own).
/// </summary>
public class Frame
{
    public double Timer { get; private set; }
    public Vector3 CamPos { get; private set; }
    public Vector3 Up { get; private set; }
    public Vector3 Forward { get; private set; }
    public float FOV { get; private set; }

    public Frame(double timer, Vector3 camPos, Vector3 up, Vector3 forward, float fov)
    {
        Timer = timer;
        CamPos = camPos;
        Up = up;
        Forward = forward;
        FOV = fov;
    }
}

/// <summary>
/// A frame as a track's JSON holds it (Project.Track body's FirstFrame), read with LitJson.
/// </summary>
public class FrameJson
{
    public double timer;
    public double camX, camY, camZ;
    public double upX, upY, upZ;
    public double forwardX, forwardY, forwardZ;
    public double fov;
}
