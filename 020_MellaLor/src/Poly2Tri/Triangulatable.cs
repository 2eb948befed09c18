/*
 * Defines the contract a shape offers a triangulator: preparation with a context, its points, a
 * triangle list it can add to or clear, and its triangulation mode. The file also declares the
 * orientation, algorithm and mode enums used with it.
 */
using System.Collections.Generic;

namespace Poly2Tri
{
    public enum Orientation
    {
        CW,
        CCW,
        Collinear,
    }

    public interface Triangulatable
    {
        void Prepare(TriangulationContext tcx);

        IList<TriangulationPoint> Points { get; }

        IList<DelaunayTriangle> Triangles { get; }

        void AddTriangle(DelaunayTriangle t);

        void AddTriangles(IEnumerable<DelaunayTriangle> list);

        void ClearTriangles();

        TriangulationMode TriangulationMode { get; }
    }

    public enum TriangulationAlgorithm
    {
        DTSweep,
    }

    public enum TriangulationMode
    {
        Unconstrained,
        Constrained,
        Polygon,
    }
}
