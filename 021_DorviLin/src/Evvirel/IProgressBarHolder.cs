/*
 * Exposes an export ProgressBar and an exit call taking a success flag.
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
