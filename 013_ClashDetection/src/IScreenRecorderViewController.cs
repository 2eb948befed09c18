/*
 * Declares the recorder and player view contracts. Each raises close and transport events and
 * exposes settable visibility and time values. The player also reports rewinds as a float.
 */
using UnityEngine;

public interface ITrackingViewRecorder
{
    event System.Action OnClose;
    event System.Action OnRecord;
    event System.Action OnStop;
    bool Visible { get; set; }
    double RecordTime { get; set; }
    void RefreshUI();
}
public interface TrackingViewPlayer
{
    event System.Action OnClose;
    event System.Action OnPlay;
    event System.Action OnStop;
    event System.Action OnPause;
    event System.Action<float> OnRewind;
    bool Visible { get; set; }
    bool Play { get; set; }
    void OnPlayFinished();
    void SetPlay(bool value);
    double PlaybackTime { get; set; }
    double RemainTime { get; set; }
}
