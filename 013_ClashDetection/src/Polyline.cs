/*
 * A polyline built from a chain of edges, used for hit tests and for finding the nearest vertex.
 * The vertex list is each edge's p1 followed by the last edge's p2, so n edges give n+1 vertices.
 * An empty edge array fails with an index error.
 */
using UnityEngine;
using aux;

public class Polyline
{
    public Vector2[] vertices;
    public Edge[] edges;
    public Rect AABB { get; private set; }
    public Polyline(Edge[] edges)
    {
        this.edges = edges;
        
        vertices = new Vector2[edges.Length + 1];
        for (int i = 0; i < edges.Length; ++i)
            vertices[i] = edges[i].p1;
        vertices[vertices.Length - 1] = edges[edges.Length - 1].p2;

        // The AABB is computed once here. Later changes to the public arrays do not update it.
        AABB = aux.MarkupHelper.Math2d.CalculateAABBCentered(vertices);
    }

    public bool Intersects(Vector2 pos, float lineThreshold)
    {
        for (var i = 0; i < edges.Length; ++i)
        {
            if (MarkupHelper.Math2d.IsPointNearLine(edges[i], pos, lineThreshold))
                return true;
        }
        return false;
    }

    public Vector2 FindNearestVertex(Vector2 pos)
    {
        int idx = 0;
        // 1e10 serves as the starting squared distance. The strict comparison means that on a tie
        // the earlier vertex wins.
        float dist = 1e10f;
        for (int i = 0; i < vertices.Length; ++i)
        {
            float d = (vertices[i] - pos).sqrMagnitude;
            if (d < dist)
            {
                dist = d;
                idx = i;
            }
        }
        return vertices[idx];
    }

    public Vector2 FindNearestVertexAndCallout(Vector2 pos, out Vector2 calloutDir)
    {
        int idx = 0;

        float dist = 1e10f;
        for (int i = 0; i < vertices.Length; ++i)
        {
            var diff = vertices[i] - pos;
            float d = diff.sqrMagnitude;
            if (d < dist)
            {
                dist = d;
                idx = i;
            }
        }

        // The neighbours wrap modulo the edge count, which treats the shape as closed with the
        // last vertex equal to the first. With 4 edges, index 0 takes vertices 3 and 1 as
        // neighbours, and index 4 also takes 3 and 1.
        int count = vertices.Length - 1;
        var p1 = vertices[(idx - 1 + count) % count];
        var p2 = vertices[(idx + 1) % count];

        var edge1Dir = (vertices[idx] - p1).normalized;
        var edge2Dir = (vertices[idx] - p2).normalized;

        // Adds the unit vectors that point from each neighbour to the corner, giving the outward
        // bisector. For a straight run the sum is near zero, and so is the result.
        calloutDir = (edge1Dir + edge2Dir).normalized;
        return vertices[idx];
    }
}
