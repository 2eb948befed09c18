/*
 * Tracks a two-finger pinch and publishes the ratio of the new finger distance to the old one as
 * Delta for each frame. Alongside it come the midpoint Center, its shift CenterDelta and the
 * current separation Distance. touchesBegan fills Center and Distance and raises Began;
 * touchesMoved updates them and raises Began or Changed when the spread actually changes;
 * touchesEnded raises Ended. Handlers read these properties from their StateChanged callbacks.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using static TouchInput;

/// <summary>
/// Implements pinch gesture with center.
/// </summary>
public class ZoomGesture : Gesture
{
    /// <summary>
    /// Delta of the previous frame whose spread changed, saved just before Delta is overwritten.
    /// </summary>
    public float PreviousDelta { get; private set; }
    public float Delta { get; private set; }
    public Vector2 CenterDelta { get; private set; }
    public Vector2 Center { get; private set; }
    ///< in pixels.
    public float Distance { get; private set; }

    bool GotEnoughTouchPoints()
    {
        return activeTouches.Count == 2;
    }

    Vector2 getPointScreenPosition(int index)
    {
        if (index < 0) index = 0;
        else if (index > 1) index = 1;

        return activeTouches[index].Position; // coordinates in screen (UI) system
    }

    Vector2 getPointPreviousScreenPosition(int index)
    {
        if (index < 0) index = 0;
        else if (index > 1) index = 1;
        return activeTouches[index].PreviousPosition; // coordinates in screen (UI) system
    }

    public override bool IsRecognized(IList<TouchInput.Touch> touches)
    {
        return touches.Count == 2;
    }

    protected override void touchesMoved(IList<TouchInput.Touch> touches)
    {
        // If there's not enough points exits
        if (!GotEnoughTouchPoints()) return;

        Vector2 point0ScreenPosition = getPointScreenPosition(0);
        Vector2 point1ScreenPosition = getPointScreenPosition(1);
        float newDistance = Vector2.Distance(point0ScreenPosition, point1ScreenPosition);
        Vector2 point0PreviousScreenPosition = getPointPreviousScreenPosition(0);
        Vector2 point1PreviousScreenPosition = getPointPreviousScreenPosition(1);
        float oldDistance = Vector2.Distance(point0PreviousScreenPosition, point1PreviousScreenPosition);
        Vector2 oldCenter = 0.5f * (point0PreviousScreenPosition + point1PreviousScreenPosition);
        Vector2 newCenter = 0.5f * (point0ScreenPosition + point1ScreenPosition);
        
        float delta = 1f;
        CenterDelta = newCenter - oldCenter;
        
        // Ratio of current to previous finger distance: 100 to 110 pixels gives 1.1, and 100 to 90
        // gives 0.9.
        delta = newDistance / oldDistance;

        Center = newCenter;
        Distance = Vector2.Distance(point0ScreenPosition, point1ScreenPosition);
        // A ratio within 1e-05 of 1 leaves Delta and the state untouched, so a two-finger drag
        // with no spread change updates Center and Distance but raises no event.
        if (Mathf.Abs(delta - 1) > 1e-05)
        {
            if (State == GestureState.Possible || State == GestureState.Began || State == GestureState.Changed || State == GestureState.Ended)
            {
                PreviousDelta = Delta;
                Delta = delta;
                // A pinch resumed from Possible or Ended starts again with Began; later frames
                // report Changed.
                if (State == GestureState.Possible || State == GestureState.Ended)
                    setState(GestureState.Began);
                else
                    setState(GestureState.Changed);
            }
        }
    }

    protected override void touchesEnded(IList<TouchInput.Touch> touches)
    {
        setState(GestureState.Ended);
    }

    protected override void touchesBegan(IList<TouchInput.Touch> touches)
    {
        // Checks the active touches rather than the passed ones, so it proceeds only when exactly
        // two fingers are down.
        if (!IsRecognized(activeTouches)) return;

        Vector2 point0ScreenPosition = getPointScreenPosition(0);
        Vector2 point1ScreenPosition = getPointScreenPosition(1);
        Vector2 newCenter = 0.5f * (point0ScreenPosition + point1ScreenPosition);
        Center = newCenter;
        Distance = Vector2.Distance(point0ScreenPosition, point1ScreenPosition);
        
        setState(GestureState.Began);
    }
}
