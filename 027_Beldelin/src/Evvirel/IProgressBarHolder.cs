/*
 * Holds an export progress bar and can end the application.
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
