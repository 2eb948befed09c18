namespace Evvirel
{
    /// <summary>
    /// A section plane of the host's marker JSON (ArchMarker.sections): the normal (x, y, z) and
    /// the distance w.
    /// </summary>
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }
}
