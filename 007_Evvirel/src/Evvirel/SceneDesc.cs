namespace Evvirel
{
    /// <summary>
    /// Scene descriptor of a Vectorworks export. The native plug-in sends every length in millimetres,
    /// and the meshes are stored as sent.
    /// </summary>
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        /// <summary>
        /// Millimetres in a foot: the native millimetre values of levels, views and sheet ports are
        /// divided by it to give the viewer's feet.
        /// </summary>
        public static double m_scale = 304.8;

        public SceneDesc()
        {
            data.units = vimexp.Units.MILLIMETERS;
            data.hour = 12;
        }
    }
}
