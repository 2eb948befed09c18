// Stand-in for AutoCAD's Autodesk.AutoCAD.BoundaryRepresentation: the boundary of a planar region and where a
// line meets it, computed.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Hit
    {
        public Point3d Point { get; }
        internal Hit(Point3d p) { Point = p; }
    }

    public class Brep : IDisposable
    {
        readonly Point3d[] loop;
        public Brep(Entity entity)
        {
            var shell = entity as ShellEntity ?? throw new Runtime.Exception("eNotApplicable");
            loop = shell.points.ToArray();
        }

        /// <summary>The points where the line crosses the region (none when parallel or outside it).</summary>
        public Hit[] GetLineContainment(Line3d line, int numHitsWanted)
        {
            if (loop.Length < 3) return new Hit[0];
            var n = (loop[1] - loop[0]).CrossProduct(loop[2] - loop[0]);
            var dir = line.EndPoint - line.StartPoint;
            double denom = n.DotProduct(dir);
            if (Math.Abs(denom) < 1e-12) return new Hit[0];
            var p = line.StartPoint + dir * (n.DotProduct(loop[0] - line.StartPoint) / denom);
            // inside when p is on the same side of every edge (the loop is convex: the region of a box side)
            int sign = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var s = Math.Sign(Math.Round((loop[(i + 1) % loop.Length] - loop[i]).CrossProduct(p - loop[i]).DotProduct(n), 9));
                if (s == 0) continue;
                if (sign != 0 && s != sign) return new Hit[0];
                sign = s;
            }
            return new[] { new Hit(p) };
        }

        public void Dispose() { }
    }
}
