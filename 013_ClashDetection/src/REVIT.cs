/*
 * Triangle–triangle contact test by clipping. cdPrimitiveTriangle.Refresh stores the vertices and
 * builds the face plane, which must happen before any test. find_triangle_collision_clip_method
 * clips the other triangle by this triangle's three edge planes, then
 * REV_GIM_TRIANGLE_CONTACT.merge_points keeps the points where the clipped outline crosses this
 * triangle's plane. If that yields nothing, the same is tried with roles swapped. Contact points
 * are left in the contact object's m_points, with m_point_count of them valid.
 */
using System;
using UnityEngine;
using aux;

/// <summary>
/// Holds the contact points of the latest test. The 64-slot array is reused and only the first
/// m_point_count entries are meaningful.
/// </summary>
public class REV_GIM_TRIANGLE_CONTACT
{
    public int m_point_count;
    public Vector3[] m_points = new Vector3[64];

    /// <summary>
    /// For each edge i→i+1 (wrapping to 0) whose endpoints lie strictly on opposite sides of the
    /// plane, stores the interpolated crossing. Edges whose endpoints are within 0.01 (squared
    /// length under 0.0001) are skipped. The count restarts at zero, so a second call overwrites
    /// the first.
    /// </summary>
    public int merge_points(Vector4 plane, Vector3 [] points, int point_count)
    {
        m_point_count = 0;

        for (int pointIndex = 0; pointIndex < point_count; pointIndex++)
        {
            //på 3ds max scale
            const double merge_eps = 0.0001;

            if ((points[pointIndex] - points[(pointIndex + 1) % point_count]).sqrMagnitude < merge_eps)
            {
                continue;
            }
            var dist0 = -bt_distance_point_plane(plane, points[pointIndex]);
            var dist1 = -bt_distance_point_plane(plane, points[(pointIndex + 1) % point_count]);

            //we will filter only points in plane
            if (dist0 * dist1 < 0.0f)
            {
                // The difference keeps its sign but its size is clamped to at least 0.001, keeping
                // the factor finite. Example: dist0 -0.5, dist1 1.5 give factor 0.25, point 0.75a
                // + 0.25b.
                float dist_diff = dist1 - dist0;
                float sign = 1.0f;
                if (dist_diff < 0)
                {
                    sign = -1.0f;
                    dist_diff *= -1;
                }

                if (dist_diff < 0.001f)
                {
                    dist_diff = 0.001f;
                }
                dist_diff *= sign;

                float blend_factor = -dist0 / dist_diff;
                cd_vec_blend(out m_points[m_point_count], points[pointIndex], points[(pointIndex+1) % point_count], blend_factor);
                m_point_count++;
            }
        }
        
        return m_point_count;
    }

    public void Clear()
    {
        m_point_count = 0;
    }

    float bt_distance_point_plane(Vector4 plane, Vector3 point)
    {
        // Signed distance of a point from plane (xyz normal, w offset), positive on the side the
        // normal points to.
        return Vector3.Dot(point, (Vector3)plane)- plane[3];
    }

    void cd_vec_blend(out Vector3 vr, Vector3 va, Vector3 vb, float blend_factor)
    {
        vr = (1.0f - blend_factor) * va + blend_factor * vb;
    }
}

public class cdPrimitiveTriangle
{
    public Vector3[] m_vertices = new Vector3[3];
    public float m_margin = 0.001f;
    Vector4 m_plane;
    /// <summary>
    /// Points with distance at most this value from an edge plane count as kept; larger counts as
    /// clipped away.
    /// </summary>
    float SIMD_EPSILON = 0.001f;

    public void Refresh(Vector3 v0, Vector3 v1, Vector3 v2)
    {
        m_vertices[0] = v0;
        m_vertices[1] = v1;
        m_vertices[2] = v2;
        buildTriPlane();
    }

    /// <summary>
    /// The plane is (unit normal, dot(v0, normal)), with the normal following the v0→v1→v2 winding.
    /// </summary>
    public void buildTriPlane()
    {
        var normal = Vector3.Cross(m_vertices[1] - m_vertices[0], m_vertices[2] - m_vertices[0]);
        normal.Normalize();
        m_plane = new Vector4(normal[0], normal[1], normal[2], Vector3.Dot(m_vertices[0], normal));
    }

    void bt_edge_plane(Vector3 e1, Vector3 e2, Vector3 normal, out Vector4 plane)
    {
        // The edge plane contains the edge and is perpendicular to the face, with its normal in
        // the face plane. The face normal comes from the xyz of m_plane.
        Vector3
        plane_normal = Vector3.Cross(e2 - e1, normal);
        plane_normal.Normalize();
        plane = new Vector4(plane_normal[0], plane_normal[1], plane_normal[2], Vector3.Dot(e2, plane_normal));
    }

    void get_edge_plane(int edge_index, out Vector4 plane)
    {
        var e1 = m_vertices[edge_index];
        var e2 = m_vertices[(edge_index + 1) % 3];
        bt_edge_plane(e1, e2, m_plane, out plane);
    }

    /// <summary>
    /// clipped_points is scratch space supplied by the caller. On true, ret_contacts holds the
    /// result of whichever pass succeeded. On false, its count may still be from a pass that merged
    /// nothing.
    /// </summary>
    public bool find_triangle_collision_clip_method(Vector3[] clipped_points, cdPrimitiveTriangle other, REV_GIM_TRIANGLE_CONTACT ret_contacts)
    {
        int clipped_count = clip_triangle(other, clipped_points);

        if (clipped_count == 0)
        {
            return false;
        }

        var merged_point_count = ret_contacts.merge_points(m_plane, clipped_points, clipped_count);

        //check if inverse contacts must be added (once is enough)
        if (merged_point_count > 0)
        {
            return true;
        }

        clipped_count = other.clip_triangle(this, clipped_points);
        if (clipped_count == 0)
        {
            return false;
        }
        merged_point_count = ret_contacts.merge_points(other.m_plane, clipped_points,clipped_count);
        if (merged_point_count>0)
        {
            return true;
        }

        return false;
    }

    int clip_triangle(cdPrimitiveTriangle other, Vector3[] clipped_points)
    {
        // Clipping alternates between two scratch buffers: edge 0 writes temp_points1, edge 1
        // writes temp_points2, edge 2 writes the caller's array. Any pass that empties the polygon
        // ends with 0.
        Vector3[] temp_points1 = new Vector3[9];
        Vector3[] temp_points2 = new Vector3[9];
        Vector4 edgeplane;
        //  clip src tri by dst tri edge planes
        get_edge_plane(0, out edgeplane);

        int clipped_count = bt_plane_clip_triangle(edgeplane, other.m_vertices[0], other.m_vertices[1], other.m_vertices[2], temp_points1);

        if (clipped_count == 0)
        {
            return 0;
        }

        get_edge_plane(1, out edgeplane);

        clipped_count = bt_plane_clip_polygon(edgeplane, temp_points1, clipped_count, temp_points2);
        if (clipped_count == 0)
        {
            return 0;
        }

        get_edge_plane(2, out edgeplane);

        clipped_count = bt_plane_clip_polygon(edgeplane, temp_points2, clipped_count, clipped_points);

        return clipped_count;
    }

    float bt_distance_point_plane(Vector4 plane, Vector3 point)
    {
        return Vector3.Dot(point, (Vector3)plane) - plane[3]; 
    }

    void bt_vec_blend(ref Vector3 vr, Vector3 va, Vector3 vb, float blend_factor)
    {
        vr = (1.0f - blend_factor) * va + blend_factor * vb;
    }

    void bt_plane_clip_polygon_collect(Vector3 point0,
                                    Vector3 point1,
                                     float dist0,
                                     float dist1,
                                     Vector3[] clipped,
                                     ref int clipped_count,
                                     bool lastPoi = false)
    {
        // An edge whose endpoints classify differently gets its crossing added. The endpoint
        // itself is added only when kept and this is not the closing edge, because the first
        // vertex was already added at the start.
        bool _prevClassification = (dist0 > SIMD_EPSILON);
        bool _classification = (dist1 > SIMD_EPSILON);
        if (_classification != _prevClassification)
        {

            float dist_diff = dist1 - dist0;
            float sign = 1.0f;
            if (dist_diff < 0)
            {
                sign = -1.0f;
                dist_diff *= -1;
            }

            if (dist_diff < 0.001f)
            {
                dist_diff = 0.001f;
            }
            dist_diff *= sign;

            float blend_factor = -dist0 / dist_diff;

            bt_vec_blend(ref clipped[clipped_count], point0, point1, blend_factor);

            clipped_count++;
        }

        if (!_classification && !lastPoi)
        {
            //second point
            clipped[clipped_count] = point1;
            clipped_count++;
        }
    }

    /// <summary>
    /// Polygon clip by one plane: the first vertex is added if kept, then each edge contributes via
    /// the collect step, and finally the closing edge adds at most its crossing. Example with
    /// distances -1, 2, -1: p0 is kept; edge 0–1 adds its crossing at factor 1/3; p1 is dropped;
    /// edge 1–2 adds its crossing at 2/3, then p2; the closing edge adds nothing. That gives four
    /// points.
    /// </summary>
    int bt_plane_clip_polygon(Vector4 plane,
                                     Vector3[] polygon_points,
                                     int polygon_point_count,
                                     Vector3[]clipped)
    {

        int clipped_count = 0;

        //clip first point
        var firstPointDist = bt_distance_point_plane(plane, polygon_points[0]);
        if (firstPointDist <= SIMD_EPSILON)
        {
            clipped[clipped_count] = polygon_points[0];
            clipped_count++;
        }
        var previousPointDist = firstPointDist;
        for (int i = 1; i < polygon_point_count; i++)
        {
            var currentPointDist = bt_distance_point_plane(plane, polygon_points[i]);
            bt_plane_clip_polygon_collect(polygon_points[i - 1], polygon_points[i], previousPointDist, currentPointDist, clipped, ref clipped_count);
            previousPointDist = currentPointDist;
        }

        bt_plane_clip_polygon_collect(polygon_points[polygon_point_count - 1], polygon_points[0], previousPointDist, firstPointDist, clipped, ref clipped_count, true);
        return clipped_count;
    }

    /// <summary>
    /// Same as bt_plane_clip_polygon, unrolled for three separate vertices so no input array is
    /// needed.
    /// </summary>
    int bt_plane_clip_triangle(Vector4 plane,
                                     Vector3 point0,
                                     Vector3 point1,
                                     Vector3 point2,
                                    Vector3[] clipped)
    {
        int clipped_count = 0;

        //clip first point
        var firstPointDist = bt_distance_point_plane(plane, point0);
        if (firstPointDist <= SIMD_EPSILON)
        {
            clipped[clipped_count] = point0;
            clipped_count++;
        }
        var previousPointDist = firstPointDist;

        //clip second point
        var currentPointDist = bt_distance_point_plane(plane, point1);
        bt_plane_clip_polygon_collect(point0, point1, previousPointDist, currentPointDist, clipped, ref clipped_count);
        previousPointDist = currentPointDist;

        //clip third point
        currentPointDist = bt_distance_point_plane(plane, point2);
        bt_plane_clip_polygon_collect(point1, point2, previousPointDist, currentPointDist, clipped, ref clipped_count);
        previousPointDist = currentPointDist;

        // Closing edge back to point0, reusing its stored distance. lastPoi stops point0 from
        // being added a second time.
        bt_plane_clip_polygon_collect(point2, point0, previousPointDist, firstPointDist, clipped, ref clipped_count, true);
        return clipped_count;
    }
}
