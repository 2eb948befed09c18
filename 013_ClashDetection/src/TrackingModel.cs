/*
 * Contract for a recorded tracking. Frames are set from a Project.Track either directly or
 * asynchronously with a completion callback. It answers frame lookups by time or by frame number,
 * builds a preview as an IEnumerator that reports success through a callback, and carries sound
 * file names. It is IDisposable, so its owner should dispose it when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnityEngine;
using vim;
using ralveto;
using FTS.Core;

#pragma warning disable 649

public interface TrackingModel : IDisposable
{
    Project.Track ProjectPresentTrack { get; }

    MemoryStream Preview { get; }

    Texture2D PreviewAsTexture { get; }

    string Name { get; }
    string SoundFileName { get; set; }
    string SoundFilePath { get; }
    int FramesCount { get; }
    string GetFramesAsJSON(string SoundForPlay);
    bool isLoaded { get; }
    void SetFrames(Project.Track presentTrack);
    void SetFramesAcync(Project.Track presentTrack, Action onFinish);
    Frame CalculateFrame(double time);
    int GetFrameNumber(double time);
    Frame GetFrame(int frameNumber);
    Frame GetFrame(double time);
    List<Frame> GetFrames();
    void AddFrame(double framerate);
    System.Collections.IEnumerator MakePreview(Action<bool> success);
    double Timer { get; }
}
