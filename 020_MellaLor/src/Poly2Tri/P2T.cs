// Replacement of the Poly2Tri library (no package serves it): P2T.Triangulate fills a polygon's
// triangles by ear clipping, the holes first joined to the outline by bridge edges.
using System.Collections.Generic;
using System.Linq;

namespace Poly2Tri
{
    /// <summary>
    /// What a shape hands to the triangulation: its outline, then its holes.
    /// </summary>
    public class TriangulationContext
    {
        public readonly List<IList<TriangulationPoint>> Contours = new List<IList<TriangulationPoint>>();

        public void PrepareTriangulation(Triangulatable t)
        {
            Contours.Clear();
            t.Prepare(this);
        }
    }

    public static class P2T
    {
        public static void Triangulate(Triangulatable t)
        {
            var tcx = new TriangulationContext();
            tcx.PrepareTriangulation(t);
            t.ClearTriangles();
            if (tcx.Contours.Count == 0)
                return;

            List<TriangulationPoint> outline = Clean(tcx.Contours[0]);
            if (outline.Count < 3)
                return;
            if (Area(outline) < 0)
                outline.Reverse();

            // Holes run clockwise; the one reaching furthest right is joined first.
            var holes = tcx.Contours.Skip(1).Select(Clean).Where(h => h.Count >= 3).ToList();
            foreach (var hole in holes)
                if (Area(hole) > 0)
                    hole.Reverse();
            foreach (var hole in holes.OrderByDescending(h => h.Max(p => p.X)))
                Bridge(outline, hole);

            t.AddTriangles(ClipEars(outline));
        }

        static double Cross(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        static bool Same(TriangulationPoint a, TriangulationPoint b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        // Twice the signed area: positive for a counter-clockwise loop.
        static double Area(IList<TriangulationPoint> loop)
        {
            double sum = 0;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                sum += (loop[j].X - loop[i].X) * (loop[j].Y + loop[i].Y);
            return sum;
        }

        // Drops points that repeat their predecessor (the last one included).
        static List<TriangulationPoint> Clean(IList<TriangulationPoint> loop)
        {
            var result = new List<TriangulationPoint>();
            foreach (var p in loop)
                if (result.Count == 0 || !Same(result[result.Count - 1], p))
                    result.Add(p);
            while (result.Count > 1 && Same(result[0], result[result.Count - 1]))
                result.RemoveAt(result.Count - 1);
            return result;
        }

        static bool Inside(TriangulationPoint p, TriangulationPoint a, TriangulationPoint b, TriangulationPoint c)
        {
            return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        }

        /// <summary>
        /// Joins a hole to the outline: a ray from the hole's rightmost point to +X meets an
        /// outline edge; the outline point seen from there (that edge's right end, or the reflex
        /// point closest in angle inside that triangle) gets a two-way edge to the hole.
        /// </summary>
        static void Bridge(List<TriangulationPoint> outline, List<TriangulationPoint> hole)
        {
            int mi = 0;
            for (int i = 1; i < hole.Count; i++)
                if (hole[i].X > hole[mi].X)
                    mi = i;
            var m = hole[mi];

            int pi = -1;
            double hitX = double.MaxValue;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                // The outline runs counter-clockwise, so the edge seen from inside goes upwards.
                if (a.Y >= b.Y || m.Y < a.Y || m.Y > b.Y)
                    continue;
                double x = a.X + (m.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                if (x >= m.X && x < hitX)
                {
                    hitX = x;
                    pi = a.X > b.X ? i : (i + 1) % outline.Count;
                }
            }
            if (pi < 0)
                return;

            var hit = new TriangulationPoint(hitX, m.Y);
            var p = outline[pi];
            if (!Same(hit, p))
            {
                double best = double.MaxValue;
                for (int i = 0; i < outline.Count; i++)
                {
                    var r = outline[i];
                    var prev = outline[(i + outline.Count - 1) % outline.Count];
                    var next = outline[(i + 1) % outline.Count];
                    if (i == pi || r.X < m.X || Cross(prev, r, next) >= 0)
                        continue;
                    bool inside = m.Y < p.Y ? Inside(r, m, hit, p) : Inside(r, m, p, hit);
                    if (!inside)
                        continue;
                    double tan = System.Math.Abs(r.Y - m.Y) / (r.X - m.X);
                    if (tan < best)
                    {
                        best = tan;
                        pi = i;
                    }
                }
            }

            var joined = new List<TriangulationPoint>();
            joined.AddRange(outline.Take(pi + 1));
            for (int i = 0; i <= hole.Count; i++)
                joined.Add(hole[(mi + i) % hole.Count]);
            joined.AddRange(outline.Skip(pi));
            outline.Clear();
            outline.AddRange(joined);
        }

        /// <summary>
        /// Cuts off, one at a time, a convex corner whose triangle holds no other point.
        /// </summary>
        static List<DelaunayTriangle> ClipEars(List<TriangulationPoint> loop)
        {
            var triangles = new List<DelaunayTriangle>();
            var v = new List<TriangulationPoint>(loop);
            int i = 0;
            while (v.Count > 3)
            {
                bool clipped = false;
                for (int tries = 0; tries < v.Count && !clipped; tries++, i = (i + 1) % v.Count)
                {
                    var a = v[(i + v.Count - 1) % v.Count];
                    var b = v[i];
                    var c = v[(i + 1) % v.Count];
                    if (Cross(a, b, c) <= 0)
                        continue;
                    bool empty = true;
                    foreach (var q in v)
                    {
                        if (Same(q, a) || Same(q, b) || Same(q, c))
                            continue;
                        if (Inside(q, a, b, c))
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (!empty)
                        continue;
                    triangles.Add(new DelaunayTriangle(a, b, c));
                    v.RemoveAt(i);
                    clipped = true;
                }
                if (!clipped)
                {
                    // No clean ear (points in a line, or a self-touching outline): drop a corner
                    // that makes no area, else the current one.
                    int flat = Enumerable.Range(0, v.Count).FirstOrDefault(k => Cross(v[(k + v.Count - 1) % v.Count], v[k], v[(k + 1) % v.Count]) == 0);
                    i = flat;
                    var a = v[(i + v.Count - 1) % v.Count];
                    var c = v[(i + 1) % v.Count];
                    if (Cross(a, v[i], c) > 0)
                        triangles.Add(new DelaunayTriangle(a, v[i], c));
                    v.RemoveAt(i);
                }
                if (i >= v.Count)
                    i = 0;
            }
            if (Cross(v[0], v[1], v[2]) > 0)
                triangles.Add(new DelaunayTriangle(v[0], v[1], v[2]));
            return triangles;
        }
    }
}
