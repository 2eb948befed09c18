// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (the Vista-style folder picker for WPF): the
// Windows Forms folder browser does the work.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog(Window owner)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath ?? "" })
            {
                bool ok = dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                SelectedPath = dlg.SelectedPath;
                return ok;
            }
        }
    }
}
