/*
 * Geometry helpers for placing measurement labels next to an edge: they find the edge normal that
 * points towards positive y and offset from the edge midpoint by an amount scaled by text size and
 * stacking level.
 */
using markup;
using UnityEngine;

public static class Measurements2DHelper
{
    public static Vector2 GetPointUnderLine(Edge edge, float tSize, int level = 0)
    {
        Vector2 edgePos;
        Vector2 dir;

        GetEdgePosAndDir(edge, tSize, out edgePos, out dir, level);

        return edgePos + dir;
    }

    /// <summary>
    /// The offset length is tSize * (0.8 + 1.1 * level) along the up normal, negated when p2.x is
    /// not greater than p1.x. Example: tSize 10 gives 8 at level 0 and 19 at level 1.
    /// </summary>
    public static void GetEdgePosAndDir(Edge edge, float tSize, out Vector2 edgePos, out Vector2 dir, int level = 0)
    {
        Vector2 edgeVectorUp = GetEdgeVectorUp(edge);

        Vector2 p1 = edge.p1;
        Vector2 p2 = edge.p2;
        edgePos = (p2 + p1) / 2.0f;

        bool xIsMore = p2.x - p1.x > 0;
        int k = xIsMore ? 1 : -1;
        dir = k * edgeVectorUp * tSize * 0.8f;
        dir += k * edgeVectorUp * tSize * 1.1f * level;
    }

    /// <summary>
    /// Signed angle in degrees from world up to the edge's up normal.
    /// </summary>
    public static float GetEdgeUpVectorAnle(Edge edge)
    {
        Vector2 edgeVectorUp = GetEdgeVectorUp(edge);
        float angle = aux.MarkupHelper.Math2d.SignedAngleRad(Vector2.up, edgeVectorUp) * Mathf.Rad2Deg;
        return angle;
    }

    /// <summary>
    /// The left normal of the edge direction is flipped whenever its y is negative, so the result
    /// always has y &gt;= 0.
    /// </summary>
    static Vector2 GetEdgeVectorUp(Edge edge)
    {
        Vector2 edgeVectorUp = aux.MarkupHelper.Math2d.MakeLeft((edge.p1 - edge.p2).normalized);
        if (edgeVectorUp.y < 0)
        {
            edgeVectorUp = -edgeVectorUp;
        }
        return edgeVectorUp;
    }
}
