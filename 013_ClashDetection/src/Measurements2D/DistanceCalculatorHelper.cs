/*
 * Turns an edge chain into its vertex list and tests whether every vertex lies inside a rectangle,
 * which is how a measurement's viewport is chosen.
 */
using UnityEngine;

namespace Measurements2D
{
    internal static class DistanceCalculatorHelper
    {
        /// <summary>
        /// Takes p1 of each edge plus p2 of the last edge; edges (A,B),(B,C) give [A,B,C].
        /// </summary>
        public static Vector2[] EdgesToVertices(Edge[] edges)
        {
            Vector2[] verts = new Vector2[edges.Length + 1];
            Vector2 lastVert = edges[edges.Length - 1].p2;
            verts[verts.Length - 1] = lastVert;
            int k = 0;
            foreach (Edge edge in edges)
            {
                verts[k] = edge.p1;
                ++k;
            }

            return verts;
        }

        public static bool AreEdgesInRect(Edge[] edges, Rect rect)
        {
            Vector2[] verts = EdgesToVertices(edges);
            return AreVertsInRect(verts, rect);
        }

        /// <summary>
        /// Unity's Rect.Contains excludes the max edges, so a vertex exactly on xMax or yMax fails;
        /// an empty array returns true.
        /// </summary>
        public static bool AreVertsInRect(Vector2[] verts, Rect rect)
        {
            bool containsAll = true;
            foreach (Vector2 vert in verts)
            {
                if (!rect.Contains(vert))
                {
                    containsAll = false;
                    break;
                }
            }

            return containsAll;
        }
    }
}
