/*
 * Exposes a settable WinForms progress bar and ExitApp with a success flag.
 */
using System.Windows.Forms;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        void ExitApp(bool isOk);
    }
}
