/*
 * Triangulates a planar outer loop, with later loops as holes, using Poly2Tri. Each point is
 * rotated into a frame whose X axis is the plane normal. Triangulation runs on the remaining two
 * coordinates, and the resulting triangle corners are rotated back. The corners are written into
 * contour, three per triangle, and the returned indices simply count 0, 1, 2, and so on.
 */
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Poly2Tri;
using Point3D = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3 = Autodesk.AutoCAD.Geometry.Vector3d;
using Plane3 = Autodesk.AutoCAD.Geometry.Plane;

namespace Evvirel
{
    public class Triangulation
    {
        public int[] Triangulate(List<List<Vector3>> loops, ref List<Vector3> contour)
        {
            try
            {
                Matrix3d matrixT;
                List<Vector3> loop = loops[0];
                Vector3 width;
                int found;
                double area;
                Vector3 length;
                Vector3 height;
                double[] m;
                Matrix3d matrixInit;
                double contourx;
                List<PolygonPoint> contourPoints;
                Poly2Tri.Polygon polyline;
                List<int> aa;

                // The first edge of the outer loop fixes the in-plane "width" axis.
                width = loop[1] - loop[0];

                found = 0;
                area = 0;

                // Finds the point farthest from the line through the first two points, using the
                // largest cross product length. For the square (0,0,5), (2,0,5), (2,3,5), (0,3,5),
                // points 2 and 3 both give 6 and the first, index 2, is kept.
                for (int i = 2; i < loop.Count; i++)
                {
                    double curArea = (width.CrossProduct(loop[i] - loop[0])).Length;
                    if (area < curArea)
                    {
                        area = curArea;
                        found = i;
                    }
                }

                length = loop[found] - loop[0];

                // For the square above, height becomes (0,0,1), width (1,0,0) and their cross
                // product (0,1,0), giving an orthonormal frame.
                height = width.CrossProduct(length);
                height = height.GetNormal();
                width = width.GetNormal();


                Vector3 normalWidthHeight = height.CrossProduct(width);

                normalWidthHeight = normalWidthHeight.GetNormal();

                // Row-major values whose columns are height, width and the in-plane normal, so
                // matrixInit turns local coordinates into world directions. Its inverse matrixT
                // projects a world vector onto those axes.
                m = new double[16] { height.X, width.X, normalWidthHeight.X, 0, height.Y, width.Y, normalWidthHeight.Y, 0, height.Z, width.Z, normalWidthHeight.Z, 0, 0, 0, 0, 1 };

                matrixInit = new Matrix3d(m);

                matrixT = matrixInit.Inverse();

                contourx = 0;
                contourPoints = new List<PolygonPoint>();
                foreach (Vector3 flat in loop.Select(v => matrixT * v))
                {
                    // X is the distance along the plane normal; only the last outer point's value
                    // is kept and reused for every output point. In the square, (2,3,5) maps to
                    // X=5, Y=2, Z=3.
                    contourx = flat.X;
                    // Poly2Tri receives (Z, Y), so that point becomes (3, 2).
                    contourPoints.Add(new PolygonPoint(flat.Z, flat.Y));

                }

                polyline = new Poly2Tri.Polygon(contourPoints);

                for (int j = 1; j < loops.Count; j++)
                {
                    Poly2Tri.Polygon innerPoly = new Poly2Tri.Polygon(loops[j].Select(v => matrixT * v)
                                                                          .Select(flat => new PolygonPoint(flat.Z, flat.Y)).ToList());

                    polyline.AddHole(innerPoly);
                }

                P2T.Triangulate(polyline);

                contour.Clear();
                aa = new List<int>();
                foreach (DelaunayTriangle delaunayTriangle in polyline.Triangles)
                {
                    foreach (TriangulationPoint points in delaunayTriangle.Points)
                    {
                        // Swapping back to (X, Y, Z) order and applying matrixInit restores the
                        // world point, for example (5, 2, 3) back to (2, 3, 5).
                        Vector3 point = matrixInit * new Vector3(contourx, points.Y, points.X);

                        contour.Add(point);
                        // Triangles share no vertices in the output; each corner is appended again
                        // with the next sequential index.
                        aa.Add(aa.Count);
                    }
                }

                return aa.ToArray();
            }
            catch
            {
                // Any exception, including one thrown when loops is empty, makes the method return
                // null; contour may already have been cleared or partly filled.
                return null;
            }
        }
    }
}
