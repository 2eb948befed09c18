// Stand-in for Rhino's RhinoWindows assembly: the panel host that carries a WPF control inside a
// Rhino panel. Rhino (and so this stand-in) shows no window here; the host only keeps the content.
namespace RhinoWindows.Controls
{
    public class WpfElementHost : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// The WPF control shown in the panel (held as object: the host type loads where WPF does not).
        /// </summary>
        public object Content { get; }

        public WpfElementHost(System.Windows.FrameworkElement content, object helpCommand)
        {
            Content = content;
        }
    }
}
