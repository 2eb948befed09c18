using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Evvirel
{
    /// <summary>
    /// Elevation analysis of a Civil 3D TIN surface: the surface's triangles are sorted into elevation bands
    /// between its lowest and highest point, and each band gets its colour, from blue (low) to red (high).
    /// </summary>
    public class AnaliticElevation
    {
        const int BandCount = 10;
        readonly double minElevation;
        readonly double maxElevation;
        readonly List<Point3d>[] bands = new List<Point3d>[BandCount];

        /// <summary>False for a flat surface: it has no elevations to tell apart.</summary>
        public bool isUseSurfaceElevation { get; }

        public AnaliticElevation(TinSurface surface)
        {
            minElevation = surface.MinimumElevation;
            maxElevation = surface.MaximumElevation;
            isUseSurfaceElevation = maxElevation > minElevation;
            for (int i = 0; i < BandCount; i++)
                bands[i] = new List<Point3d>();
        }

        /// <summary>Puts the triangle into the band of its mean elevation.</summary>
        public void SortFace(Point3d p1, Point3d p2, Point3d p3)
        {
            double z = (p1.Z + p2.Z + p3.Z) / 3;
            int band = (int)((z - minElevation) / (maxElevation - minElevation) * BandCount);
            band = System.Math.Max(0, System.Math.Min(BandCount - 1, band));
            bands[band].Add(p1);
            bands[band].Add(p2);
            bands[band].Add(p3);
        }

        /// <summary>Adds each non-empty band to the mesh as a surface of its colour, and empties the bands.</summary>
        public void PushShortedPointsIntoMesh(Cmesh mesh)
        {
            for (int i = 0; i < BandCount; i++)
            {
                if (bands[i].Count == 0)
                    continue;
                double t = (double)i / (BandCount - 1);
                mesh.AddMaterial(new MaterialDesc(new Vector3d(255 * t, 0, 255 * (1 - t))));
                var faces = new IntegerCollection();
                for (int p = 0; p < bands[i].Count; p += 3)
                    faces.AddRange(new[] { 3, p, p + 1, p + 2 });
                mesh.AddSurface(new Point3dCollection(bands[i].ToArray()), faces, null, null);
                bands[i].Clear();
            }
        }
    }
}
