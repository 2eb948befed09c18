// New in the build: written from its callers (Vector3d.FromNative).
namespace vim
{
    /// <summary>
    /// The X, Y, Z read from a host's point type (XYZ, Point3D...) by PropertyGetterAdapter, which fills
    /// each public field from the property of the same name.
    /// </summary>
    public struct Native3CoordsPrototype
    {
        public double X;
        public double Y;
        public double Z;
    }
}
