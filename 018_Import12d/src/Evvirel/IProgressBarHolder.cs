/*
 * Contract for an owner that holds the export ProgressBar and can end the app with a success flag.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
