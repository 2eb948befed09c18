/*
 * Finds the two nearest points between the meshes of two measured objects. Each object becomes a
 * list of world-space triangles, and every triangle pair is run through a Burst parallel job in
 * fixed-size batches. The per-pair results are folded into a running total that the enumerator
 * yields after each batch, along with a progress fraction. When two candidate gaps are within a
 * small tolerance of each other, the one lying closer to a segment cast forward from the camera
 * wins. The triangle arrays and the output buffer are shared static native memory: MeasureDistance
 * allocates them and Dispose releases them after the last batch, so a caller that abandons the
 * enumerator early must call Dispose itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Color = UnityEngine.Color;
using static Unity.Mathematics.math;
using Vector3 = UnityEngine.Vector3;

// ReSharper disable SwitchStatementMissingSomeCases

public static class TrianglesHelper
{
    /// <summary>
    /// Near and far ends of the camera target segment, in units along the camera's forward
    /// direction from its position, used by the CameraTarget constructor.
    /// </summary>
    private const float TargetDistance = 30f;
    private const float TargetFarDistance = 3000f;

    /// <summary>
    /// This is used to determine if one result is better than another when calculating
    /// 'best' distance. To get a more accurate result we want to use distance to the target.
    /// </summary>
    private const float BetterDistanceTolerance = 0.001f;

    /// <summary>
    /// The solvers treat two lines as parallel when |a*c - b*b| is below this. That determinant
    /// equals |P0|²·|Q0|²·sin²θ, so it depends on edge length as well as angle. Two edges of length
    /// 0.1 give at most 0.0001 and always take the parallel branch.
    /// </summary>
    private const float DenominatorTolerance = 0.001f;

    /// <summary>
    /// Number of triangle pairs evaluated per batch, which is also per yielded step, and the size
    /// of nativeOutput. The VR value keeps each blocking step much shorter.
    /// </summary>
    private const int StandardFrameCount = 1000000;
    private const int VrFrameCount = 5000;
    /// <summary>
    /// Passed to Schedule as the inner-loop batch count, meaning how many consecutive indices one
    /// worker takes at a time.
    /// </summary>
    private const int jobsCount = 128;

    /// <summary>
    /// Static so that Dispose can free them from outside the enumerator. A second measurement
    /// started while one is running would overwrite these.
    /// </summary>
    private static Triangles triangles1;
    private static Triangles triangles2;
    private static NativeArray<Output> nativeOutput;

    /// <param name="target">To calculate target first use
    /// <c>GetTargetSegment()</c> then transform it to local coordinates relative to objects
    /// </param>
    /// <returns>
    /// Nearest points between triangles, or <c>Output.Default()</c> 
    /// if don't find nearest points between given triangles
    /// </returns>
    [NotNull]
    private static Output GetTrianglesBestDistance(CameraTarget target, in Triangle a, in Triangle b)
    {
        var aSmall = a.isSmall;
        var bSmall = b.isSmall;

        // Small triangles are represented by their vertex 0 alone.
        if (aSmall || bSmall) {
            // triangles with all flat points should be eliminated before jobs. Left just in case.
            if (aSmall && bSmall) { // in case e.g. in the object there is a cube ruler side length
                return Output.FromPoints(a.verts.v0, b.verts.v0, target);
            }

            // In this branch minPoint1 lies on a. In the next branch it lies on b, so the point
            // order is not fixed per object.
            if (aSmall) {
                var p = a.verts.v0;
                return Output.FromPoints(p, NearestPointInTriangle(p, b), target);
            }

            var p1 = b.verts.v0;
            return Output.FromPoints(p1, NearestPointInTriangle(p1, a), target);
        }

        // A line triangle is replaced by its longest edge, whose end vertices are picked by
        // edgeIndex0 and edgeIndex1.
        var aLine = a.isLine;
        var bLine = b.isLine;

        if (aLine || bLine) {
            if (aLine && bLine) {
                return SegmentToSegmentWithTarget(
                    target,
                    a.verts[a.edgeIndex0],
                    a.verts[a.edgeIndex1],
                    b.verts[b.edgeIndex0],
                    b.verts[b.edgeIndex1]
                );
            }

            if (!aLine) {
                return SegmentToTriangleWithTarget(
                    target,
                    b.verts[b.edgeIndex0],
                    b.verts[b.edgeIndex1],
                    a.verts
                );
            }

            return SegmentToTriangleWithTarget(
                target,
                a.verts[a.edgeIndex0],
                a.verts[a.edgeIndex1],
                b.verts
            );
        }

        // The parallel shortcut only returns when one triangle's nearest point projects straight
        // inside the other. Otherwise the general search below still runs.
        if (TrianglesAreParallel(a, b)) {
            var output = ProcessParallelTriangles(a, b, target);
            if (output.gotResult) {
                return output;
            }
        }

        // General search: six vertex-to-triangle tests, nine edge-to-edge pairs, then each
        // triangle's three edges against the other triangle. Each ReplaceIfCloser keeps a
        // candidate only if it is shorter, or within BetterDistanceTolerance and closer to the
        // camera target.
        var result = Output.Default();

        result.ReplaceIfCloser(a.verts.v0, b, target);
        result.ReplaceIfCloser(a.verts.v1, b, target);
        result.ReplaceIfCloser(a.verts.v2, b, target);
        result.ReplaceIfCloser(b.verts.v0, a, target);
        result.ReplaceIfCloser(b.verts.v1, a, target);
        result.ReplaceIfCloser(b.verts.v2, a, target);

        result.ReplaceIfCloser(a.verts.v0, a.verts.v1, b.verts.v0, b.verts.v1, target);
        result.ReplaceIfCloser(a.verts.v0, a.verts.v1, b.verts.v1, b.verts.v2, target);
        result.ReplaceIfCloser(a.verts.v0, a.verts.v1, b.verts.v2, b.verts.v0, target);
        result.ReplaceIfCloser(a.verts.v1, a.verts.v2, b.verts.v0, b.verts.v1, target);
        result.ReplaceIfCloser(a.verts.v1, a.verts.v2, b.verts.v1, b.verts.v2, target);
        result.ReplaceIfCloser(a.verts.v1, a.verts.v2, b.verts.v2, b.verts.v0, target);
        result.ReplaceIfCloser(a.verts.v0, a.verts.v2, b.verts.v0, b.verts.v1, target);
        result.ReplaceIfCloser(a.verts.v0, a.verts.v2, b.verts.v1, b.verts.v2, target);
        result.ReplaceIfCloser(a.verts.v0, a.verts.v2, b.verts.v2, b.verts.v0, target);

        result.ReplaceIfCloser(a.verts.v0, a.verts.v1, b.verts, target);
        result.ReplaceIfCloser(a.verts.v1, a.verts.v2, b.verts, target);
        result.ReplaceIfCloser(a.verts.v2, a.verts.v0, b.verts, target);

        result.ReplaceIfCloser(b.verts.v0, b.verts.v1, a.verts, target);
        result.ReplaceIfCloser(b.verts.v1, b.verts.v2, a.verts, target);
        result.ReplaceIfCloser(b.verts.v2, b.verts.v0, a.verts, target);

        return result;
    }

    //Closest points between: ei with triangle tr
    [Pure]
    public static ValueTuple<Vector3, Vector3> SegmentToTriangle(Vector3 e1, Vector3 e2, in TriangleVertices tr)
    {
        // The tuple holds the out point q first and the returned point p second.
        var side0 = new SceneBuilder.Segment3(e1, e2);
        var p = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(side0, tr, out var q);
        return new ValueTuple<Vector3, Vector3>(q, p);
    }

    /// <returns>
    /// Nearest points between triangle vertices,
    /// taking into account distance to the camera target.
    /// </returns>
    [Pure]
    private static Output SegmentToTriangleWithTarget(CameraTarget target, Vector3 p1, Vector3 p2, in TriangleVertices tr)
    {
        var side0 = new SceneBuilder.Segment3(p1, p2);
        var p = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(side0, tr, out var q);
        return Output.FromPoints(q, p, target);
    }

    //Closest points between: segments P and Q
    /*
    Dan Sunday. (2014 October 11). Distance between lines and segments with their closest point of approach.
    Retrieved October 7, 2019, from http://geomalgorithms.com/a07-_distance.html.
     */
    public static void SegmentToSegment(
        Vector3 P,
        Vector3 P2,
        Vector3 Q,
        Vector3 Q2,
        out Vector3 p,
        out Vector3 q)
    {
        // Solves for t on P→P2 and s on Q→Q2 that minimise |P(t) - Q(s)|². The terms a to e are
        // the dot products of the two directions and of P - Q, and D is their Gram determinant.
        var P0 = P2 - P;
        var Q0 = Q2 - Q;
        var P0Q0 = P - Q;
        var a = Vector3.Dot(P0, P0);
        var b = Vector3.Dot(P0, Q0);
        var c = Vector3.Dot(Q0, Q0);
        var d = Vector3.Dot(P0, P0Q0);
        var e = Vector3.Dot(Q0, P0Q0);
        var D = a * c - b * b;

        // In the parallel case, each endpoint is projected onto the other segment in turn. The
        // first projection that lands strictly inside, without clamping, wins.
        if (Math.Abs(D) < DenominatorTolerance) {
            // lines are parallel.
            var p11Q = NearestPointInLineSegment(P, Q, Q2, out var p11 );
            if (p11) {
                p = P;
                q = p11Q;
                return;
            }

            var p21Q = NearestPointInLineSegment(P2, Q, Q2, out var p21 );
            if (p21) {
                p = P2;
                q = p21Q;
                return;
            }

            var p1Q2 = NearestPointInLineSegment(Q, P, P2, out var pointOnSegment);
            if (pointOnSegment) {
                p = p1Q2;
                q = Q;
                return;
            }

            // Every candidate here was clamped to an endpoint. The gaps of the P2 and Q candidates
            // are each compared with the gap of the P candidate held in min.
            var parameter = 0;
            var min = (p11Q - P).sqrMagnitude;
            if ((p21Q - P2).sqrMagnitude < min) {
                parameter = 1;
            }

            if ((p1Q2 - Q).sqrMagnitude < min) {
                parameter = 2;
            }

            switch (parameter) {
                case 0:
                    p = P;
                    q = p11Q;
                    break;
                case 1:
                    p = P2;
                    q = p21Q;
                    break;
                case 2:
                    p = p1Q2;
                    q = Q;
                    break;
                default:
                    // Unreachable, because parameter only takes the values 0, 1 or 2.
                    throw new Exception();
            }

            return;
        }

        // Example: P=(0,0,0), P2=(2,0,0), Q=(1,1,-1), Q2=(1,1,1) gives a=4, b=0, c=4, d=-2, e=2,
        // D=16. That yields t=0.5 and s=0.5, so p=(1,0,0) and q=(1,1,0).
        var t = (b * e - c * d) / D;
        var s = (a * e - b * d) / D;

        // t and s are clamped to [0,1] independently. When one is clamped, the other is not
        // recomputed for the clamped point.
        p = P + Mathf.Clamp01(t) * P0;
        q = Q + Mathf.Clamp01(s) * Q0;
    }

    //Closest points between: segment P and ray Q
    public static void SegmentToRay(
        Vector3 P,
        Vector3 P2,
        Vector3 Q,
        Vector3 Q2,
        out Vector3 p,
        out Vector3 q)
    {
        // Same solution as SegmentToSegment, except that Q is a ray starting at Q and passing
        // through Q2, unbounded past Q2.
        var P0 = P2 - P;
        var Q0 = Q2 - Q;
        var P0Q0 = P - Q;
        var a = Vector3.Dot(P0, P0);
        var b = Vector3.Dot(P0, Q0);
        var c = Vector3.Dot(Q0, Q0);
        var d = Vector3.Dot(P0, P0Q0);
        var e = Vector3.Dot(Q0, P0Q0);
        var D = a * c - b * b;

        if (Math.Abs(D) < DenominatorTolerance) {
            // lines are parallel.
            var p11Q = NearestPointInRay(P, Q, Q2, out var p11);
            if (p11) {
                p = P;
                q = p11Q;
                return;
            }

            var p21Q = NearestPointInRay(P2, Q, Q2, out var p21);
            if (p21) {
                p = P2;
                q = p21Q;
                return;
            }

            var p1Q2 = NearestPointInLineSegment(Q, P, P2, out var pointOnSegment);
            if (pointOnSegment) {
                p = p1Q2;
                q = Q;
                return;
            }

            var parameter = 0;
            var min = (p11Q - P).sqrMagnitude;
            if ((p21Q - P2).sqrMagnitude < min) {
                parameter = 1;
            }

            if ((p1Q2 - Q).sqrMagnitude < min) {
                parameter = 2;
            }

            switch (parameter) {
                case 0:
                    p = P;
                    q = p11Q;
                    break;
                case 1:
                    p = P2;
                    q = p21Q;
                    break;
                case 2:
                    p = p1Q2;
                    q = Q;
                    break;
                default:
                    throw new Exception();
            }

            return;
        }

        var t = (b * e - c * d) / D;
        var s = (a * e - b * d) / D;

        p = P + Mathf.Clamp01(t) * P0;
        // The ray parameter is clamped only below zero, so q can lie beyond Q2.
        q = Q + (s < 0 ? 0 : s) * Q0;
    }

    /// <returns>
    /// Nearest points between segments,
    /// taking into account distance to the camera target.
    /// </returns>
    [Pure]
    private static Output SegmentToSegmentWithTarget(
        CameraTarget target,
        Vector3 P,
        Vector3 P2,
        Vector3 Q,
        Vector3 Q2)
    {
        // Default starts with minSqr at float.MaxValue, so the first finite pair always replaces
        // it.
        var output = Output.Default();
        return SegmentToSegmentWithTarget(target, ref output, P, P2, Q, Q2);
    }

    /// <returns>
    /// Nearest points between segments (e.g. triangle edges), taking into account distance to the target
    /// </returns>
    [Pure]
    private static Output SegmentToSegmentWithTarget(
        CameraTarget target,
        ref Output output,
        Vector3 P,
        Vector3 P2,
        Vector3 Q,
        Vector3 Q2)
    {
        // Solves the same system as SegmentToSegment. The result is written into output and also
        // returned; callers that pass ref this rely on the mutation.
        var P0 = P2 - P;
        var Q0 = Q2 - Q;
        var H0 = P - Q;
        var A = Vector3.Dot(P0, P0);
        var B = Vector3.Dot(P0, Q0);
        var C = Vector3.Dot(Q0, Q0);
        var D = Vector3.Dot(P0, H0);
        var E = Vector3.Dot(Q0, H0);
        var denominator = A * C - B * B;

        // In the parallel case, both endpoints of each segment are projected onto the other
        // segment.
        if (Math.Abs(denominator) < DenominatorTolerance) {
            var pointP1Q = NearestPointInLineSegment(P, Q, Q2, out var pointLiesOnSegmentLinked);
            var pointP2Q = NearestPointInLineSegment(P2, Q, Q2, out var pointRayPLiesOnSegmentLinked);
            var pointQ1P = NearestPointInLineSegment(Q, P, P2, out var pointLiesOnSegment);
            var pointQ2P = NearestPointInLineSegment(Q2, P, P2, out var pointRayQLiesOnSegment);

            // Both ends of P project inside Q, so the gap is the same along the whole of P. The
            // point on P nearest the camera target breaks the tie, and it is paired with its
            // projection onto Q.
            if (pointLiesOnSegmentLinked && pointRayPLiesOnSegmentLinked) {
                var smallestEdgeIntersection = target.FindClosestPoint(P, P2);

                var linkCloseToIntersection = NearestPointInLineSegment(
                    smallestEdgeIntersection,
                    Q,
                    Q2,
                    out var _
                );

                output.ReplaceIfCloser(smallestEdgeIntersection, linkCloseToIntersection, target);
                return output;
            }

            // Mirror case: Q lies within P's extent, so the tie is taken from Q's point nearest
            // the target.
            if (pointLiesOnSegment && pointRayQLiesOnSegment) {
                var smallestEdgeIntersection = target.FindClosestPoint(Q, Q2);

                var segmentCloseToIntersection = NearestPointInLineSegment(
                    smallestEdgeIntersection,
                    P,
                    P2,
                    out var _
                );

                output.ReplaceIfCloser(smallestEdgeIntersection, segmentCloseToIntersection, target);
                return output;
            }

            // For partial or no overlap, the four endpoint-to-projection pairs compete. In the
            // first two pairs minPoint1 lies on Q, and in the last two it lies on P.
            output.ReplaceIfCloser(pointP1Q, P, target);
            output.ReplaceIfCloser(pointP2Q, P2, target);
            output.ReplaceIfCloser(pointQ1P, Q, target);
            output.ReplaceIfCloser(pointQ2P, Q2, target);

            return output;
        }

        var t = (B * E - C * D) / denominator;
        var s = (A * E - B * D) / denominator;

        var p = P + Mathf.Clamp01(t) * P0;
        var q = Q + Mathf.Clamp01(s) * Q0;

        // The candidate is accepted only if it is shorter, or within tolerance and closer to the
        // target.
        output.ReplaceIfCloser(p, q, target);

        return output;
    }

    /// <summary>
    /// Projects the point using parameter = ((point - line0)·dir) / |dir|², then clamps it to
    /// [0,1]. The flag is true only when no clamping occurred, and a value of exactly 0 or 1 still
    /// counts as inside. Example: point (3,1,0) on line0=(0,0,0), line1=(2,0,0) gives parameter
    /// 1.5, which clamps to 1 and returns (2,0,0) with the flag false.
    /// </summary>
    private static Vector3 NearestPointInLineSegment(
        in Vector3 point,
        in Vector3 line0,
        in Vector3 line1,
        out bool projectionLiesOnSegment)
    {
        var lineDir = line1 - line0;

        projectionLiesOnSegment = false;

        // A zero-length segment returns line0 with the flag left false.
        if (lineDir.x == 0 && lineDir.y == 0 && lineDir.z == 0) {
            return line0;
        }

        var parameter = Vector3.Dot(point - line0, lineDir) / Vector3.Dot(lineDir, lineDir);

        if (parameter < 0) {
            parameter = 0;
        } else if (parameter > 1) {
            parameter = 1;
        } else {
            projectionLiesOnSegment = true;
        }

        return line0 + lineDir * parameter;
    }

    /// <summary>
    /// Like NearestPointInLineSegment, but clamped only at the origin, so every parameter of zero
    /// or more reports a hit on the ray.
    /// </summary>
    [Pure]
    public static Vector3 NearestPointInRay(in Vector3 point, in Vector3 rayOrigin, in Vector3 rayPoint, out bool projectionLiesOnRay)
    {
        var lineDir = rayPoint - rayOrigin;
        projectionLiesOnRay = false;

        // lineDir == 0
        if (lineDir.x == 0 && lineDir.y == 0 && lineDir.z == 0) {
            return rayOrigin;
        }

        var parameter = Vector3.Dot(point - rayOrigin, lineDir) / Vector3.Dot(lineDir, lineDir);

        if (parameter < 0) {
            parameter = 0;
        }
        else {
            projectionLiesOnRay = true;
        }

        return rayOrigin + lineDir * parameter;
    }

    /// <summary>
    /// Projects p onto the triangle's plane first, then resolves which region it falls in.
    /// </summary>
    private static Vector3 NearestPointInTriangle(Vector3 p, in Triangle tr)
        => NearestPointInTriangle(p, Projection(p, tr), tr);

    /// <summary>
    /// Finds out which Voronoi region point p is in. Then is
    /// when a comparison is made against the vertices/edges of a
    /// triangle to find out which of them is the closest one.
    /// </summary>
    /// <remarks>
    /// See Real-Time Collision Detection by Christer Ericson.
    /// </remarks>
    private static Vector3 NearestPointInTriangle(in Vector3 point, in Vector3 projection, in Triangle tr)
    {
        // Line triangles are measured against their longest edge only.
        if (tr.isLine) {
            return SceneBuilder.nearestPointInLineSegment(
                point,
                tr.verts[tr.edgeIndex0],
                tr.verts[tr.edgeIndex1]
            );
        }

        var a = tr.verts[0];
        var b = tr.verts[1];
        var c = tr.verts[2];
        var result = default(Vector3);

        // Project point P onto each edge
        var projectI = SceneBuilder.nearestPointInLine(a, b, c);
        var projectII = SceneBuilder.nearestPointInLine(b, a, c);
        var projectIII = SceneBuilder.nearestPointInLine(c, a, b);

        // Calculates if P is past an edge.
        // Negative if it is outside the edge's voronoi region (and thus the triangle).
        var aSideP = Vector3.Dot(a - projectI, point - projectI);
        var bSideP = Vector3.Dot(b - projectII, point - projectII);
        var cSideP = Vector3.Dot(c - projectIII, point - projectIII);

        // When all three side values are exactly zero the result is positive infinity. Its squared
        // gap to any point is infinite, so every ReplaceIfCloser overload rejects it, and the
        // equality checks in ProcessParallelTriangles fail.
        if (aSideP == 0 && bSideP == 0 && cSideP == 0) {
            return Vector3.positiveInfinity;
        }

        // isProjection stays true only when no side value is negative, in which case the plane
        // projection itself is the nearest point.
        var isProjection = true;
        var min = 0f;

        // If the projected is only away from a single
        // edge we know that is the edge we have to
        // calculate the distance against.
        if (aSideP < 0) {
            var outPoint = SceneBuilder.nearestPointInLineSegment(point, b, c);
            var sqD = (point - outPoint).sqrMagnitude;
            isProjection = false;
            min = sqD;
            result = outPoint;
        }

        // When the point lies beyond two edges, both edges are measured and the nearer one is
        // kept. The third block needs no min update because nothing is compared after it.
        if (bSideP < 0) {
            var outPoint = SceneBuilder.nearestPointInLineSegment(point, a, c);
            var sqD = (point - outPoint).sqrMagnitude;
            if (isProjection || min > sqD) {
                isProjection = false;
                min = sqD;
                result = outPoint;
            }
        }

        if (cSideP < 0) {
            var outPoint = SceneBuilder.nearestPointInLineSegment(point, a, b);
            var sqD = (point - outPoint).sqrMagnitude;
            if (isProjection || min > sqD) {
                isProjection = false;
                result = outPoint;
            }
        }

        if (isProjection) {
            return projection;
        }

        return result;
    }

    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TrianglesAreParallel(in Triangle a, in Triangle b)
    {
        // Vector3.Equals compares components exactly, so only exactly equal or exactly opposite
        // normals count. Nearly parallel faces go through the general search.
        return a.normal.Equals(b.normal)
            || a.normal.Equals(-b.normal);
    }

    /// <param name="point">
    /// Point.
    /// </param>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Projection(Vector3 point, Triangle tr)
    {
        return Projection(point, tr.verts.v0, tr.normal);
    }

    /// <param name="point">
    /// Point.
    /// </param>
    /// <param name="triangle0">
    /// One of the triangle's vertices.
    /// </param>
    /// <param name="triangleNormal">
    /// Triangle normal. Normalized.
    /// </param>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Projection(Vector3 point, Vector3 triangle0, Vector3 triangleNormal)
    {
        // Removes the component of (point - triangle0) along the normal, which requires a unit
        // normal. Example: point (1,2,5), triangle0 (0,0,1), normal (0,0,1) gives dot 4 and the
        // result (1,2,1).
        return point - triangleNormal * Vector3.Dot(triangleNormal, point - triangle0);
    }

    /// <summary>
    /// This method is more optimized than just checking all nine possible configurations.
    /// </summary>
    /// <returns>
    /// Nearest points between triangles, or <c>Output.Default()</c> if no points found.
    /// </returns>
    private static Output ProcessParallelTriangles(in Triangle a, in Triangle b, CameraTarget target)
    {
        // Starts from a's point nearest the camera target, which is measured from a's vertex 0
        // only, then projects it onto b's plane. If b's nearest point equals that projection, the
        // pair is straight across and the gap is the plane separation.
        var nearestPointInTriangleA = NearestPointInTriangle(target.GetClosestTargetPoint(a), a);
        var projectionOfNearestPointA = Projection(nearestPointInTriangleA, b);
        var nearestPointInTriangleB = NearestPointInTriangle(nearestPointInTriangleA, projectionOfNearestPointA, b);

        var result = projectionOfNearestPointA == nearestPointInTriangleB
            ? Output.FromPoints(nearestPointInTriangleA, projectionOfNearestPointA, target)
            : Output.Default();

        // Repeats the test from b toward a. If neither test lands inside, the result keeps
        // gotResult false and the caller falls back to the general search.
        nearestPointInTriangleB = NearestPointInTriangle(target.GetClosestTargetPoint(b), b);
        var projectionOfNearestPointB = Projection(nearestPointInTriangleB, a.verts.v0, a.normal);
        var nearestPointInTriangleIIA = NearestPointInTriangle(nearestPointInTriangleB, projectionOfNearestPointB, a);

        if (nearestPointInTriangleIIA == projectionOfNearestPointB) {
            result.ReplaceIfCloser(nearestPointInTriangleB, projectionOfNearestPointB, target);
        }

        return result;
    }

    /// <summary>
    /// Gathers every object of the same entity and converts its indexed mesh to world-space
    /// triangles through each object's instance matrix. Count is the number of slots filled.
    /// Skipped triangles leave unused slots at the end of Array, so the jobs must use Count, not
    /// Array.Length.
    /// </summary>
    private static Triangles GetTriangles(in NN<RulerSystem.MeasureObject> obj1)
    {
        var attTri = new Triangles();
        var hasFirst = false;
        var firstPoint = new Vector3();

        var count = 0;
        var allPoints = new List<(SceneBuilder.Obj, Vector3[], int[])>();
        foreach (var obj in SceneBuilder.Instance.TreeModel.GetAllObjsOfSameEntity(obj1.nn.SelectedObj.nn)) {
            if (SceneBuilder.Instance.Obj_GetMeshTriangles(obj, out var points, out var indices)) {
                allPoints.Add((obj, points, indices));
                count += indices.Length;
            }
        }

        // With no indices, Array stays default with Length 0, which MeasureDistance checks.
        if (count == 0) {
            attTri.Count = 0;
            return attTri;
        }

        // Sized for one triangle per full index triple. TempJob memory must be released through
        // Dispose.
        attTri.Array = new NativeArray<Triangle>(
            count / 3,
            Allocator.TempJob
        );

        foreach (var (obj, points, indices) in allPoints) {
            var mC = SceneBuilder.Instance.Obj_GetInstanceMatrix(obj);

            var oneTri = new Triangle();

            // The i + 2 guard drops a trailing partial triple.
            for (var i = 0; i + 2 < indices.Length; i += 3) {
                oneTri.verts = new TriangleVertices {
                    v0 = mC.MultiplyPoint(points[indices[i]]),
                    v1 = mC.MultiplyPoint(points[indices[i + 1]]),
                    v2 = mC.MultiplyPoint(points[indices[i + 2]])
                };

                var s0 = oneTri.verts.v1 - oneTri.verts.v0;
                var s1 = oneTri.verts.v2 - oneTri.verts.v1;
                var s2 = oneTri.verts.v0 - oneTri.verts.v2;

                oneTri.normal = Vector3.Cross(s0, s1).normalized;

                const float normalZeroTolerance = 0.9f;

                // A unit normal has squared length 1. A result below 0.9 means normalisation
                // collapsed, as it does for a zero-area triangle, and the triangle is skipped.
                if (oneTri.normal.sqrMagnitude < normalZeroTolerance) {
                    // Normal can not be calculated, skip.
                    continue;
                }

                var s0Length = s0.sqrMagnitude;
                var s1Length = s1.sqrMagnitude;
                var s2Length = s2.sqrMagnitude;
                // This sums squared edge lengths. Example: legs of 0.3 give 0.09 + 0.09 + 0.18 =
                // 0.36, which is below 0.45, so the triangle is marked Small.
                var edgesCombined = s0Length + s1Length + s2Length;

                const float smallTriangleLengthTolerance = 0.45f;

                oneTri.degenerated = edgesCombined < smallTriangleLengthTolerance
                    // If sum of the length of sides is small, it's definitely a small triangle
                    ? Triangle.Small
                    : (byte)0;

                if (!oneTri.isSmall) {
                    // The squared cross product of two unit edges is sin² of the angle between
                    // them. A value below 0.0001 means sin is below 0.01, roughly 0.57 degrees,
                    // and the triangle is treated as a line.
                    var s0NormalizedAlignment = Vector3.Cross(s0.normalized, s1.normalized).sqrMagnitude;
                    var s1NormalizedAlignment = Vector3.Cross(s0.normalized, s2.normalized).sqrMagnitude;
                    var s2NormalizedAlignment = Vector3.Cross(s1.normalized, s2.normalized).sqrMagnitude;

                    const float closeToZeroTolerance = 0.0001f;

                    bool IsMostlyZero(float x) => Mathf.Abs(x) < closeToZeroTolerance;

                    if (IsMostlyZero(s0NormalizedAlignment) ||
                        IsMostlyZero(s1NormalizedAlignment) ||
                        IsMostlyZero(s2NormalizedAlignment)
                    ) {
                        oneTri.degenerated = Triangle.Line;

                        // edges packs two vertex indices: edges >> 2 gives edgeIndex0 and edges &
                        // 3 gives edgeIndex1. So 0b0100 is the edge v1–v0 (s0), 0b1001 is v2–v1
                        // (s1) and 0b0010 is v0–v2 (s2), matching Edges10, Edges21 and Edges02.
                        var maxSide = Mathf.Max(s0Length, s1Length, s2Length);

                        // The longest side gives the line's end vertices.
                        if (maxSide.Equals(s0Length)) {
                            oneTri.edges = 0b0100;
                        } else if (maxSide.Equals(s1Length)) {
                            oneTri.edges = 0b1001;
                        } else {
                            oneTri.edges = 0b0010;
                        }
                    }
                }

                var validPoint = true;

                // A small triangle is dropped when its vertex 0 lies within sqrt(0.03), about
                // 0.17, of the last kept small triangle's vertex 0. firstPoint advances only when
                // a small triangle is kept.
                if (oneTri.isSmall) {
                    // small triangles should be grouped by small distance between first points
                    if (!hasFirst) {
                        firstPoint = oneTri.verts.v0;
                        hasFirst = true;
                    } else if ((firstPoint - oneTri.verts.v0).sqrMagnitude < 0.03f) {
                        validPoint = false;
                    } else {
                        firstPoint = oneTri.verts.v0;
                    }
                }

                if (validPoint) {
                    // At most one write happens per full triple, so Count never passes
                    // Array.Length.
                    attTri.Array[attTri.Count] = oneTri;
                    attTri.Count++;
                }
            }
        }

        return attTri;
    }

    public static IEnumerable<TotalOutput> MeasureDistance(
        NN<RulerSystem.MeasureObject> obj1,
        NN<RulerSystem.MeasureObject> obj2)
    {
        const int stdFrameCount = StandardFrameCount;
        const int vrFrameCount = VrFrameCount;
        // The batch size is chosen once per measurement.
        var fcount = VRManager.VRForced ? vrFrameCount : stdFrameCount;

        // If the first object has no triangles, the enumerator ends without yielding anything.
        triangles1 = GetTriangles(obj1);
        if (triangles1.Array.Length == 0) {
            yield break;
        }

        triangles2 = GetTriangles(obj2);
        if (triangles2.Array.Length == 0) {
            // The first array is already allocated here, so it is freed before leaving.
            triangles1.Array.Dispose();
            yield break;
        }

        // One buffer is reused for every batch. Each batch overwrites indices 0 to next-1 only.
        nativeOutput = new NativeArray<Output>(
            fcount,
            Allocator.TempJob,
            NativeArrayOptions.ClearMemory
        );

        // Starting at float.MaxValue means the first valid pair output always wins.
        var total = new TotalOutput {
            minSqr = float.MaxValue,
            distanceToTarget = float.MaxValue // To compare equal minSqr
        };

        // The pair count is a long because, for example, 100000 × 100000 pairs is 1e10, which
        // exceeds int.
        var cnt = (long) triangles1.Count * triangles2.Count;
        var current = 0L;

        // The camera is sampled once, so every batch uses the same target.
        var raycast = Markers2.RaycastAndGetVimCameraTransform();
        var target = new CameraTarget(raycast);

        while (current < cnt) {
            // next is at most fcount, so the cast to int and the buffer bounds both hold.
            var next = (int) Math.Min(fcount, cnt - current);

            var job = new JobGetTrianglesBestDistance {
                Triangles1 = triangles1.Array,
                Triangles2 = triangles2.Array,
                Count1 = triangles1.Count,
                NativeOutput = nativeOutput,
                Offset = current,
                Target = target,
            }.Schedule(next, jobsCount);

            // Complete blocks the calling thread, so each MoveNext does one full batch of work.
            job.Complete();

            for (var i = 0; i < next; i++) {
                var o = nativeOutput[i];

                if (o.discarded) {
                    total.discarded++;
                }

                if (!o.gotResult) {
                    continue;
                }
                // A strictly smaller minSqr always lowers total.minSqr. The points and target
                // distance change only when the improvement exceeds BetterDistanceTolerance; a
                // smaller improvement keeps the earlier points.
                if (o.minSqr < total.minSqr) {
                    if (Math.Abs(o.minSqr - total.minSqr) > BetterDistanceTolerance) {
                        total.minPoint1 = o.minPoint1;
                        total.minPoint2 = o.minPoint2;
                        total.distanceToTarget = target.DistanceToTarget(o);
                    }

                    total.minSqr = o.minSqr;
                    total.gotResult |= o.gotResult;
                } else {
                    var dist = target.DistanceToTarget(o);
                    if (Math.Abs(o.minSqr - total.minSqr) < BetterDistanceTolerance &&
                        dist < total.distanceToTarget) {
                        total.minPoint1 = o.minPoint1;
                        total.minPoint2 = o.minPoint2;
                        total.gotResult |= o.gotResult;
                        total.distanceToTarget = dist;
                    }
                }
            }

            current += next;
            // Equivalent to current / cnt, a value from 0 to 1.
            total.progress = current / 100f / (cnt / 100f);
            yield return total;
        }

        // Frees the native arrays after the last job has completed and before the final yield.
        // After this the enumerator holds no native memory.
        Dispose();

        total.progress = 1f; // to fix float calculation when it's 0.9999999, 
        // but real number is 1 (then we never get 100%)
        yield return total;
    }

    /// <summary>
    /// Default NativeArray values have Length 0, so arrays that were never allocated are skipped.
    /// </summary>
    public static void Dispose()
    {
        if (triangles1.Array.Length > 0) {
            triangles1.Array.Dispose();
        }

        if (triangles2.Array.Length > 0) {
            triangles2.Array.Dispose();
        }

        if (nativeOutput.Length > 0) {
            nativeOutput.Dispose();
        }
    }

    /// <summary>
    /// Result for one triangle pair. minSqr is the squared gap. distance is the gap between the
    /// segment minPoint1–minPoint2 and the camera target segment, and it is used to break ties.
    /// </summary>
    private struct Output
    {
        public float minSqr;
        public float distance;
        public Vector3 minPoint1;
        public Vector3 minPoint2;

        /// <summary>
        /// Holds gotResult in bit 1 and discarded in bit 2.
        /// </summary>
        private byte _flags;

        public bool gotResult {
            get => (_flags & GotResultFlag) > 0;
            set {
                _flags = (byte)(value
                    ? _flags | GotResultFlag
                    : _flags ^ GotResultFlag
                );
            }
        }

        public bool discarded {
            get => (_flags & DiscardedFlag) > 0;
            set {
                _flags = (byte)(value
                    ? _flags | DiscardedFlag
                    : _flags ^ DiscardedFlag
                );
            }
        }

        private const byte GotResultFlag = 1;
        private const byte DiscardedFlag = 2;

        public static Output Default()
        {
            // gotResult is false and minSqr is float.MaxValue, so any finite candidate replaces
            // this value.
            return new Output {
                minSqr = float.MaxValue,
                distance = float.MaxValue
            };
        }

        public static Output FromPoints(Vector3 p1, Vector3 p2, CameraTarget target)
        {
            return new Output {
                minSqr = (p2 - p1).sqrMagnitude,
                distance = target.DistanceToTarget(p1, p2),
                minPoint1 = p1,
                minPoint2 = p2,
                gotResult = true
            };
        }

        /// <summary>
        /// This does not take distance to target into account,
        /// so it can return non-optimal result in case of parallel
        /// length-alignment triangles.
        /// </summary>
        [Obsolete("Prefer ReplaceIfBetter() which checks distance to target")]
        public Output ReplaceIfCloser(Vector3 p1, Vector3 p2)
        {
            // Ties keep the existing pair, because only a strictly shorter gap replaces it.
            var sqrMagnitude = (p2 - p1).sqrMagnitude;
            if (sqrMagnitude >= minSqr) {
                return this;
            }

            minSqr = sqrMagnitude;
            minPoint1 = p1;
            minPoint2 = p2;
            gotResult = true;
            return this;
        }

        /// <remarks>
        /// Prefer this method rather than ReplaceIfCloser using Vector3 p2.
        /// </remarks>
        public void ReplaceIfCloser(Vector3 p, in Triangle tr, CameraTarget target)
        {
            // The distance from p to the triangle's plane is a lower bound on its distance to the
            // triangle. If that already exceeds minSqr, no point of the triangle can win. Equality
            // still passes so that ties reach the target check.
            var projectionONTriangle = p - tr.normal * Vector3.Dot(tr.normal, p - tr.verts.v0);

            if ((projectionONTriangle - p).sqrMagnitude
                > minSqr // projectionONTriangle distance > minDistance
               ) {
                return; // then we don't process it
            }

            ReplaceIfCloser(p, NearestPointInTriangle(p, projectionONTriangle, tr), target);
        }

        public void ReplaceIfCloser(Vector3 p1, Vector3 p2, CameraTarget target)
        {
            // Example: with minSqr 4.0, a candidate of 4.0005 is not smaller, but the difference
            // 0.0005 is within tolerance. The candidate then replaces the points if its target
            // distance is no larger, while minSqr stays 4.0.
            var distanceSquare = (p2 - p1).sqrMagnitude;

            if (distanceSquare < minSqr) {
                distance = target.DistanceToTarget(p1, p2);

                minSqr = distanceSquare;
                minPoint1 = p1;
                minPoint2 = p2;
                gotResult = true;
                return;
            }

            if (Math.Abs(distanceSquare - minSqr) > BetterDistanceTolerance) {
                return;
            }

            var distanceToTarget = target.DistanceToTarget(p1, p2);

            if (distanceToTarget > distance) {
                return;
            }

            distance = distanceToTarget;
            minPoint1 = p1;
            minPoint2 = p2;
            gotResult = true;
        }

        public void ReplaceIfCloser(
            Vector3 a0,
            Vector3 a1,
            Vector3 b0,
            Vector3 b1,
            CameraTarget target)
        {
            // The normal of the plane spanned by both edge directions gives the separation of the
            // two lines, which is a lower bound for the segments. For parallel edges the cross
            // product is zero, dot becomes 0 and the test never skips.
            var normal = Vector3.Cross(a1 - a0, b1 - b0).normalized;
            var dot = Vector3.Dot(a0 - b0, normal);
            dot *= dot;

            if (minSqr < dot) {
                return;
            }

            // The result lands in this through ref; the returned copy is ignored.
            SegmentToSegmentWithTarget(
                target,
                ref this,
                a0,
                a1,
                b0,
                b1
            );
        }

        public void ReplaceIfCloser(Vector3 p1, Vector3 p2, in TriangleVertices tr, CameraTarget target)
        {
            var side0 = new SceneBuilder.Segment3(p1, p2);
            var p = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(side0, tr, out var q);
            ReplaceIfCloser(q, p, target);
        }
    }

    /// <summary>
    /// Low precision and fast float mode let Burst relax float accuracy and reorder operations, so
    /// results can differ in the low bits from managed execution.
    /// </summary>
    [BurstCompile(
        CompileSynchronously = true,
        FloatPrecision = FloatPrecision.Low,
        FloatMode = FloatMode.Fast
    )]
    private struct JobGetTrianglesBestDistance : IJobParallelFor
    {
        [ReadOnly] public NativeArray<Triangle> Triangles1;
        [ReadOnly] public NativeArray<Triangle> Triangles2;

        /// <summary>
        /// This holds the filled triangle count, not the array length, so the index mapping ignores
        /// unused tail slots.
        /// </summary>
        [ReadOnly] public int Count1;
        [ReadOnly] public long Offset;
        [ReadOnly] public CameraTarget Target;

        [WriteOnly] public NativeArray<Output> NativeOutput;

        public void Execute(int index)
        {
            // The flat pair number runs i fastest over the first object. Example: Count1=3,
            // Offset=0 and index 7 give i=1, j=2. Because next is below Count1 × Count2, j always
            // stays in range.
            var next = index + Offset;
            var i = (int) (next % Count1);
            var j = (int) (next / Count1);

            NativeOutput[index] = GetTrianglesBestDistance(Target, Triangles1[i], Triangles2[j]);
        }
    }

    /// <summary>
    /// A segment from 30 to 3000 units ahead of the camera, used to rank equally short gaps by how
    /// near they lie to where the camera looks.
    /// </summary>
    private readonly struct CameraTarget
    {
        private readonly Vector3 P;
        private readonly Vector3 P2;

        public CameraTarget(vim.Marker.CameraTransform camera)
        {
            P = (camera.Position + camera.Forward * TargetDistance).toUnity2();
            P2 = (camera.Position + camera.Forward * TargetFarDistance).toUnity2();
        }

        /// <returns>
        /// Point on the camera target closest to the triangle, where the distance
        /// is between 30 and 3000. Triangle's vertex 0 is used.
        /// </returns>
        public Vector3 GetClosestTargetPoint(Triangle t)
        {
            // Only vertex 0 of the triangle is measured, not the whole face.
            var p = NearestPointInLineSegment(t.verts.v0, P, P2, out var _);
            return p;
        }

        private float CalculateDistance(Vector3 q)
        {
            var p = NearestPointInLineSegment(q, P, P2, out var _);
            return (p - q).magnitude;
        }

        public float DistanceToTarget(Output iOut)
        {
            return DistanceToTarget(iOut.minPoint1, iOut.minPoint2);
        }

        public float DistanceToTarget(Vector3 q1, Vector3 q2)
        {
            // Measures the segment-to-segment gap between the target and the candidate's
            // connecting segment, so candidates that cross the line of sight score 0.
            SegmentToSegment(P, P2, q1, q2, out var p, out var q);
            return (p - q).magnitude;
        }

        /// <summary>
        /// Returns the point on Q–Q2 nearest the target segment.
        /// </summary>
        public Vector3 FindClosestPoint(Vector3 Q, Vector3 Q2)
        {
            SegmentToSegment(P, P2, Q, Q2, out var p, out var q);
            return q;
        }
    }

    /// <summary>
    /// degenerated is 0, Small or Line. isSmall and isLine test exact equality, so a combination of
    /// both would match neither.
    /// </summary>
    private struct Triangle
    {
        public TriangleVertices verts;
        public Vector3 normal;
        public byte degenerated;

        public const byte Small = 1 << 0;
        public const byte Line = 1 << 1;

        public const byte Edges10 = 1 << 2;
        public const byte Edges02 = 1 << 1;
        public const byte Edges21 = 1 << 0 | 1 << 3;

        public byte edges;

        public bool isSmall => degenerated == Small;
        public bool isLine => degenerated == Line;

        /// <summary>
        /// These are meaningful only for Line triangles, where GetTriangles sets edges to one of
        /// the packed pairs.
        /// </summary>
        public byte edgeIndex0 => (byte)(edges >> 2);
        public byte edgeIndex1 => (byte)(edges & 3);

        public override string ToString()
        {
            return verts.ToString();
        }
    }

    /// <summary>
    /// The running aggregate yielded after each batch. progress ends at exactly 1, and
    /// distanceToTarget breaks ties between nearly equal minSqr values.
    /// </summary>
    public struct TotalOutput
    {
        public float minSqr;
        public Vector3 minPoint1;
        public Vector3 minPoint2;
        public long discarded;
        public float progress;
        public bool gotResult;
        public float distanceToTarget;
    }

    /// <summary>
    /// Count never exceeds Array.Length, and only the first Count entries hold triangles.
    /// </summary>
    private struct Triangles
    {
        public NativeArray<Triangle> Array;
        public int Count;
    }
}
