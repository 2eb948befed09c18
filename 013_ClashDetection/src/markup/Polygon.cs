// New in the build: written from its callers (the rect, callout, crop, viewport, polygon and pen
// markups hit-test and draw handles on their outline through it).
using UnityEngine;

namespace markup
{
    /// <summary>
    /// A closed outline: edge i runs from vertex i to vertex i + 1, the last back to the first.
    /// </summary>
    public class Polygon
    {
        public Vector2[] vertices { get; private set; }
        public Edge[] edges { get; private set; }
        public int vcount => vertices.Length;
        public Rect AABB { get; private set; }

        public Polygon(Vector2[] vertices)
        {
            this.vertices = vertices;
            edges = new Edge[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                edges[i] = new Edge(vertices[i], vertices[(i + 1) % vertices.Length]);
            }
            AABB = vertices.Length > 0 ? aux.MarkupHelper.Math2d.CalculateAABB(vertices) : new Rect();
        }

        /// <summary>
        /// Even-odd rule: a ray to the right of the point crosses the outline an odd number of times.
        /// </summary>
        public bool IsPointInside(Vector2 pos)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
            {
                Vector2 a = vertices[i];
                Vector2 b = vertices[j];
                if ((a.y > pos.y) != (b.y > pos.y)
                    && pos.x < (b.x - a.x) * (pos.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
