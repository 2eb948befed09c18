/*
 * A 2D segment with interpolation, midpoint and squared-length helpers.
 */
using UnityEngine;

public struct Edge
{
    public Vector2 p1;

    public Vector2 p2;

    public Edge(Vector2 a, Vector2 b)
    {
        p1 = a;
        p2 = b;
    }

    public Vector2 GetPointOnEdge(float k)
    {
        // k = 0 gives p1, k = 1 gives p2 and 0.5 gives the midpoint. Values outside 0 to 1 extend
        // past the ends.
        return p1 * (1f - k) + p2 * k;
    }

    public Vector2 GetMiddle()
    {
        return (p2 + p1) / 2f;
    }

    public float getSqrLength()
    {
        return (p2 - p1).sqrMagnitude;
    }
}
