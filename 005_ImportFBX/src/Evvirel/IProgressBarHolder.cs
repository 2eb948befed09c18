/*
 * Declares a holder with a settable progress bar and a success-flagged exit.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        void ExitApp(bool isOk);
    }
}
