/*
 * Exposes a static progress bar slot for the export and a static shortcut to TeklaPlugin.Instance,
 * shared program-wide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using amazon;
using vimexp;
using Tekla.Structures.Model;
namespace Evvirel
{
    public class MarkersApp
    {
        public static ProgressBar exportProgress;
        public static TeklaPlugin Instance => TeklaPlugin.Instance;

    }
}
