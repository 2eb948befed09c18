using RhinoWindows.Controls;
using System.Runtime.InteropServices;

namespace Evvirel
{
    /// <summary>
    /// The class GUID is the panel identifier returned by PanelId.
    /// </summary>
    [Guid("A291C550-2337-4E84-8357-3830CD50BD99")]      // This is your panel's Guid
    public class BeldelinPanelHost : WpfElementHost
    {
        /// <summary>
        /// Create a new instance of the BeldelinPanelHost.
        /// </summary>
        public BeldelinPanelHost() :
            base(new RhinoBeldelinExportControl(), null)
        {
        }

        /// <summary>
        /// Get the panel Guid that identifies this panel
        /// </summary>
        public static System.Guid PanelId
        {
            get { return typeof(BeldelinPanelHost).GUID; }
        }
    }
}
