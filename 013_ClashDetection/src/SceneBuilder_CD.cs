/*
 * Holds static data used by every SceneBuilder: the narrow-phase flags, which default to one
 * contact point, and reusable scratch objects for fragment intersection and nearest-segment
 * queries.
 */
using aux;
using amazon.lib;
using ralveto;
using UnityEngine;


public sealed partial class SceneBuilder
{
    internal static CD_NarrowFlags cdNarrowPhaseFlags = CD_NarrowFlags.OneContactPoint;
    private static IntersectFragmentArgs _intersectArgs = new IntersectFragmentArgs(); 
    private static Segment3 cur_segment_for_nearestSegment = new Segment3();
    private static TriangleVertices cur_triangle_for_nearestSegment = new TriangleVertices();
}
