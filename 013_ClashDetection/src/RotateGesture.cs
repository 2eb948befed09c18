/*
 * Recognises a three-finger gesture and reports it as the movement of the midpoint between the
 * first two active touches. The gesture base is expected to call touchesBegan, touchesMoved and
 * touchesEnded: Began records the starting Center, each move recomputes Center and the per-frame
 * CenterDelta, and a visible shift raises Changed so listeners can read CenterDelta. MovingTest,
 * CollinearTest and DistanceTest check a pair of touches against thresholds given in centimeters.
 * They convert those thresholds to screen dots through MultiTouchController.DotsPerCentimeter and,
 * when asked, log their reasoning to DebugConsole.
 */
using UnityEngine;
using System.Text;
using static TouchInput;
using System.Collections.Generic;

public class RotateGesture : Gesture
{
    public Vector2 CenterDelta { get; private set; }
    public Vector2 Center { get; private set; }

    /// <summary>
    /// Upper bound in degrees on the angle between two touches' frame displacements for
    /// CollinearTest to pass; 110 allows the fingers to move somewhat past perpendicular to each
    /// other.
    /// </summary>
    public float minAngleBetweenDirectionsInDegrees = 110;
    /// <summary>
    /// Largest allowed separation of two touches, in centimeters, for DistanceTest.
    /// </summary>
    public float maxDistance = 5;
    /// <summary>
    /// Smallest per-frame displacement, in centimeters, that MovingTest counts as movement.
    /// </summary>
    public float movementThreshold = 0.01f;
    public bool Debug = true;

    public override bool IsRecognized(IList<TouchInput.Touch> touches)
    {
        if (touches.Count == 3)
            return true;
        return false;
    }

    bool MovingTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
    {
        Vector2 newPosition1 = touch1.Position;
        Vector2 newPosition2 = touch2.Position;

        Vector2 oldPosition1 = touch1.PreviousPosition;
        Vector2 oldPosition2 = touch2.PreviousPosition;

        Vector2 direction1 = newPosition1 - oldPosition1;
        Vector2 direction2 = newPosition2 - oldPosition2;

        float dpiMovementThreshold = movementThreshold * MultiTouchController.DotsPerCentimeter;

        StringBuilder message = new StringBuilder("Rotation Gesture, Moving test started");

        // Squared lengths are compared with the squared threshold to avoid a square root; with 40
        // dots per centimeter the threshold is 0.4 dots, and a move of (0.3, 0.2) has squared
        // length 0.13 < 0.16, so the first touch counts as not moving.
        if (direction1.sqrMagnitude < dpiMovementThreshold * dpiMovementThreshold)
        {
            message.AppendLine(string.Format("First touch not moving, dpiMovementThreshold {0}, touch magnitude {1}", dpiMovementThreshold, direction1.magnitude));
            message.AppendLine("Test failed");
            if (debug) DebugConsole.Log(message.ToString());
            return false;
        }
        else if (direction2.sqrMagnitude < dpiMovementThreshold * dpiMovementThreshold)
        {
            message.AppendLine(string.Format("Second touch not moving, dpiMovementThreshold {0}, touch magnitude {1}", dpiMovementThreshold, direction2.magnitude));
            message.AppendLine("Test failed");
            if (debug) DebugConsole.Log(message.ToString());
            return false;
        }

        message.AppendLine("Test passed");
        if (debug) DebugConsole.Log(message.ToString());
        return true;
    }

    bool CollinearTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
    {
        Vector2 newPosition1 = touch1.Position;
        Vector2 newPosition2 = touch2.Position;

        Vector2 oldPosition1 = touch1.PreviousPosition;
        Vector2 oldPosition2 = touch2.PreviousPosition;

        Vector2 direction1 = newPosition1 - oldPosition1;
        Vector2 direction2 = newPosition2 - oldPosition2;

        // Cosine of the angle between the two displacements; (1,0) and (0,1) give 0, i.e. 90
        // degrees, which passes with the default limit, while opposite moves give -1, i.e. 180
        // degrees, which fails.
        float cosAngle = Vector3.Dot(direction1, direction2) / direction1.magnitude / direction2.magnitude;

        StringBuilder message = new StringBuilder("Rotation Gesture, Align test started");

        message.AppendLine(string.Format("Angle between touch directions {0}", Mathf.Acos(cosAngle) * Mathf.Rad2Deg));
        // A zero-length displacement turns the division into 0/0 and so NaN, so a touch that did
        // not move fails here and returns before anything is logged.
        if (float.IsNaN(Mathf.Acos(cosAngle) * Mathf.Rad2Deg))
            return false;
        if (Mathf.Acos(cosAngle) > minAngleBetweenDirectionsInDegrees * Mathf.Deg2Rad)
        {
            message.AppendLine("Test failed");
            if (debug) DebugConsole.Log(message.ToString());
            return false;
        }

        message.AppendLine("Test passed");
        if (debug) DebugConsole.Log(message.ToString());
        return true;
    }

    bool DistanceTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
    {
        Vector2 newPosition1 = touch1.Position;
        Vector2 newPosition2 = touch2.Position;

        float distance = Vector2.Distance(newPosition1, newPosition2);
        StringBuilder message = new StringBuilder();

        message.AppendLine("Rotation Gesture, Distance test started");

        // With 40 dots per centimeter the default 5 cm becomes 200 dots, so touches more than 200
        // dots apart fail.
        float dpiMaxDistance = maxDistance * MultiTouchController.DotsPerCentimeter;

        message.AppendLine(string.Format("Distance in dots {0} Max distance in dots {1}", distance, dpiMaxDistance));
        if (distance > dpiMaxDistance)
        {
            message.AppendLine("Test failed");
            if (debug) DebugConsole.Log(message.ToString());
            return false;
        }


        message.AppendLine("Test passed");
        if (debug) DebugConsole.Log(message.ToString());
        return true;
    }

    protected override void touchesBegan(IList<TouchInput.Touch> touches)
    {
        if (touches.Count == 3)
        {
            // Only touches 0 and 1 define the center; the third touch merely has to be present.
            Vector2 point0ScreenPosition = touches[0].Position;
            Vector2 point1ScreenPosition = touches[1].Position;
            Center = 0.5f * (point0ScreenPosition + point1ScreenPosition);

            SetState(GestureState.Began);
        }
    }

    protected override void touchesEnded(IList<TouchInput.Touch> touches)
    {
        SetState(GestureState.Ended);
    }

    protected override void touchesMoved(IList<TouchInput.Touch> touches)
    {
        // All work needs exactly three active touches; with any other count the move is ignored
        // and no state changes.
        if (!GotEnoughTouchPoints()) return;
        Vector2 point0ScreenPosition = getPointScreenPosition(0);
        Vector2 point1ScreenPosition = getPointScreenPosition(1);
        Vector2 point0PreviousScreenPosition = getPointPreviousScreenPosition(0);
        Vector2 point1PreviousScreenPosition = getPointPreviousScreenPosition(1);
        // If both fingers move by (4, -2) between frames, the midpoint and so CenterDelta also
        // move by (4, -2).
        Vector2 oldCenter = 0.5f * (point0PreviousScreenPosition + point1PreviousScreenPosition);
        Vector2 newCenter = 0.5f * (point0ScreenPosition + point1ScreenPosition);
        CenterDelta = newCenter - oldCenter;

        float delta = CenterDelta.magnitude;
        Center = newCenter;
        
        // Changed is raised only for a center shift over 0.001 screen units and only from the
        // listed states, so two fingers turning about a fixed midpoint raise nothing.
        if (Mathf.Abs(delta) > 0.001)
        {
            if (State == GestureState.Possible || State == GestureState.Began || State == GestureState.Changed || State == GestureState.Ended)
            {
                setState(GestureState.Changed);
            }
        }
    }

    bool GotEnoughTouchPoints()
    {
        return activeTouches.Count == 3;
    }

    Vector2 getPointScreenPosition(int index)
    {
        // Indices are clamped to 0 or 1, so only the first two active touches can be read; callers
        // check the touch count first.
        if (index < 0) index = 0;
        else if (index > 1) index = 1;

        return activeTouches[index].Position;
    }

    Vector2 getPointPreviousScreenPosition(int index)
    {
        if (index < 0) index = 0;
        else if (index > 1) index = 1;
        return activeTouches[index].PreviousPosition;
    }
}
