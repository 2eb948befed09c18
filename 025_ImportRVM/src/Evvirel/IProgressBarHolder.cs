/*
 * Lets code reach a holder's export progress bar and end the app, passing success.
 */
using Evvirel;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
