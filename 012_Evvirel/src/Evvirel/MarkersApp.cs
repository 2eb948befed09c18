/*
 * Holds the shared export progress bar and exposes RhinoToBeldelin's static instance.
 */
using System.Windows.Threading;

using DorviLin;

namespace Evvirel
{
    public class MarkersApp
    {
        public static ProgressBar exportProgress = null;
        public static RhinoToBeldelin Instance { get { return RhinoToBeldelin.Instance; } }
    }
}
