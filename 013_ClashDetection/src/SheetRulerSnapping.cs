// SheetRulerSnapping: snaps the points of the 2D measurements to the lines of the vector sheet (written from its
// callers in SheetMeasurement). The sheet's segments (PDVFSheetView5.GetPageSegments, in page units) are kept in
// the width-normalised markup space the measurements use (x over the page width); Recalcualte keeps those in the
// visible part and sets the snap distance to SnapDistancePixels on screen.
using System.Collections.Generic;
using UnityEngine;

public class SheetRulerSnapping
{
    const float SnapDistancePixels = 10f;

    /// <summary>
    /// A segment as the line a*x + b*y + c = 0 with its bounds (the form aux.MarkupHelper.Intersection crosses).
    /// </summary>
    public struct EdgeData
    {
        public float a, b, c;
        public Vector2 min, max;

        public EdgeData(Edge e)
        {
            a = e.p2.y - e.p1.y;
            b = e.p1.x - e.p2.x;
            c = -(a * e.p1.x + b * e.p1.y);
            min = Vector2.Min(e.p1, e.p2);
            max = Vector2.Max(e.p1, e.p2);
        }
    }

    public struct HorizontalEdgeData
    {
        public float y, xMin, xMax;

        public HorizontalEdgeData(Edge e)
        {
            y = e.p1.y;
            xMin = Mathf.Min(e.p1.x, e.p2.x);
            xMax = Mathf.Max(e.p1.x, e.p2.x);
        }
    }

    public struct VerticalEdgeData
    {
        public float x, yMin, yMax;

        public VerticalEdgeData(Edge e)
        {
            x = e.p1.x;
            yMin = Mathf.Min(e.p1.y, e.p2.y);
            yMax = Mathf.Max(e.p1.y, e.p2.y);
        }
    }

    readonly List<Edge> edges = new List<Edge>();
    readonly List<Edge> visible = new List<Edge>();
    float threshold;

    public SheetRulerSnapping(PDVFSheetView5 view)
    {
        var width = view.SheetExtents.x;
        var segments = view.GetPageSegments();
        if (segments == null || width <= 0f)
            return;
        foreach (var e in segments)
            edges.Add(new Edge(e.p1 / width, e.p2 / width));
    }

    /// <summary>
    /// view: the visible part in markup space; rectWidth: its width on screen in pixels.
    /// </summary>
    public void Recalcualte(Rect view, float rectWidth)
    {
        threshold = rectWidth > 0f ? SnapDistancePixels * view.width / rectWidth : 0f;
        visible.Clear();
        foreach (var e in edges)
        {
            var bounds = Rect.MinMaxRect(Mathf.Min(e.p1.x, e.p2.x), Mathf.Min(e.p1.y, e.p2.y), Mathf.Max(e.p1.x, e.p2.x), Mathf.Max(e.p1.y, e.p2.y));
            if (bounds.xMax >= view.xMin && bounds.xMin <= view.xMax && bounds.yMax >= view.yMin && bounds.yMin <= view.yMax)
                visible.Add(e);
        }
    }

    /// <summary>
    /// The nearest end point or crossing of two lines within the snap distance (isIntersection), else the nearest
    /// point on a line within it; false when no line is that near.
    /// </summary>
    public bool Snap(Vector2 point, out Vector2 snap, out bool isIntersection)
    {
        snap = point;
        isIntersection = false;
        var near = new List<Edge>();
        foreach (var e in visible)
            if (Distance(point, ClosestPoint(e, point)) <= threshold)
                near.Add(e);
        if (near.Count == 0)
            return false;

        float best = float.MaxValue;
        foreach (var e in near)
        {
            TryCorner(point, e.p1, ref best, ref snap);
            TryCorner(point, e.p2, ref best, ref snap);
        }
        for (int i = 0; i < near.Count; ++i)
            for (int j = i + 1; j < near.Count; ++j)
                if (Cross(near[i], near[j], out var cross))
                    TryCorner(point, cross, ref best, ref snap);
        if (best <= threshold)
        {
            isIntersection = true;
            return true;
        }

        best = float.MaxValue;
        foreach (var e in near)
        {
            var p = ClosestPoint(e, point);
            var d = Distance(point, p);
            if (d < best)
            {
                best = d;
                snap = p;
            }
        }
        return true;
    }

    /// <summary>
    /// Keeps the direction: the crossing, nearest to the point within the snap distance, of the line through the
    /// point along direction with a sheet line.
    /// </summary>
    public bool ShiftSnap(Vector2 point, Vector2 direction, out Vector2 snap)
    {
        snap = point;
        if (direction == Vector2.zero)
            return false;
        float best = float.MaxValue;
        foreach (var e in visible)
        {
            if (TryIntersect(point, direction, e, false, out var cross))
            {
                var d = Distance(point, cross);
                if (d <= threshold && d < best)
                {
                    best = d;
                    snap = cross;
                }
            }
        }
        return best <= threshold;
    }

    public void StopAndClear()
    {
        edges.Clear();
        visible.Clear();
    }

    static void TryCorner(Vector2 point, Vector2 corner, ref float best, ref Vector2 snap)
    {
        var d = Distance(point, corner);
        if (d < best)
        {
            best = d;
            snap = corner;
        }
    }

    static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

    static bool IsHorizontal(Edge e) => e.p1.y == e.p2.y && e.p1.x != e.p2.x;
    static bool IsVertical(Edge e) => e.p1.x == e.p2.x && e.p1.y != e.p2.y;

    /// <summary>
    /// The crossing of two segments, through the form of aux.MarkupHelper.Intersection that fits them.
    /// </summary>
    static bool Cross(Edge e1, Edge e2, out Vector2 cross)
    {
        if (IsHorizontal(e1) && IsVertical(e2))
            return aux.MarkupHelper.Intersection.HasIntersection(new HorizontalEdgeData(e1), new VerticalEdgeData(e2), out cross);
        if (IsVertical(e1) && IsHorizontal(e2))
            return aux.MarkupHelper.Intersection.HasIntersection(new HorizontalEdgeData(e2), new VerticalEdgeData(e1), out cross);
        if (IsHorizontal(e2))
            return aux.MarkupHelper.Intersection.HasIntersection(new EdgeData(e1), new HorizontalEdgeData(e2), out cross);
        if (IsVertical(e2))
            return aux.MarkupHelper.Intersection.HasIntersection(new EdgeData(e1), new VerticalEdgeData(e2), out cross);
        return aux.MarkupHelper.Intersection.HasIntersection(new EdgeData(e1), new EdgeData(e2), out cross);
    }

    static Vector2 ClosestPoint(Edge e, Vector2 point)
    {
        var d = e.p2 - e.p1;
        var lengthSq = d.sqrMagnitude;
        if (lengthSq <= 0f)
            return e.p1;
        var k = Mathf.Clamp01(Vector2.Dot(point - e.p1, d) / lengthSq);
        return e.GetPointOnEdge(k);
    }

    /// <summary>
    /// Crossing of the line origin + t * direction (t in [0, 1] when bounded, any t otherwise) with the segment e.
    /// </summary>
    static bool TryIntersect(Vector2 origin, Vector2 direction, Edge e, bool bounded, out Vector2 cross)
    {
        cross = Vector2.zero;
        var s = e.p2 - e.p1;
        var denominator = direction.x * s.y - direction.y * s.x;
        if (Mathf.Abs(denominator) < 1e-12f)
            return false;
        var w = e.p1 - origin;
        var t = (w.x * s.y - w.y * s.x) / denominator;
        var u = (w.x * direction.y - w.y * direction.x) / denominator;
        if (u < 0f || u > 1f || (bounded && (t < 0f || t > 1f)))
            return false;
        cross = origin + direction * t;
        return true;
    }
}
