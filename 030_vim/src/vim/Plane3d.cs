// New in the build: written from its callers (Marker.PlaneAndCamera, UnitTransform and the exporters).
namespace vim
{
    /// <summary>
    /// Plane n.p + dist = 0 in double precision.
    /// </summary>
    public struct Plane3d
    {
        public Vector3d normal;
        public double dist;

        public override string ToString()
        {
            return string.Format("(n={0}; d={1})", normal, dist);
        }
    }
}
