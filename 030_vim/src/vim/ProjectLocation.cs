// New in the build: written from its callers (SMarker.ConvertPositioning and the Revit exporter).
namespace vim
{
    /// <summary>
    /// Shared-coordinates placement of a project (as Revit's project position): turn by Angle (radians)
    /// about the vertical, then move by EastWest, NorthSouth and Elevation. The converters take viewer
    /// coordinates and work in BCF (Navis) axes, as UnitTransform does.
    /// </summary>
    public class ProjectLocation
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Angle { get; set; }
        public double Elevation { get; set; }

        public ProjectLocation()
        {
        }

        public ProjectLocation(double eastWest, double northSouth, double angle, double elevation)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Angle = angle;
            Elevation = elevation;
        }

        public SProjectLocation ToSProjectLocation()
        {
            return new SProjectLocation { EastWest = EastWest, NorthSouth = NorthSouth, Angle = Angle, Elevation = Elevation };
        }

        /// <summary>
        /// fromWorld: world (shared) to project coordinates; otherwise project to world.
        /// </summary>
        public Vector3d PointConvert(Vector3d p, bool fromWorld)
        {
            var pos = p.ToBCF();
            if (fromWorld)
                ralveto.Utils.ConvertLocationFromWorld(ToSProjectLocation(), ref pos);
            else
                ralveto.Utils.ConvertLocationToWorld(ToSProjectLocation(), ref pos);
            return pos.FromBCF();
        }

        public Vector3 PointConvert(Vector3 p, bool fromWorld)
        {
            return PointConvert(p.ToVector3d(), fromWorld).ToVector3();
        }

        public Vector3d VectorConvert(Vector3d v, bool fromWorld)
        {
            return ralveto.Utils.ConvertDirectionToWorld(ToSProjectLocation(), v.ToBCF(), fromWorld).FromBCF();
        }

        public Vector3 VectorConvert(Vector3 v, bool fromWorld)
        {
            return VectorConvert(v.ToVector3d(), fromWorld).ToVector3();
        }

        /// <summary>
        /// The plane n.p + dist = 0 moved with its point and turned with its normal.
        /// </summary>
        public Plane3d PlaneConvert(Plane3d plane, bool fromWorld)
        {
            var n = plane.normal;
            n.Normalise();
            var point = PointConvert(n * -plane.dist, fromWorld);
            n = VectorConvert(n, fromWorld);
            return new Plane3d { normal = n, dist = -n.Dot(point) };
        }
    }
}
