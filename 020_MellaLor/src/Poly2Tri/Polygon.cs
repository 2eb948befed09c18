// Replacement of the Poly2Tri library (no package serves it): the points, triangles and polygon
// that the importers and plug-ins hand to P2T.Triangulate, written from their callers.
using System.Collections.Generic;

namespace Poly2Tri
{
    public class TriangulationPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        public TriangulationPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class PolygonPoint : TriangulationPoint
    {
        public PolygonPoint(double x, double y) : base(x, y)
        {
        }
    }

    /// <summary>
    /// A triangle of the result; its three points are the input points, counter-clockwise.
    /// </summary>
    public class DelaunayTriangle
    {
        public TriangulationPoint[] Points { get; private set; }

        public DelaunayTriangle(TriangulationPoint p1, TriangulationPoint p2, TriangulationPoint p3)
        {
            Points = new[] { p1, p2, p3 };
        }
    }

    /// <summary>
    /// A simple polygon, either orientation, with optional holes inside it.
    /// </summary>
    public class Polygon : Triangulatable
    {
        readonly List<TriangulationPoint> _points = new List<TriangulationPoint>();
        readonly List<DelaunayTriangle> _triangles = new List<DelaunayTriangle>();
        readonly List<Polygon> _holes = new List<Polygon>();

        public Polygon(IList<PolygonPoint> points)
        {
            _points.AddRange(points);
        }

        public IList<TriangulationPoint> Points { get { return _points; } }

        public IList<DelaunayTriangle> Triangles { get { return _triangles; } }

        public TriangulationMode TriangulationMode { get { return TriangulationMode.Polygon; } }

        public void AddHole(Polygon poly)
        {
            _holes.Add(poly);
        }

        /// <summary>
        /// The outline is the context's first contour, each hole one more.
        /// </summary>
        public void Prepare(TriangulationContext tcx)
        {
            tcx.Contours.Add(_points);
            foreach (Polygon hole in _holes)
                tcx.Contours.Add(hole._points);
        }

        public void AddTriangle(DelaunayTriangle t)
        {
            _triangles.Add(t);
        }

        public void AddTriangles(IEnumerable<DelaunayTriangle> list)
        {
            _triangles.AddRange(list);
        }

        public void ClearTriangles()
        {
            _triangles.Clear();
        }
    }
}
